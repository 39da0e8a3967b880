using ServerParity.Core.Config;
using ServerParity.Core.Models;

namespace ServerParity.Core.Collect;

/// <summary>
/// Reads one server's snapshot.
/// </summary>
public interface ISnapshotCollector
{
    /// <summary>
    /// Reads one server's snapshot.
    /// </summary>
    Task<ServerReadResult> CollectAsync(
        ServerEntry server,
        CollectOptions options,
        ServerCredential? credential,
        CancellationToken cancellationToken);
}
