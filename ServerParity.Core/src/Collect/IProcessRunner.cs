namespace ServerParity.Core.Collect;

/// <summary>
/// Runs a process and returns what it printed, so collection can be tested without running one.
/// </summary>
public interface IProcessRunner
{
    /// <summary>
    /// Runs the process described by <paramref name="spec"/> and returns its outcome.
    /// </summary>
    Task<ProcessOutcome> RunAsync(ProcessSpec spec, CancellationToken cancellationToken);
}
