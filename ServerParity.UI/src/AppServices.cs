using ServerParity.Core.Checking;
using ServerParity.Core.Collect;
using ServerParity.Core.Config;
using ServerParity.Core.History;
using ServerParity.Core.ViewModels;

namespace ServerParity.UI;

/// <summary>
/// The behaviours a panel asks of the application shell: each tab calls these instead
/// of reaching into the other panels. The settings draft, the history store and the
/// collector are shared. Until a panel registers its behaviours they do nothing harmful.
/// </summary>
internal sealed class AppServices
{
    /// <summary>
    /// The three shared objects are fixed for the shell's lifetime. Only the behaviour delegates
    /// below can be swapped.
    /// </summary>
    public AppServices(SettingsDraft draft, HistoryStore history, ISnapshotCollector collector)
    {
        Draft = draft;
        History = history;
        Collector = collector;
        // Built once here so every panel's run uses the same collector and history store as the
        // rest of the shell.
        Runner = new CheckRunner(collector, history, null);
    }

    public SettingsDraft Draft { get; }
    public HistoryStore History { get; }
    public ISnapshotCollector Collector { get; }

    /// <summary>Runs checks with the shared collector and history store.</summary>
    public CheckRunner Runner { get; }

    /// <summary>Extra license gating; by default everything is allowed.</summary>
    public Func<string, bool> LicensedOrSay { get; set; } = _ => true;

    /// <summary>The Settings panel's save. Returns false when nothing happened.</summary>
    public Func<bool> SaveChanges { get; set; } = () => true;

    /// <summary>The status strip: message and kind.</summary>
    public Action<string, StatusKind> SetStatus { get; set; } = (_, _) => { };

    /// <summary>Selects a tab of the window.</summary>
    public Action<MainTab> ShowTab { get; set; } = _ => { };

    /// <summary>Shows the result of a run.</summary>
    public Func<string, string, Task> ShowRun { get; set; } = (_, _) => Task.CompletedTask;

    /// <summary>The settings changed.</summary>
    public event Action? SettingsEdited;

    /// <summary>A check finished. The argument is the set's name.</summary>
    public event Action<string>? CheckFinished;

    /// <summary>The settings were replaced; every page re-reads the draft.</summary>
    public event Action? SettingsReplaced;

    /// <summary>
    /// The ?. makes raising an event with no subscribers a no-op. Handlers run synchronously on the
    /// caller's thread, in subscription order, and an exception in one stops the rest.
    /// </summary>
    public void RaiseSettingsEdited() => SettingsEdited?.Invoke();
    public void RaiseCheckFinished(string setName) => CheckFinished?.Invoke(setName);
    /// <summary>
    /// Pages subscribed to this re-read Draft. The Draft instance itself never changes, because the
    /// property has no setter.
    /// </summary>
    public void RaiseSettingsReplaced() => SettingsReplaced?.Invoke();
}
