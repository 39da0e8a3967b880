using System.Reflection;

namespace ServerParity.UI;

/// <summary>Build-time facts about the UI assembly (the taskbar icon is the embedded
/// ServerParity.ico resource).</summary>
internal static class AppInfo
{
    /// <summary>The installed version: the build number only (e.g. "1.1.1"); any
    /// "+commit" suffix is removed.</summary>
    public static string Version { get; } =
        (typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
         ?? typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "?")
        .Split('+')[0];

    /// <summary>The taskbar / window icon, from the embedded ServerParity.ico resource;
    /// null when the resource cannot be read.</summary>
    public static Icon? WindowIcon()
    {
        try
        {
            // The name must match the embedded resource's logical name exactly. If no resource has
            // this name, the stream is null.
            using var stream = typeof(AppInfo).Assembly.GetManifestResourceStream("ServerParity.ico");
            // Icon throws ArgumentException for data that is not a valid icon. The catch turns
            // that into null, so callers keep the default icon.
            return stream is null ? null : new Icon(stream);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException) { return null; }
    }
}
