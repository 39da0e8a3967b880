namespace ServerParity.Core.Models;

/// <summary>One difference: an item that is not the same on every server of the set.</summary>
public sealed class DriftRow
{
    public string Category { get; init; } = "";

    public string Key { get; init; } = "";

    public RowKind Kind { get; init; }

    public Importance Importance { get; init; }

    /// <summary>Server to what that server has.</summary>
    public Dictionary<string, CellState> Cells { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Property to server to value, for the servers that have the item.</summary>
    public Dictionary<string, Dictionary<string, string>> Values { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The properties whose values are not the same everywhere.</summary>
    public List<string> DifferingProps { get; init; } = new();

    /// <summary>One short sentence naming the servers or properties.</summary>
    public string Note { get; init; } = "";

    /// <summary>Stable over the cells and the differing values, so two runs can tell a changed difference.</summary>
    public string Hash { get; init; } = "";
}

/// <summary>A server, or one category of it, that could not be read.</summary>
public sealed class NotReadInfo
{
    public string Server { get; init; } = "";

    /// <summary>Null when the whole server could not be read.</summary>
    public string? Category { get; init; }

    public string Reason { get; init; } = "";

    public string FixHint { get; init; } = "";
}
