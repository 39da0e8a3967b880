namespace ServerParity.Core.ViewModels;

/// <summary>Which rows the grid shows.</summary>
public enum ShowMode
{
    /// <summary>Everything that differs.</summary>
    AllDifferences,

    /// <summary>Only what needs attention.</summary>
    AttentionOnly,

    /// <summary>Only what is missing.</summary>
    MissingOnly,

    /// <summary>Only what is different.</summary>
    DifferentOnly
}
