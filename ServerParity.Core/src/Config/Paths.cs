namespace ServerParity.Core.Config;

/// <summary>Where ServerParity keeps its files: a folder under the user's local application data.</summary>
public static class Paths
{
    public static string Root { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ServerParity");

    public static string SettingsFile => Path.Combine(Root, "settings.json");

    public static string CredentialFile => Path.Combine(Root, "credentials.json");

    public static string HistoryDir => Path.Combine(Root, "History");

    public static string LogDir => Path.Combine(Root, "Logs");

    public static string LicenseFile => Path.Combine(Root, "License", "license.json");

    /// <summary>Creates the folders that are written to.</summary>
    public static void EnsureAll()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(HistoryDir);
        Directory.CreateDirectory(LogDir);
    }
}

public static class FileNames
{
    /// <summary>A name that is safe as one file or folder name: characters a file name cannot hold become '_'.</summary>
    public static string Safe(string name)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(['\\', '/', ':', '*', '?', '"', '<', '>', '|']).ToHashSet();
        var safe = new string((name ?? "").Trim().Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim('.', ' ');
        return safe.Length == 0 ? "_" : safe;
    }
}
