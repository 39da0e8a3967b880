/*
 * Starts the window app once per session: a named mutex turns a second launch into an immediate
 * exit, then logging, exception handlers and the theme are set up before the main form runs.
 * Logging setup may fail on IO or permission errors without stopping startup. Log.CloseAndFlush
 * after Application.Run and in the domain-level handler flushes the asynchronous file sink before
 * the process ends.
 */
using Serilog;
using ServerParity.Core.Config;
using ServerParity.Core.Collect;
using ServerParity.Core.History;
using ServerParity.Core.Logging;
using ServerParity.Core.Updates;
using ServerParity.Core.ViewModels;

namespace ServerParity.UI;

internal static class Program
{
    [STAThread]
    private static int Main()
    {
#pragma warning disable CA1416
        // The mutex is held until Main returns through using; the Local prefix scopes it to the
        // current session.
        using var singleton = new Mutex(true, @"Local\ServerParity_UI", out var isFirst);
#pragma warning restore CA1416
        if (!isFirst)
            return 0;

        try
        {
            Paths.EnsureAll();
            // Daily rolling files, each capped at 1 GiB, keeping the 14 newest; the async wrapper
            // writes on a background thread.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.Async(a => a.File(Path.Combine(Paths.LogDir, "ServerParity-.log"),
                    rollingInterval: RollingInterval.Day,
                    fileSizeLimitBytes: 1024L * 1024 * 1024,
                    retainedFileCountLimit: 14,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}"))
                .AddAutoTicket("ServerParity_UI", AutoTicketLogging.CurrentVersion())
                .CreateLogger();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Logging is best-effort; never block startup on it.
        }

        ApplicationConfiguration.Initialize();
        // CatchException sends UI-thread exceptions to ThreadException, so OnUnexpected reports
        // them and the app keeps running.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => OnUnexpected(e.Exception);
        // Exceptions on other threads still end the process, so this handler only logs and
        // flushes.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex)
                Log.Fatal(ex, "Unhandled exception");
            Log.CloseAndFlush();
        };

        SOLMEVIO.Tools.WinFormsKit.ThemeManager.Initialize(
            SOLMEVIO.Tools.WinFormsKit.UiSettingsStore.PathFor("ServerParity"),
            SOLMEVIO.Tools.WinFormsKit.ThemeChoice.System);
        SOLMEVIO.Tools.WinFormsKit.ThemeManager.FollowSystem();

        var services = new AppServices(
            new SettingsDraft(null, null),
            new HistoryStore(null),
            new SnapshotCollector(null, null, null, null));
        Application.Run(new MainForm(services, UpdateNoticeModel.ForProduct(AppInfo.Version)));
        Log.CloseAndFlush();
        return 0;
    }

    private static void OnUnexpected(Exception ex)
    {
        Log.Error(ex, "Unexpected error in the window");
        // Only ex.Message is shown to the user; the full exception goes to the log.
        MessageBox.Show(
            "ServerParity hit an unexpected problem:\n\n" + ex.Message +
            "\n\nThe error was reported to SOLMEVIO so it can be fixed. You can keep working; if something looks wrong, close and start ServerParity again.",
            "ServerParity", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}
