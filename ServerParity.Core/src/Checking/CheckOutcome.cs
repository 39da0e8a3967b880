using ServerParity.Core.History;
using ServerParity.Core.Models;

namespace ServerParity.Core.Checking;

/// <summary>
/// The comparison of one set and the history entry it was stored as, and how it differs from
/// the entry before it.
/// </summary>
public sealed class CheckOutcome
{
    /// <summary>The set that was checked.</summary>
    public string SetName { get; init; } = "";

    /// <summary>The comparison; null when it could not be made.</summary>
    public SetResult? Result { get; init; }

    /// <summary>Whether the set was checked: a comparison was made.</summary>
    public bool Checked => Result is not null;

    /// <summary>What was read, with any failures.</summary>
    public IReadOnlyList<ServerReadResult> Reads { get; init; } = [];

    /// <summary>The saved history entry; null when nothing could be stored.</summary>
    public RunRecord? Run { get; init; }

    /// <summary>What changed since the previous stored run; null when there is nothing to compare with.</summary>
    public RunDelta? Delta { get; init; }

    /// <summary>
    /// Whether the difference between this run and the last one could be worked out.
    /// </summary>
    public bool DeltaAvailable => Delta is not null;

    /// <summary>Why the comparison could not be made at all; null when it was made.</summary>
    public string? Problem { get; init; }

    /// <summary>
    /// Set when the comparison was made but could not be saved to the history.
    /// </summary>
    public string? HistoryProblem { get; init; }
}
