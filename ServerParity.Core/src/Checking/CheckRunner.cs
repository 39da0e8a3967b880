using ServerParity.Core.Collect;
using ServerParity.Core.Compare;
using ServerParity.Core.Config;
using ServerParity.Core.History;
using ServerParity.Core.Licensing;
using ServerParity.Core.Models;

namespace ServerParity.Core.Checking;

/// <summary>
/// Runs a check: collect from every server in a set, compare, and store the result
/// as a new entry in that set's history.
/// </summary>
public sealed class CheckRunner
{
    /// <summary>How many servers are read at once during a run.</summary>
    public const int MaxParallel = 4;

    private readonly ISnapshotCollector _collector;
    private readonly HistoryStore _history;
    private readonly Func<ServerEntry, (ServerCredential? Credential, string? Problem)> _credentials;

    /// <param name="credentials">Finds the stored password for a server that signs in with a
    /// user name and password. Injectable so tests never touch the credential store.</param>
    public CheckRunner(ISnapshotCollector collector, HistoryStore? history = null,
                       Func<ServerEntry, (ServerCredential? Credential, string? Problem)>? credentials = null)
    {
        _collector = collector;
        _history = history ?? new HistoryStore(null);
        _credentials = credentials ?? StoredCredential;
    }

    /// <summary>
    /// Checks one set: reads every member server, compares, stores the result, prunes the
    /// history to the keep level, and works out how it differs from the previous run.
    /// </summary>
    /// <remarks>
    /// Servers are collected at most <see cref="MaxParallel"/> at a time.
    /// </remarks>
    public async Task<CheckOutcome> RunSetAsync(
        ServerParitySettings settings,
        ServerSetSettings set,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default,
        DateTime? nowUtc = null)
    {
        // Blank entries are dropped and names that match ignoring case count once, with the first
        // spelling kept. For example, " A ", "a" and "" leave the single member "A", which fails
        // the two-server check below.
        var members = set.Members.Select(m => m?.Trim() ?? "")
            .Where(m => m.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Fewer than two servers means nothing is read or stored. The outcome carries only a
        // problem, and Result stays null.
        if (members.Count < 2)
        {
            return new CheckOutcome
            {
                SetName = set.Name,
                Problem = $"The set '{set.Name}' needs at least two servers to compare."
            };
        }

        // Categories that Categories.Canonical maps to null are left out of the collection.
        var options = new CollectOptions
        {
            Categories = set.Categories
                .Select(Categories.Canonical)
                .Where(c => c is not null)
                .Select(c => c!)
                .ToList(),
            IncludeRootCertificates = set.IncludeRootCertificates
        };

        var reads = await CollectAsync(settings, members, options, progress, cancellationToken)
            .ConfigureAwait(false);

        var compareOptions = CompareOptions.FromSettings(settings, set);
        var now = nowUtc ?? DateTime.UtcNow;
        progress?.Report("Comparing...");
        var result = DriftEngine.Compare(reads, compareOptions, now);

        // A failed save must not throw away a comparison that already exists — show it, say
        // it could not be stored, and leave the earlier history untouched.
        RunRecord? run = null;
        RunDelta? delta = null;
        string? historyProblem = null;
        // Only file and access errors are caught; anything else propagates. If Save fails, Run and
        // Delta stay null. If only Prune fails, both are set and a history problem is still
        // reported.
        try
        {
            // Read before Save, so that the delta compares against the run before this one rather
            // than the one just stored.
            var previous = _history.Latest(set.Name);
            run = _history.Save(result, reads);
            delta = RunDelta.Compute(previous, run);
            // Pruning comes after the delta has been worked out, so removing old entries cannot
            // affect it.
            _history.Prune(set.Name, settings.HistoryKeep);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            historyProblem = "The result could not be stored in the history: " + ex.Message;
            Serilog.Log.Warning(ex, "History for {Set} could not be stored", set.Name);
        }

        Serilog.Log.Information("Checked {Set}: {Differences} differences, {NotRead} servers not read",
            set.Name, result.Total, result.ServersNotRead);

        return new CheckOutcome
        {
            SetName = set.Name,
            Result = result,
            Reads = reads,
            Run = run,
            Delta = delta,
            HistoryProblem = historyProblem
        };
    }

    /// <summary>
    /// Checks every set the licence covers and returns one outcome per set, in the order they
    /// are configured.
    /// </summary>
    /// <remarks>
    /// Sets are taken in order up to <paramref name="setLimit"/>; the rest are not read at
    /// all, and each gets an outcome saying why.
    /// </remarks>
    public async Task<IReadOnlyList<CheckOutcome>> RunAllAsync(
        ServerParitySettings settings,
        int setLimit,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var (covered, notCovered) = ServerParityLicense.Split(settings.Sets, setLimit);
        var outcomes = new List<CheckOutcome>();

        // Sets run one after another; parallel reading happens only among one set's servers.
        foreach (var set in covered)
        {
            // Cancellation between sets throws, so no outcomes are returned, not even for
            // uncovered sets.
            cancellationToken.ThrowIfCancellationRequested();
            outcomes.Add(await RunSetAsync(settings, set, progress, cancellationToken,
                nowUtc: null).ConfigureAwait(false));
        }

        // Uncovered sets are always listed after every covered set.
        foreach (var set in notCovered)
        {
            outcomes.Add(new CheckOutcome
            {
                SetName = set.Name,
                Problem = ServerParityLicense.NotCoveredMessage(setLimit)
            });
        }

        return outcomes;
    }

    /// <summary>Reads every member server, at most <see cref="MaxParallel"/> at a time.</summary>
    public async Task<IReadOnlyList<ServerReadResult>> CollectAsync(
        ServerParitySettings settings,
        IReadOnlyList<string> members,
        CollectOptions options,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        using var gate = new SemaphoreSlim(MaxParallel);
        int done = 0;

        // Every member gets a task at once; the gate decides how many get past waiting.
        var tasks = members.Select(async name =>
        {
            // Waiting sits outside the try, so a cancelled wait never releases a slot it did not
            // take.
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // A name missing from the server list becomes a failed read instead of an
                // exception, so the other servers are still read.
                var server = settings.FindServer(name);
                if (server is null)
                {
                    return ServerReadResult.Failed(name, ReadFailure.FileProblem,
                        $"'{name}' is not in the server list.", "Add it on the Servers tab, or remove it from the set.");
                }

                progress?.Report($"Reading {server.Name}...");

                ServerCredential? credential = null;
                // Snapshot files and Windows sign-in are collected with a null credential.
                if (server.Kind == ServerKind.Computer && server.SignIn == SignInMode.UserPassword)
                {
                    var (found, foundProblem) = _credentials(server);
                    if (found is null)
                    {
                        // No stored password or no user name — a credentials issue, which a
                        // run cannot ask about while it is running.
                        return ServerReadResult.Failed(server.Name, ReadFailure.AccessDenied,
                            foundProblem ?? $"No password is stored for '{server.Name}'.",
                            "Open the Servers tab and enter the password.");
                    }

                    credential = found;
                }

                var read = await _collector.CollectAsync(server, options, credential, cancellationToken)
                                           .ConfigureAwait(false);

                // Tasks finish concurrently, so the count is incremented atomically. It follows
                // completion order, not member order.
                progress?.Report($"Read {Interlocked.Increment(ref done)} of {members.Count}: {server.Name}");

                return read;
            }
            finally
            {
                gate.Release();
            }
        }).ToList();

        // Results come back in member order, whatever order the reads finished in.
        return await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    /// <summary>
    /// Finds the stored password for a server that signs in with a user name and password.
    /// </summary>
    private static (ServerCredential? Credential, string? Problem) StoredCredential(ServerEntry server)
    {
        var stored = CredentialStore.TryGet(server.Name, out var notStored);
        // A stored password is not enough on its own; a blank user name also fails.
        if (stored is not null && !string.IsNullOrWhiteSpace(server.UserName))
        {
            return (new ServerCredential(server.UserName, stored), null);
        }

        // The store's own reason is used when it gives one.
        return (null, notStored ?? $"No user name is entered for '{server.Name}'.");
    }
}
