using SGU.Tools;

namespace ServerParity.Core.Licensing;

// Server Parity's licensing, over the shared SGU.Tools.AppLicenseCore.
// The pinned keys, the product key and where this product's license
// file lives are ours; everything else is the shared code.
public static class AppLicense
{
    /// <summary>
    /// Also passed as the display name in the core's options below.
    /// </summary>
    public const string ProductKey = "ServerParity";
    public const string PurchaseUrl = "https://www.vendor.example/products_services";
    /// <summary>
    /// The StartTrialAsync comment states this number. Keep the two in step.
    /// </summary>
    public const int TrialDays = 7;

    // Every public key this build trusts, keyed by key id. Keys used
    // before a rotation stay on this list, so a license signed before
    // the rotation is still trusted.
    public static Dictionary<string, string> PinnedKeys { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["15797c392d2fd3d4"] = "-----BEGIN PUBLIC KEY-----\n" +
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEwBQ0dajiEcMoIgMJLm24KAFHEAgya1I737xwYqJa\n" +
            "68JhX9eJQVE6QJwAJk4TY90ORU+/23zN8r7bf/Te+hlFXA==\n" +
            "-----END PUBLIC KEY-----",
    };

    public const string PrivacyUrl = "https://www.vendor.example/privacy";
    public const string SupportUrl = "https://helpdesk.example/d/vendor";

    // Where the license file lives. The override lets a development run
    // use a scratch folder instead of a real local store.
    public static string LicenseFilePath =>
        string.IsNullOrWhiteSpace(LicenseFilePathOverride) ? Config.Paths.LicenseFile : LicenseFilePathOverride;
    /// <summary>
    /// A null, empty or whitespace value means Config.Paths.LicenseFile is used.
    /// </summary>
    public static string? LicenseFilePathOverride { get; set; }

    // Passes through to the core's option.
    public static TimeSpan ClockRetryDelay { get => Core.Options.ClockRetryDelay; set => Core.Options.ClockRetryDelay = value; }

    // Built and wired once: the pinned keys and this product's license
    // path (above).
    public static AppLicenseCore Core { get; } = new(new()
    {
        ProductKey = ProductKey,
        DisplayName = ProductKey,
        PurchaseUrl = PurchaseUrl,
        PrivacyUrl = PrivacyUrl,
        SupportUrl = SupportUrl,
        TrialDays = TrialDays,
        PinnedKeys = PinnedKeys,
        // A getter, not a captured value, so a later LicenseFilePathOverride
        // change is seen.
        LicenseFilePath = () => LicenseFilePath,
    });

    /// <summary>
    /// Static initializers run in text order before this body, so Core already exists here.
    /// PinnedKeys is declared above Core so that it is set by the time Core's options are built.
    /// </summary>
    static AppLicense()
    {
        // Forwards the core's license change to this class's subscribers.
        Core.LicenseChanged += (_, _) => LicenseChanged?.Invoke();
    }

    /// <summary>
    /// Raised with no arguments each time the core raises its own LicenseChanged. That hookup is
    /// made once, the first time this class is used.
    /// </summary>
    public static event Action? LicenseChanged;

    /// <summary>
    /// Status stays null until this has run, so call it at startup before the license facts are
    /// read.
    /// </summary>
    public static void Initialize() => Core.Initialize();

    public static Task RevalidateIfDueAsync() => Core.RevalidateIfDueAsync();

    // Activates a key for an email. Returns success and a
    // human-readable message for the dialog. progress reports each
    // step as it starts so the dialog can show specifics.
    public static Task<(bool ok, string message)> ActivateAsync(string licenseKey, string email, Action<string>? progress = null)
        => Core.ActivateAsync(licenseKey, email, progress);

    // Adopts a license file the customer was handed directly, for a
    // fully offline machine that cannot reach the verifier.
    public static Task<(bool ok, string message)> ImportLicenseFileAsync(string path)
        => Core.ImportLicenseFileAsync(path);

    // Starts the 7-day trial for an address. No key, no code.
    public static Task<(bool ok, string message)> StartTrialAsync(string email, Action<string>? progress = null)
        => Core.StartTrialAsync(email, progress);

    // The shared lightweight check.
    public static bool IsValidEmail(string email) => SGU.Tools.AppLicenseCore.IsValidEmail(email);

    // The facts the checks run on
    public static bool IsAllowedToRun => Core.IsAllowedToRun;

    // The row behind IsAllowedToRun. Null only before Initialize.
    public static LicenseStatus? Status => Core.Status;
    public static string MachineInstallId() => Core.MachineInstallId();

    // When the license expires, in UTC.
    public static DateTimeOffset? ExpiresUtc() => Core.ExpiresUtc();

    // Full whole days remaining on a full (non-trial) paid license.
    public static int? FullLicenseDaysRemaining() => Core.FullLicenseDaysRemaining();

    // Short status string.
    public static string StatusText() => Core.StatusText();

    // The heads-up shown before a full license lapses. Null when there
    // is nothing to warn about.
    public static string? ExpiryWarning() => Core.ExpiryWarning();
}
