namespace ServerParity.Core.Models;

/// <summary>
/// What a row in the comparison grid shows.
/// </summary>
public enum RowKind
{
    /// <summary>On every server, same everywhere.</summary>
    Same,

    /// <summary>Not on every server, and not something the user said to expect there.</summary>
    Missing,

    /// <summary>On every server (or expected where missing), but with different values.</summary>
    Different,

    /// <summary>A group row: mostly common, with some members present but not on every server.</summary>
    Mixed
}
