namespace ServerParity.Core.Models;

/// <summary>
/// What was read from one server: every item of every category that could be read, and the
/// categories that could not. This is the format the collector script prints and a snapshot
/// file holds.
/// </summary>
public sealed class ServerSnapshot
{
    /// <summary>The name the server reported for itself.</summary>
    public string Computer { get; set; } = "";

    public DateTime CollectedUtc { get; set; }

    public List<SnapshotItem> Items { get; set; } = new();

    /// <summary>The categories that could not be read, with the reason.</summary>
    public List<SnapshotFailure> Failures { get; set; } = new();
}

/// <summary>One thing on a server: a service, a program, a certificate, and its properties.</summary>
public sealed class SnapshotItem
{
    public string Category { get; set; } = "";

    public string Key { get; set; } = "";

    /// <summary>Property name to value.</summary>
    public Dictionary<string, string> Props { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>A category the collector could not read on the server.</summary>
public sealed class SnapshotFailure
{
    public string Category { get; set; } = "";

    public string Reason { get; set; } = "";
}
