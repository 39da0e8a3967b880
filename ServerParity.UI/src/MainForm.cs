/*
 * Builds the main window from tab pages, an update banner and a bottom bar with Save, Revert and a
 * status line, then sets the callbacks on AppServices that the panels use to save, set the status,
 * switch tabs, open a stored run and check the licence. The constructor picks the start tab from
 * the licence and the number of servers, and shows any problem met while loading the settings.
 * When the window is first shown it starts a one-minute timer for automatic set checks,
 * revalidates the licence and asks for update notices. Closing cancels a running check and the
 * pending update query and stops the timer. Dispose then unhooks the static theme event and the
 * settings events.
 */
using ServerParity.Core.Licensing;
using ServerParity.Core.Updates;
using ServerParity.Core.ViewModels;
using SOLMEVIO.Tools.WinFormsKit;

namespace ServerParity.UI;

/// <summary>
/// The main window: the update banner on top, the six tabs, and a bottom bar with "Save
/// settings", "Revert" and the status text. It gives the panels the behaviours they ask of
/// the shell through <see cref="AppServices"/>.
/// </summary>
internal sealed class MainForm : Form
{
    private const string Title = "ServerParity";

    private readonly AppServices _svc;
    private readonly UpdateNoticeModel _updates;
    private readonly ThemedTabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly UpdateBanner _banner;
    private readonly ComparePanel _compare;
    private readonly AboutPanel _about;
    private readonly Button _save = new() { Text = "Save settings", AutoSize = true };
    private readonly Button _revert = new() { Text = "Revert", AutoSize = true };
    private readonly Label _status = new() { AutoSize = true, Margin = new Padding(12, 8, 0, 0) };
    private readonly ToolTip _statusTip = new();
    /// <summary>
    /// Started in OnShown rather than here. Each tick runs the sets whose automatic check is due.
    /// </summary>
    private readonly System.Windows.Forms.Timer _autoCheck = new() { Interval = 60 * 1000 };
    /// <summary>
    /// Cancelled in OnFormClosing, so an update check still awaited in OnShown ends with
    /// OperationCanceledException instead of touching a closed window.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();

    public MainForm(AppServices services, UpdateNoticeModel updates)
    {
        _svc = services;
        _updates = updates;
        Text = Title;
        Icon = AppInfo.WindowIcon() ?? Icon;
        Size = new Size(1180, 780);
        MinimumSize = new Size(820, 560);
        StartPosition = FormStartPosition.CenterScreen;

        // Runs before IsAllowedToRun is read to pick the start tab below.
        AppLicense.Initialize();

        _compare = new ComparePanel(services);
        _about = new AboutPanel(updates);
        _banner = new UpdateBanner(updates);
        // In MainTab order, so a tab's index is its MainTab value.
        AddPage("Compare", _compare);
        AddPage("Servers", new ServersPanel(services));
        AddPage("Server sets", new SetsPanel(services));
        AddPage("History", new HistoryPanel(services));
        AddPage("License", new LicensePanel());
        AddPage("About", _about);

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = false, Padding = new Padding(6, 4, 6, 4) };
        bottom.Controls.AddRange(new Control[] { _save, _revert, _status });

        // Docked controls added later take their edge first: the banner sits on top, the bar at
        // the bottom, and the tabs fill the rest.
        Controls.Add(_tabs);
        Controls.Add(_banner);
        Controls.Add(bottom);

        services.SaveChanges = SaveChanges;
        services.SetStatus = SetStatus;
        services.ShowTab = tab => _tabs.SelectedIndex = (int)tab;
        // The compare panel opens a stored run given its set and stamp, and the caller gets its
        // task back.
        services.ShowRun = (set, stamp) => _compare.ShowHistoricAsync(set, stamp);
        services.LicensedOrSay = LicensedOrSay;
        // Both events refresh the unsaved marker in the title. The handlers are removed again in
        // Dispose.
        services.SettingsEdited += UpdateTitle;
        services.SettingsReplaced += UpdateTitle;

        _save.Click += (_, _) => SaveChanges();
        _revert.Click += (_, _) => Revert();
        // Turning messages off from the banner makes the About panel show the new state.
        _banner.MessagesTurnedOff += _about.RefreshState;
        // A tick that arrives while the compare panel is still busy does nothing, because
        // RunDueChecksAsync returns at once.
        _autoCheck.Tick += async (_, _) => await RunDueChecksAsync();
        ThemeManager.ThemeChanged += OnThemeChanged;

        // FirstRun.Pick sees the licence flag and the server count. A License answer opens the
        // License tab, Servers opens the Servers tab, and any other answer opens Compare.
        _tabs.SelectedIndex = (int)(FirstRun.Pick(AppLicense.IsAllowedToRun, services.Draft.Settings.Servers.Count) switch
        {
            StartTab.License => MainTab.License,
            StartTab.Servers => MainTab.Servers,
            _ => MainTab.Compare,
        });
        if (services.Draft.LoadProblem is { } problem) SetStatus(problem, StatusKind.Bad);

        DisabledTextFix.Hook(this);
        // Applied after every control is added, so all of them take the theme. UpdateTitle then
        // sets the title from the draft's dirty flag.
        ThemeApplier.Apply(this);
        UpdateTitle();
    }

    private void AddPage(string text, Control panel)
    {
        var page = new TabPage(text);
        page.Controls.Add(panel);
        _tabs.TabPages.Add(page);
    }

    /// <summary>
    /// The timer starts before the awaits, so automatic checks do not wait for the licence or
    /// update query. After the update check, a window disposed in the meantime is left alone, and a
    /// cancelled check returns before the banner is themed.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _autoCheck.Start();
        await AppLicense.RevalidateIfDueAsync();
        try
        {
            var result = await _updates.CheckAsync(_closing.Token);
            if (IsDisposed) return;
            _banner.ShowNotices(_updates.NoticesFor(result));
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // Themes the banner again, so the notices just shown take the current theme.
        ThemeApplier.Apply(_banner);
        _about.RefreshState();
    }

    /// <summary>Saves the draft; a refused save shows its problems and returns false.</summary>
    private bool SaveChanges()
    {
        // A draft with no changes counts as saved without calling Save, so callers that need saved
        // settings can go ahead.
        if (!_svc.Draft.IsDirty) return true;
        var result = _svc.Draft.Save();
        // Refreshed whether or not the save went through.
        UpdateTitle();
        if (!result.Ok)
        {
            // The problems are joined with single spaces into one line; "A." and "B." give "The
            // settings were not saved: A. B.".
            SetStatus("The settings were not saved: " + string.Join(" ", result.Problems), StatusKind.Bad);
            return false;
        }
        SetStatus("Settings saved.", StatusKind.Good);
        return true;
    }

    private void Revert()
    {
        _svc.Draft.Reload();
        // Tells the panels the draft was replaced; this also refreshes the title through the
        // handler added in the constructor.
        _svc.RaiseSettingsReplaced();
        // A problem met while reloading becomes the status in the Bad colour; otherwise a neutral
        // message is shown.
        SetStatus(_svc.Draft.LoadProblem ?? "The settings are back as they were saved.",
            _svc.Draft.LoadProblem is null ? StatusKind.Normal : StatusKind.Bad);
    }

    private void SetStatus(string text, StatusKind kind)
    {
        _status.Text = text;
        // The tooltip carries the same text, so a status too long for the bar can still be read in
        // full.
        _statusTip.SetToolTip(_status, text);
        // Normal, and any kind not listed, uses the body text colour.
        ThemeApplier.SetRole(_status, kind switch
        {
            StatusKind.Good => TextRole.Good,
            StatusKind.Warn => TextRole.Warn,
            StatusKind.Bad => TextRole.Bad,
            _ => TextRole.Body,
        });
    }

    /// <summary>True when the licence allows the work; otherwise says what needs a licence and shows the License tab.</summary>
    private bool LicensedOrSay(string what)
    {
        if (AppLicense.IsAllowedToRun) return true;
        SetStatus("A license is needed to " + what + ". Start a trial or activate a key on the License tab.", StatusKind.Warn);
        _tabs.SelectedIndex = (int)MainTab.License;
        return false;
    }

    private void UpdateTitle() => Text = _svc.Draft.IsDirty ? Title + " - unsaved changes" : Title;

    /// <summary>Runs the sets whose automatic check is due, one after another.</summary>
    private async Task RunDueChecksAsync()
    {
        if (_compare.IsBusy) return;
        // Works from the saved copy rather than the draft, so unsaved edits do not change
        // automatic checks. The licence's set limit is passed too.
        var due = AutoCheckSchedule.DueSets(_svc.Draft.SavedCopy(), _compare.LastCheckedUtc, DateTime.UtcNow,
            ServerParityLicense.CurrentSetLimit());
        foreach (var set in due)
        {
            // Stops between sets once the window is gone.
            if (IsDisposed) return;
            // Awaited one at a time, so the sets never run at once.
            await _compare.RunCheckAsync(set.Name, automatic: true);
        }
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        ThemeApplier.Apply(this);
        // The compare panel's colours are refreshed on their own, after the general theme pass.
        _compare.RefreshColours();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        _compare.CancelCheck();
        _closing.Cancel();
        _autoCheck.Stop();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // ThemeManager's event is static and would keep a reference to this form until it is
            // removed.
            ThemeManager.ThemeChanged -= OnThemeChanged;
            _svc.SettingsEdited -= UpdateTitle;
            _svc.SettingsReplaced -= UpdateTitle;
            _autoCheck.Dispose();
            _statusTip.Dispose();
            _closing.Dispose();
        }
        base.Dispose(disposing);
    }
}
