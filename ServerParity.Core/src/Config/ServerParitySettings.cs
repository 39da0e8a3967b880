using ServerParity.Core.Compare;

namespace ServerParity.Core.Config;

/// <summary>Everything the user sets up: the servers, the sets, the default ignore rules.</summary>
public sealed class ServerParitySettings
{
    public List<ServerEntry> Servers { get; set; } = new();

    public List<ServerSetSettings> Sets { get; set; } = new();

    public List<string> DefaultIgnoreRules { get; set; } = DefaultIgnores.Rules.ToList();

    /// <summary>How many checks of each set the history keeps.</summary>
    public int HistoryKeep { get; set; } = 30;

    /// <summary>The server of that name, trimmed and ignoring case; null when there is none.</summary>
    public ServerEntry? FindServer(string? name) =>
        Servers.FirstOrDefault(s => string.Equals(s.Name?.Trim(), name?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The set of that name, trimmed and ignoring case; null when there is none.</summary>
    public ServerSetSettings? FindSet(string? name) =>
        Sets.FirstOrDefault(s => string.Equals(s.Name?.Trim(), name?.Trim(), StringComparison.OrdinalIgnoreCase));
}
