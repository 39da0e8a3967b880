namespace ServerParity.UI;

/// <summary>
/// The start-up settings of the window toolkit. Newer frameworks generate this class; net48 has
/// no generator, so the same calls are made here.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
