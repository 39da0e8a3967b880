namespace ServerParity.Core.Models;

/// <summary>The value an item has on a server, for comparison.</summary>
public enum CellState
{
    /// <summary>The server has the item.</summary>
    Present,

    /// <summary>The server does not have the item.</summary>
    Absent,

    /// <summary>The server has the item, with a different value.</summary>
    Different,

    /// <summary>The server could not be read, so nothing about the item is known.</summary>
    NotRead,

    /// <summary>The item is not meant to be on this server.</summary>
    ExpectedAbsent
}
