// Stand-in for the maker's WinFormsKit theming kit (SOLMEVIO.Tools.WinFormsKit).

namespace SOLMEVIO.Tools.WinFormsKit;

/// <summary>Where an app keeps its UI settings (the theme choice).</summary>
public static class UiSettingsStore
{
    /// <summary>%LOCALAPPDATA%/&lt;app&gt;/ui-settings.json (on Linux, ~/.local/share/&lt;app&gt;/ui-settings.json).</summary>
    public static string PathFor(string app)
    {
        if (string.IsNullOrWhiteSpace(app))
        {
            throw new ArgumentException("An app name is required.", nameof(app));
        }
        string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(root, app, "ui-settings.json");
    }
}
