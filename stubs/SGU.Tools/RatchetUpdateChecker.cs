// Stand-in for the maker's SGU.Tools Ratchet update checker: reads the latest version from a local JSON feed file named by RATCHET_FEED, keeps its settings in a local JSON file, and Ratchet itself is never installed.
using System.Text.Json;

namespace SGU.Tools;

public enum UpdateCheckStatus
{
    UpdateAvailable,
    Current,
    Disabled,
    Failed,
    Rejected,
}

public enum RatchetState
{
    Unknown,
    Managed,
    Outdated,
    ServiceNotRunning,
    Absent,
}

public sealed class RatchetUpdateCheckerConfig
{
    public Guid ProductGuid { get; set; }
    public string AppName { get; set; } = "";
}

public sealed class UpdateCheckResult
{
    public UpdateCheckStatus Status { get; init; }
    public string? Error { get; init; }
    /// <summary>The latest version as the feed gives it; "" when unknown.</summary>
    public string LatestVersionText { get; init; } = "";
    public string? ReleaseNotesUrl { get; init; }
    public RatchetState RatchetState { get; init; }
    public bool ShowUpdateNotice { get; init; }
    public bool ShowRatchetReminder { get; init; }
    public bool CanAddToRatchet { get; init; }
    public string RatchetAddOffer { get; init; } = "";
    public string RatchetReminder { get; init; } = "";
}

public sealed class AddToRatchetResult
{
    public bool IsManaged { get; init; }
    public RatchetState Status { get; init; }
    public string? Error { get; init; }
}

/// <summary>
/// Checks for a newer version and keeps the user's update-message choices. State lives in
/// LocalApplicationData/Ratchet/state.json, shared by every application that uses the checker.
/// </summary>
public sealed class RatchetUpdateChecker
{
    public const string FeedEnvironmentVariable = "RATCHET_FEED";

    private static readonly TimeSpan ReminderInterval = TimeSpan.FromDays(7);
    private static readonly object StateGate = new();
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    private readonly RatchetUpdateCheckerConfig _config;

    public RatchetUpdateChecker(RatchetUpdateCheckerConfig config)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
    }

    private string AppKey => _config.ProductGuid.ToString("D");

    public bool AreUpdateMessagesOff
    {
        get
        {
            State s = Load();
            return s.AllApplicationsOff || AppOf(s).MessagesOff;
        }
    }

    public async Task<UpdateCheckResult> CheckForUpdateAsync(string installedVersion, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        State state = Load();
        AppState app = AppOf(state);
        bool off = state.AllApplicationsOff || app.MessagesOff;

        string reminder = $"Install Ratchet, the free update service, to keep {DisplayName} up to date.";
        bool showReminder = !off && !app.ReminderDismissed
            && (app.ReminderLastShownUtc is not { } shown || DateTimeOffset.UtcNow - shown >= ReminderInterval);

        UpdateCheckResult Result(UpdateCheckStatus status, string? error = null, string latest = "", string? notes = null, bool notice = false) => new()
        {
            Status = status,
            Error = error,
            LatestVersionText = latest,
            ReleaseNotesUrl = notes,
            RatchetState = RatchetState.Absent,
            ShowUpdateNotice = notice,
            ShowRatchetReminder = showReminder,
            CanAddToRatchet = false,
            RatchetAddOffer = "",
            RatchetReminder = reminder,
        };

        if (!TryParseVersion(installedVersion, out Version installed))
            return Result(UpdateCheckStatus.Failed, $"The installed version \"{installedVersion}\" is not a version number.");

        string? feedPath = Environment.GetEnvironmentVariable(FeedEnvironmentVariable);
        if (string.IsNullOrWhiteSpace(feedPath))
            return Result(UpdateCheckStatus.Failed, $"No update feed is set ({FeedEnvironmentVariable} is not set).");

        Feed? feed;
        try
        {
            string text;
            using (var reader = new StreamReader(feedPath!))
                text = await reader.ReadToEndAsync().ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            feed = JsonSerializer.Deserialize<Feed>(text, Json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or JsonException)
        {
            return Result(UpdateCheckStatus.Failed, $"The update feed {feedPath} could not be read: {ex.Message}");
        }

        string latestText = feed?.LatestVersion?.Trim() ?? "";
        if (!TryParseVersion(latestText, out Version latest))
            return Result(UpdateCheckStatus.Failed, $"The update feed {feedPath} has no valid latestVersion.");

        string? notesUrl = string.IsNullOrWhiteSpace(feed!.ReleaseNotesUrl) ? null : feed.ReleaseNotesUrl!.Trim();
        if (latest.CompareTo(installed) <= 0)
            return Result(UpdateCheckStatus.Current, latest: latestText, notes: notesUrl);

        bool skipped = app.SkippedVersions.Any(v => TryParseVersion(v, out Version s) && s.Equals(latest));
        return Result(UpdateCheckStatus.UpdateAvailable, latest: latestText, notes: notesUrl, notice: !off && !skipped);
    }

    public void SkipVersion(string version)
    {
        string v = version?.Trim() ?? "";
        if (v.Length == 0) return;
        Update(app =>
        {
            if (!app.SkippedVersions.Contains(v, StringComparer.OrdinalIgnoreCase)) app.SkippedVersions.Add(v);
        });
    }

    public void MarkRatchetReminderShown() => Update(app => app.ReminderLastShownUtc = DateTimeOffset.UtcNow);

    public void DismissRatchetReminder() => Update(app => app.ReminderDismissed = true);

    /// <summary>Turns messages back on for this application and clears the all-applications switch.</summary>
    public void TurnOnUpdateMessages() => Update((state, app) =>
    {
        app.MessagesOff = false;
        state.AllApplicationsOff = false;
    });

    public void TurnOffUpdateMessages(bool allApplications) => Update((state, app) =>
    {
        if (allApplications) state.AllApplicationsOff = true;
        else app.MessagesOff = true;
    });

    /// <summary>Ratchet is not installed on this computer, so it cannot take the application on.</summary>
    public Task<AddToRatchetResult> AddToRatchetAsync(string? installPath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new AddToRatchetResult
        {
            IsManaged = false,
            Status = RatchetState.Absent,
            Error = "Ratchet is not installed on this computer.",
        });
    }

    // Two to four numeric parts, an optional leading "v" and any "-suffix" or "+build" ignored;
    // missing parts count as 0 so that 1.2 equals 1.2.0.
    private static bool TryParseVersion(string? text, out Version version)
    {
        version = new Version(0, 0, 0, 0);
        string s = (text ?? "").Trim().TrimStart('v', 'V');
        int cut = s.IndexOfAny(new[] { '-', '+', ' ' });
        if (cut >= 0) s = s.Substring(0, cut);
        string[] parts = s.Split('.');
        if (parts.Length < 2 || parts.Length > 4) return false;
        var n = new int[4];
        for (int i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out n[i]))
                return false;
        version = new Version(n[0], n[1], n[2], n[3]);
        return true;
    }

    private string DisplayName => string.IsNullOrWhiteSpace(_config.AppName) ? "this application" : _config.AppName;

    private static string StatePath
    {
        get
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(root)) root = Path.GetTempPath();
            return Path.Combine(root, "Ratchet", "state.json");
        }
    }

    private AppState AppOf(State state) =>
        state.Applications.TryGetValue(AppKey, out AppState? app) && app is not null ? app : new AppState { AppName = _config.AppName };

    private void Update(Action<AppState> change) => Update((_, app) => change(app));

    private void Update(Action<State, AppState> change)
    {
        lock (StateGate)
        {
            State state = Load();
            AppState app = AppOf(state);
            app.AppName = _config.AppName;
            change(state, app);
            state.Applications[AppKey] = app;
            Save(state);
        }
    }

    // A missing or damaged file is a fresh state.
    private static State Load()
    {
        lock (StateGate)
        {
            try
            {
                string path = StatePath;
                if (!File.Exists(path)) return new State();
                State? s = JsonSerializer.Deserialize<State>(File.ReadAllText(path), Json);
                if (s is null) return new State();
                s.Applications = new Dictionary<string, AppState>(s.Applications ?? new(), StringComparer.OrdinalIgnoreCase);
                foreach (AppState a in s.Applications.Values) a.SkippedVersions ??= new List<string>();
                return s;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
            {
                return new State();
            }
        }
    }

    // A file that cannot be written loses the change; update messages are not worth a crash.
    private static void Save(State state)
    {
        try
        {
            string path = StatePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(state, Json));
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
        }
    }

    private sealed class Feed
    {
        public string? LatestVersion { get; set; }
        public string? ReleaseNotesUrl { get; set; }
    }

    private sealed class State
    {
        public bool AllApplicationsOff { get; set; }
        public Dictionary<string, AppState> Applications { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class AppState
    {
        public string AppName { get; set; } = "";
        public bool MessagesOff { get; set; }
        public List<string> SkippedVersions { get; set; } = new();
        public bool ReminderDismissed { get; set; }
        public DateTimeOffset? ReminderLastShownUtc { get; set; }
    }
}
