/*
 * Loads the settings as JSON from the given path or Paths.SettingsFile, writes them back through a
 * temporary file that then replaces the old one, and lists the problems that block a save.
 * Deserialize replaces null lists with empty ones, so Validate and other callers can loop over
 * them without null checks. Validate gathers every problem instead of stopping at the first, so
 * all of them can be shown together.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ServerParity.Core.Compare;

namespace ServerParity.Core.Config;

/// <summary>Reads, writes and checks the settings file (JSON, enums as names).</summary>
public static class SettingsLoader
{
    /// <summary>
    /// One options object serves both directions: indented output, property names matched in any
    /// letter case when reading, and enums written and read as their names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The settings in the file (null: the usual file); empty settings when there is no file.</summary>
    public static ServerParitySettings Load(string? path = null)
    {
        path ??= Paths.SettingsFile;
        // A missing file is not an error and gives default settings. A file whose whole content is
        // the JSON literal null also ends as default settings, through Deserialize.
        return File.Exists(path) ? Deserialize(File.ReadAllText(path)) : new ServerParitySettings();
    }

    /// <summary>Writes the settings through a temporary file, so a failed write leaves the old file whole.</summary>
    public static void Save(ServerParitySettings settings, string? path = null)
    {
        path ??= Paths.SettingsFile;
        // GetFullPath comes first, so a bare name such as "settings.json" still yields a
        // directory. GetDirectoryName gives null for a root path, and the check below skips
        // creating a directory then.
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The temporary file sits beside the target, so the move stays on one volume. If the write
        // throws, the old settings file is untouched and a partial ".tmp" may be left behind,
        // which the next save overwrites.
        var temp = path + ".tmp";
        File.WriteAllText(temp, Serialize(settings));
        File.Move(temp, path, true);
    }

    public static string Serialize(ServerParitySettings settings) => JsonSerializer.Serialize(settings, Json);

    public static ServerParitySettings Deserialize(string json)
    {
        var settings = JsonSerializer.Deserialize<ServerParitySettings>(json, Json) ?? new ServerParitySettings();
        // A list written as null reads as empty, so callers never see a null list.
        settings.Servers ??= new();
        settings.Sets ??= new();
        settings.DefaultIgnoreRules ??= new();
        foreach (var set in settings.Sets)
            (set.Members, set.Categories, set.IgnoreRules, set.NeverReport) = (set.Members ?? new(), set.Categories ?? new(), set.IgnoreRules ?? new(), set.NeverReport ?? new());
        return settings;
    }

    /// <summary>What stops the settings from being saved; empty when nothing does.</summary>
    public static IReadOnlyList<string> Validate(ServerParitySettings settings)
    {
        var problems = new List<string>();
        // Names are trimmed and compared ignoring case, so "Web1" and " web1 " count as the same
        // server.
        var serverNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var server in settings.Servers)
        {
            var name = server.Name?.Trim() ?? "";
            // A nameless server skips the remaining checks, so it yields one problem only.
            if (name.Length == 0) { problems.Add("A server has no name."); continue; }
            // Each extra occurrence is reported: three servers named "A" give two messages.
            if (!serverNames.Add(name)) problems.Add($"There is more than one server named '{name}'.");
            if (server.Kind == ServerKind.SnapshotFile && string.IsNullOrWhiteSpace(server.SnapshotPath))
                problems.Add($"The server '{name}' is a snapshot file, but no file is chosen.");
            if (server.Kind == ServerKind.Computer && server.SignIn == SignInMode.UserPassword && string.IsNullOrWhiteSpace(server.UserName))
                problems.Add($"The server '{name}' signs in with a user name and password, but no user name is entered.");
        }

        var setNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var set in settings.Sets)
        {
            var name = set.Name?.Trim() ?? "";
            if (name.Length == 0) { problems.Add("A server set has no name."); continue; }
            if (!setNames.Add(name)) problems.Add($"There is more than one server set named '{name}'.");
            // Each member that FindServer cannot resolve gives its own message.
            foreach (var member in set.Members.Where(m => settings.FindServer(m) is null))
                problems.Add($"The server set '{name}' holds '{member}', which is not in the server list.");
            // Parse returns null for a rule it rejects and puts the reason in error, which is
            // prefixed with the set name here.
            foreach (var rule in set.IgnoreRules)
                if (IgnoreRule.Parse(rule, out var error) is null) problems.Add($"Server set '{name}': {error}");
        }

        foreach (var rule in settings.DefaultIgnoreRules)
            if (IgnoreRule.Parse(rule, out var error) is null) problems.Add($"Default ignore rules: {error}");

        // Zero and negative values are both rejected.
        if (settings.HistoryKeep < 1) problems.Add("The history must keep at least one check.");
        return problems;
    }
}
