using ServerParity.Core.History;

namespace ServerParity.Core.ViewModels;

/// <summary>One stored run as the History tab lists it.</summary>
public sealed class RunListItem
{
    public string Stamp { get; init; } = "";
    public DateTime TimeUtc { get; init; }
    public int Differences { get; init; }
    public int New { get; init; }
    public int Fixed { get; init; }
    public int Changed { get; init; }
    public int ServersNotRead { get; init; }

    /// <summary>No earlier run is stored, so New, Fixed and Changed mean nothing.</summary>
    public bool IsFirst { get; init; }

    public RunRecord Run { get; init; } = new();
    public RunDelta Delta { get; init; } = RunDelta.Compute(null, new RunRecord());

    /// <summary>When the run was made, in local time.</summary>
    public string TimeText => TimeUtc.ToLocalTime().ToString("g");
}

/// <summary>One line of a run's changes: New, Fixed or Changed, and what.</summary>
public sealed record DeltaLine(string Change, string Category, string Item, string Note);

/// <summary>Texts the views share.</summary>
public static class ViewResources
{
    public const string RunNotFound = "That check is no longer in the history.";
}
