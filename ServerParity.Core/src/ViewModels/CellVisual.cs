namespace ServerParity.Core.ViewModels;

/// <summary>The look of one cell, worked out once rather than re-derived wherever it is drawn.</summary>
public enum CellVisual
{
    /// <summary>
    /// Zero value, so an unset CellVisual is Present.
    /// </summary>
    Present,
    Missing,
    Different,
    NotRead,
    NotExpected
}
