// Stand-in for the maker's SGU.Tools licensing client: this build has no license server and cannot verify any license, so its license server always refuses and the app is never allowed to run.
namespace SGU.Tools;

public enum LicenseStatus
{
    NotLicensed,
    Trial,
    Licensed,
    Expired,
}

public enum AppLicenseTier
{
    None,
    Professional,
}

/// <summary>What a product tells the licensing core about itself.</summary>
public sealed class AppLicenseOptions
{
    public string ProductKey { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string PurchaseUrl { get; set; } = "";
    public string PrivacyUrl { get; set; } = "";
    public string SupportUrl { get; set; } = "";
    public int TrialDays { get; set; }
    public Dictionary<string, string> PinnedKeys { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Func<string> LicenseFilePath { get; set; } = () => "";
    public TimeSpan ClockRetryDelay { get; set; } = TimeSpan.FromSeconds(2);
}

/// <summary>
/// The licensing core. In this stand-in no license can be verified or obtained: every request is
/// refused with a message saying why, and IsAllowedToRun is always false.
/// </summary>
public sealed class AppLicenseCore
{
    private const string MachineIdFileName = "machine-id";

    private readonly object _gate = new();
    private string? _sessionMachineId;
    private bool _unverifiedFileFound;

    public AppLicenseCore(AppLicenseOptions options)
    {
        Options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public AppLicenseOptions Options { get; }

    public event EventHandler? LicenseChanged;

    /// <summary>Null until Initialize has run.</summary>
    public LicenseStatus? Status { get; private set; }

    public AppLicenseTier Tier => AppLicenseTier.None;

    /// <summary>Always false: nothing in this build can make a license valid.</summary>
    public bool IsAllowedToRun => false;

    /// <summary>
    /// Reads the local license file if there is one. This build can verify no license, so a file
    /// that is present is only noted, and the status is NotLicensed either way.
    /// </summary>
    public void Initialize()
    {
        bool found = false;
        try
        {
            string path = Options.LicenseFilePath();
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                found = File.ReadAllText(path).Trim().Length > 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // An unreadable file is the same as no license.
        }

        LicenseStatus? before = Status;
        _unverifiedFileFound = found;
        Status = LicenseStatus.NotLicensed;
        if (before != Status) LicenseChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Nothing is ever due: there is no license to revalidate. Runs Initialize if it has not run.</summary>
    public Task RevalidateIfDueAsync()
    {
        if (Status is null) Initialize();
        return Task.CompletedTask;
    }

    public Task<(bool ok, string message)> ActivateAsync(string licenseKey, string email, Action<string>? progress = null)
    {
        if (!IsValidEmail(email))
            return Refuse($"\"{email?.Trim()}\" is not a valid email address. Enter the address the license key was issued to.");
        if (string.IsNullOrWhiteSpace(licenseKey))
            return Refuse("A license key is needed. Enter the key from your purchase email.");

        progress?.Invoke("Checking the license key");
        progress?.Invoke("Contacting the licensing server");
        return Refuse($"The licensing server cannot be reached from this build of {Name}, so the key was not activated. "
            + SupportHint());
    }

    public Task<(bool ok, string message)> StartTrialAsync(string email, Action<string>? progress = null)
    {
        if (!IsValidEmail(email))
            return Refuse($"\"{email?.Trim()}\" is not a valid email address. Enter an address to start the trial.");

        progress?.Invoke("Contacting the licensing server");
        return Refuse($"The licensing server refused to start a {Options.TrialDays}-day trial of {Name} from this build. "
            + SupportHint());
    }

    public Task<(bool ok, string message)> ImportLicenseFileAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return Refuse("Choose a license file to import.");

        string text;
        try
        {
            if (!File.Exists(path))
                return Refuse($"The file {path} was not found.");
            text = File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return Refuse($"The file {path} could not be read: {ex.Message}");
        }

        if (text.Trim().Length == 0)
            return Refuse($"The file {Path.GetFileName(path)} is empty, so it is not a license file.");
        return Refuse($"The file {Path.GetFileName(path)} is not a license this build of {Name} can verify. The license was not imported.");
    }

    /// <summary>A plain check: one '@', something before it, a dotted domain after it, no spaces.</summary>
    public static bool IsValidEmail(string email)
    {
        string s = email?.Trim() ?? "";
        if (s.Length == 0 || s.Length > 254 || s.Any(char.IsWhiteSpace)) return false;
        int at = s.IndexOf('@');
        if (at <= 0 || at != s.LastIndexOf('@')) return false;
        string domain = s.Substring(at + 1);
        int dot = domain.IndexOf('.');
        return dot > 0
            && !domain.EndsWith(".", StringComparison.Ordinal)
            && !domain.Contains("..")
            && !s.StartsWith(".", StringComparison.Ordinal)
            && !s.Substring(0, at).EndsWith(".", StringComparison.Ordinal);
    }

    /// <summary>
    /// A random id made once per machine and kept in "machine-id" beside the license file. When
    /// that file cannot be written, the id lasts for this session only.
    /// </summary>
    public string MachineInstallId()
    {
        lock (_gate)
        {
            string? idPath = null;
            try
            {
                string? dir = Path.GetDirectoryName(Path.GetFullPath(Options.LicenseFilePath()));
                idPath = Path.Combine(dir ?? Directory.GetCurrentDirectory(), MachineIdFileName);
                if (File.Exists(idPath))
                {
                    string existing = File.ReadAllText(idPath).Trim();
                    if (existing.Length > 0) return existing;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                idPath = null;
            }

            string id = _sessionMachineId ?? Guid.NewGuid().ToString("N");
            if (idPath is not null)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(idPath)!);
                    File.WriteAllText(idPath, id);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Kept for the session only.
                }
            }
            _sessionMachineId = id;
            return id;
        }
    }

    /// <summary>No license, so no expiry.</summary>
    public DateTimeOffset? ExpiresUtc() => null;

    /// <summary>No full license, so no days remaining.</summary>
    public int? FullLicenseDaysRemaining() => null;

    public string StatusText() => Status switch
    {
        null => "License not checked yet.",
        LicenseStatus.NotLicensed when _unverifiedFileFound =>
            $"{Name} is not licensed: the license file could not be verified. Start a {Options.TrialDays}-day trial or activate a key.",
        LicenseStatus.NotLicensed => $"{Name} is not licensed. Start a {Options.TrialDays}-day trial or activate a key.",
        LicenseStatus.Trial => $"{Name} trial.",
        LicenseStatus.Licensed => $"{Name} is licensed.",
        LicenseStatus.Expired => $"The {Name} license has expired. Renew it or activate a new key.",
        _ => $"{Name} is not licensed.",
    };

    /// <summary>Nothing to warn about: there is no license that could lapse.</summary>
    public string? ExpiryWarning() => null;

    private string Name => string.IsNullOrWhiteSpace(Options.DisplayName) ? Options.ProductKey : Options.DisplayName;

    private string SupportHint() =>
        string.IsNullOrWhiteSpace(Options.SupportUrl) ? "" : "For help, see " + Options.SupportUrl + ".";

    private static Task<(bool ok, string message)> Refuse(string message) =>
        Task.FromResult((false, message.TrimEnd()));
}

/// <summary>The features the current license grants. There is no license, so there are none.</summary>
public static class LicenseManager
{
    public static string? GetFeature(string name) => null;
}
