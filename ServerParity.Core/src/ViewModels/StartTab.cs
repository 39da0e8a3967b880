namespace ServerParity.Core.ViewModels;

/// <summary>Which tab a window starts on.</summary>
public enum StartTab
{
    /// <summary>
    /// Zero value, so an unset StartTab opens Compare.
    /// </summary>
    Compare,

    Servers,

    License
}
