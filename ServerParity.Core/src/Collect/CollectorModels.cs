using ServerParity.Core.Config;
using ServerParity.Core.Models;

namespace ServerParity.Core.Collect;

/// <summary>Credentials for one remote collection. Never logged.</summary>
public sealed class ServerCredential(string userName, string password)
{
    public string UserName { get; } = userName;
    public string Password { get; } = password;
    /// <summary>
    /// Only the user name is shown, so formatting a credential into a log line never includes the
    /// password.
    /// </summary>
    public override string ToString() => "ServerCredential(" + UserName + ")";
}

/// <summary>Options for one collection run.</summary>
public sealed class CollectOptions
{
    /// <summary>Categories to enumerate; null/empty means every comparable category except CertificateStore.</summary>
    public IReadOnlyList<string>? Categories { get; init; }

    /// <summary>Include trusted root certificates (never part of a default comparison).</summary>
    public bool IncludeRootCertificates { get; init; }

    /// <summary>The overall deadline for one server.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromMinutes(3);

    /// <summary>Seconds each remote category may take before it is reported as timed out;
    /// 0 disables. A category that times out is returned with its own failure status while
    /// every other category is still collected (SRD 4.5).</summary>
    public int BudgetSecondsPerCategory { get; init; } = 60;

    /// <summary>Hard ceiling on the bytes read back from one server, a denial-of-service guard
    /// (SRD C.6). Snapshots are typically tens of kilobytes.</summary>
    public long MaxOutputBytes { get; init; } = DefaultMaxOutputBytes;

    /// <summary>
    /// 64 MiB is 67,108,864 bytes; the failure message reports it as 64 MB.
    /// </summary>
    public const long DefaultMaxOutputBytes = 64L * 1024 * 1024;
}

/// <summary>
/// One external-process invocation (SRD C.4). Everything the runner needs,
/// nothing it does not: the collectors pass an explicit argument list, so no command string is
/// ever parsed.
/// </summary>
public sealed record ProcessSpec(
    string FileName,
    IReadOnlyList<string> Arguments,
    IReadOnlyDictionary<string, string> Environment,
    TimeSpan Timeout,
    long MaxOutputBytes);

/// <summary>What an external process did.</summary>
public sealed record ProcessOutcome(
    int ExitCode,
    string StdOut,
    string StdErr,
    bool TimedOut = false,
    bool OutputTooLarge = false,
    bool Cancelled = false,
    string? StartError = null);
