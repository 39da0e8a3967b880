namespace ServerParity.Core.Models;

/// <summary>
/// Why a server could not be read.
/// </summary>
public enum ReadFailure
{
    /// <summary>
    /// First member, so a default ReadFailure value is None.
    /// </summary>
    None,
    Unreachable,
    AccessDenied,
    WinRmClosed,
    Timeout,
    BadOutput,
    TooLarge,
    FileProblem,
    ScriptError,
    Cancelled
}
