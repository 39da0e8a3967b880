/*
 * Adds a connection test that runs the ordinary collection for the OS category only, with a
 * 30-second overall deadline and a 20-second per-category budget.
 */
using ServerParity.Core.Config;
using ServerParity.Core.Models;

namespace ServerParity.Core.Collect;

public static class CollectorExtensions
{
    /// <summary>
    /// Failures come back in the same ServerReadResult that a full collection returns.
    /// </summary>
    public static Task<ServerReadResult> TestConnectionAsync(this ISnapshotCollector collector, ServerEntry server, ServerCredential credential, CancellationToken cancellationToken = default) =>
        collector.CollectAsync(server,
            new CollectOptions {
                Categories = new[] { "OS" },
                Timeout = TimeSpan.FromSeconds(30),
                BudgetSecondsPerCategory = 20
            },
            credential, cancellationToken);
}
