using System.Diagnostics;
using ServerParity.Core.Config;
using ServerParity.Core.Models;

namespace ServerParity.Core.Collect;

/// <summary>
/// Reads a server: a snapshot-file server from its file, a computer by running the embedded
/// collector script through Windows PowerShell — here for this computer, through the remote
/// wrapper (PowerShell remoting) for any other. Every way a read can fail comes back as a failed
/// read with FailureClassifier's two sentences.
/// </summary>
public sealed class SnapshotCollector : ISnapshotCollector
{
    /// <summary>The process environment variables that carry a credential to the remote wrapper.</summary>
    public const string UserVariable = "SERVERPARITY_USER";
    public const string PasswordVariable = "SERVERPARITY_PASSWORD";

    private readonly IProcessRunner _runner;
    private readonly string _powerShell;
    private readonly Func<(string MachineName, string? DnsDomain)> _localNames;
    private readonly string _scriptRoot;

    /// <param name="runner">Runs the process; null: <see cref="ProcessRunner"/>.</param>
    /// <param name="powerShell">The PowerShell program; null: powershell.exe.</param>
    /// <param name="localNames">This computer's names; null: <see cref="LocalAddress.CurrentNames"/>.</param>
    /// <param name="scriptRoot">Where the script files of a run are written; null: the temporary folder.</param>
    public SnapshotCollector(IProcessRunner? runner, string? powerShell,
        Func<(string MachineName, string? DnsDomain)>? localNames, string? scriptRoot)
    {
        _runner = runner ?? new ProcessRunner();
        _powerShell = powerShell ?? "powershell.exe";
        _localNames = localNames ?? LocalAddress.CurrentNames;
        _scriptRoot = scriptRoot ?? Path.Combine(Path.GetTempPath(), "ServerParity");
    }

    public async Task<ServerReadResult> CollectAsync(ServerEntry server, CollectOptions options,
        ServerCredential? credential, CancellationToken cancellationToken)
    {
        var clock = Stopwatch.StartNew();
        var wanted = options.Categories is { Count: > 0 } asked
            ? asked.Select(Categories.Canonical).Where(c => c is not null).Select(c => c!).ToList()
            : Categories.Names.ToList();

        if (server.Kind == ServerKind.SnapshotFile)
        {
            if (string.IsNullOrWhiteSpace(server.SnapshotPath))
                return ServerReadResult.Failed(server.Name, ReadFailure.FileProblem,
                    $"No snapshot file is chosen for '{server.Name}'.", "Choose the file on the Servers tab.", clock.Elapsed);
            try
            {
                return ServerReadResult.Success(server.Name, Keep(SnapshotFile.Load(server.SnapshotPath), wanted), clock.Elapsed);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                return ServerReadResult.Failed(server.Name, ReadFailure.FileProblem,
                    $"The snapshot file of '{server.Name}' could not be read: {ex.Message}",
                    "Check that the file is there and was written by the collector script, or choose it again on the Servers tab.",
                    clock.Elapsed);
            }
        }

        var address = string.IsNullOrWhiteSpace(server.Address) ? server.Name.Trim() : server.Address.Trim();
        var (machine, domain) = _localNames();
        var folder = Path.Combine(_scriptRoot, Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(folder);
            var collector = Path.Combine(folder, CollectorScripts.CollectorFileName);
            File.WriteAllText(collector, CollectorScripts.CollectorText);
            var arguments = new List<string> { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File" };
            var environment = new Dictionary<string, string>();
            if (LocalAddress.IsLocal(address, machine, domain))
            {
                arguments.Add(collector);
            }
            else
            {
                var wrapper = Path.Combine(folder, CollectorScripts.WrapperFileName);
                File.WriteAllText(wrapper, CollectorScripts.WrapperText);
                arguments.AddRange([wrapper, "-ComputerName", address, "-CollectorPath", collector]);
                if (credential is not null)
                {
                    environment[UserVariable] = credential.UserName;
                    environment[PasswordVariable] = credential.Password;
                }
            }
            arguments.AddRange(["-Categories", string.Join(",", wanted), "-BudgetSeconds",
                options.BudgetSecondsPerCategory.ToString(System.Globalization.CultureInfo.InvariantCulture)]);
            if (options.IncludeRootCertificates) arguments.Add("-IncludeRootCertificates");

            var outcome = await _runner.RunAsync(
                new ProcessSpec(_powerShell, arguments, environment, options.Timeout, options.MaxOutputBytes),
                cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            return Map(server.Name, address, outcome, options, wanted, clock.Elapsed);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Failed(server.Name, FailureClassifier.PowerShellMissing(ex.Message), clock.Elapsed);
        }
        finally
        {
            try { Directory.Delete(folder, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* left for the next clean-up */ }
        }
    }

    private static ServerReadResult Map(string server, string address, ProcessOutcome outcome, CollectOptions options,
        IReadOnlyList<string> wanted, TimeSpan elapsed)
    {
        if (outcome.StartError is not null) return Failed(server, FailureClassifier.PowerShellMissing(outcome.StartError), elapsed);
        if (outcome.Cancelled)
            return ServerReadResult.Failed(server, ReadFailure.Cancelled, $"The read of {address} was cancelled.", "Check again.", elapsed);
        if (outcome.TimedOut) return Failed(server, FailureClassifier.Timeout(address, options.Timeout), elapsed);
        if (outcome.OutputTooLarge) return Failed(server, FailureClassifier.TooLarge(address, options.MaxOutputBytes), elapsed);
        if (outcome.ExitCode != 0 || outcome.StdOut.Trim().Length == 0)
            return Failed(server, FailureClassifier.Classify(outcome.StdErr.Trim().Length > 0 ? outcome.StdErr : outcome.StdOut, address), elapsed);
        try
        {
            return ServerReadResult.Success(server, Keep(SnapshotFile.Parse(outcome.StdOut), wanted), elapsed);
        }
        catch (InvalidDataException ex)
        {
            return Failed(server, FailureClassifier.BadOutput(address, ex.Message), elapsed);
        }
    }

    private static ServerReadResult Failed(string server, (ReadFailure Kind, string Reason, string Remedy) failure, TimeSpan elapsed) =>
        ServerReadResult.Failed(server, failure.Kind, failure.Reason, failure.Remedy, elapsed);

    /// <summary>Only the categories asked for are kept.</summary>
    private static ServerSnapshot Keep(ServerSnapshot snapshot, IReadOnlyList<string> wanted)
    {
        bool Wanted(string category) => wanted.Contains(Categories.Canonical(category) ?? category, StringComparer.OrdinalIgnoreCase);
        snapshot.Items = snapshot.Items.Where(i => Wanted(i.Category)).ToList();
        snapshot.Failures = snapshot.Failures.Where(f => Wanted(f.Category)).ToList();
        return snapshot;
    }
}
