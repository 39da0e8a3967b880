namespace ServerParity.Core.Models;

/// <summary>How reading one server went: its snapshot, or why there is none and what to do.</summary>
public sealed class ServerReadResult
{
    public string Server { get; init; } = "";

    public bool Ok { get; init; }

    /// <summary>What was read; empty when the read failed.</summary>
    public ServerSnapshot Snapshot { get; init; } = new();

    public ReadFailure Failure { get; init; }

    public string Reason { get; init; } = "";

    public string FixHint { get; init; } = "";

    public TimeSpan Elapsed { get; init; }

    public static ServerReadResult Success(string server, ServerSnapshot snapshot, TimeSpan elapsed) =>
        new() { Server = server, Ok = true, Snapshot = snapshot, Elapsed = elapsed };

    public static ServerReadResult Failed(string server, ReadFailure failure, string reason, string fixHint,
        TimeSpan elapsed = default) =>
        new() { Server = server, Failure = failure, Reason = reason, FixHint = fixHint, Elapsed = elapsed };
}
