using System.Reflection;
using Serilog;
using Serilog.Events;
using Serilog.Sinks.AutoTicket;

namespace ServerParity.Core.Logging;

// Sends Serilog errors to support as tickets.
//
// The one rule here: logging must never break the program. Every path
// inside AddAutoTicket is wrapped. On any doubt the program simply
// carries on without remote reporting.
public static class AutoTicketLogging
{
    // Name of the environment variable that carries the ingest key.
    public const string KeyEnvironmentVariable = "SERVERPARITY_AUTOTICKET_KEY";

    // Assembly metadata name for the embedded ingest key.
    public const string KeyMetadataName = "AutoTicketIngestKey";

    // The environment name tickets from this product go out under.
    public const string EnvironmentName = "customer";

    // Every AutoTicket ingest key starts with this.
    internal const string KeyPrefix = "at_";

    // One call at startup, chained onto the Serilog configuration:
    //     new LoggerConfiguration().WriteTo.File(...)
    //         .AddAutoTicket(appName, AutoTicketLogging.CurrentVersion())
    //         .CreateLogger();
    //
    // Does nothing when no key is available.
    public static LoggerConfiguration AddAutoTicket(this LoggerConfiguration configuration, string appName, string appVersion)
    {
        try
        {
            // The keys are read inside the try, so a failure while reading assembly metadata is
            // reported instead of thrown. The added flag is not needed here.
            AddAutoTicket(configuration, appName, appVersion,
                EmbeddedKey(), TestKeyOverride(), null, out _);
            return configuration;
        }
        catch (Exception ex)
        {
            // Report never throws, so nothing can escape this catch.
            Report(ex);
            return configuration;
        }
    }

    // Everything AddAutoTicket(appName, appVersion) resolves, passed in
    // instead: the embedded key, the override key, and any extra
    // options. added tells the caller whether a destination was
    // registered. Any failure is reported and leaves added false.
    public static LoggerConfiguration AddAutoTicket(LoggerConfiguration configuration, string appName, string appVersion, string embeddedKey, string environmentKey,
        Action<AutoTicketSinkOptions> extraOptions, out bool added)
    {
        // Set before the try so that every early return, including the no-key case, leaves added
        // false.
        added = false;
        try
        {
            // A usable override key always wins. An override that fails Normalize falls back to
            // the embedded key instead of turning reporting off.
            var key = ResolveKey(embeddedKey, environmentKey);
            if (key is null)
                return configuration;

            // Error is the minimum level, so only Error and Fatal events become tickets.
            configuration.WriteTo.AutoTicket(key, options =>
            {
                options.AppName = appName;
                options.AppVersion = appVersion;
                options.Environment = EnvironmentName;

                // Structured properties can carry file paths and server
                // names, so they are not sent.
                options.IncludeProperties = false;

                // This runs after the settings above, so it can override any of them, including
                // IncludeProperties.
                extraOptions?.Invoke(options);
            }, LogEventLevel.Error);
            // This is reached only after WriteTo.AutoTicket returned without throwing.
            added = true;
        }
        catch (Exception ex)
        {
            added = false;
            Report(ex);
        }
        return configuration;
    }

    // A key that takes precedence over the embedded one. Always null.
    public static string? TestKeyOverride() => null;

    // Best source first: the override key, then the key embedded by
    // the build. Returns null when neither has a usable value.
    public static string? ResolveKey(string? embeddedKey, string? environmentKey) =>
        Normalize(environmentKey) ?? Normalize(embeddedKey);

    // The key rejected when it looks like a copy and paste went wrong:
    // shorter than the prefix plus at least one key character, or
    // missing the prefix.
    public static string? Normalize(string? key)
    {
        var trimmed = key?.Trim();
        // The check is made after trimming, so a whitespace-only key gives null. "at_" alone, at 3
        // characters, is rejected, while "at_x" passes. The comparison is ordinal, so "AT_x" is
        // rejected.
        if (trimmed is null || trimmed.Length <= KeyPrefix.Length || !trimmed.StartsWith(KeyPrefix, StringComparison.Ordinal))
            return null;
        return trimmed;
    }

    // The entry assembly's version as major.minor.build.
    public static string CurrentVersion() =>
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";

    // The AutoTicket ingest key the build embedded as
    // assembly metadata. Null when none was embedded.
    public static string? EmbeddedKey() =>
        typeof(AutoTicketLogging).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => string.Equals(a.Key, KeyMetadataName, StringComparison.Ordinal))?.Value;

    // Notes through Serilog's SelfLog that error reporting is off.
    // Never throws.
    private static void Report(Exception ex)
    {
        try
        {
            // Only the exception's type name is written, not its message.
            Serilog.Debugging.SelfLog.WriteLine(
                "ServerParity: AutoTicket error reports are off ({0})", ex.GetType().Name);
        }
        catch
        {
            // Reporting must never throw.
        }
    }
}
