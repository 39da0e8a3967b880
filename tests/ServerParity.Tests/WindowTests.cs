/*
 * Runs the real main window against a scratch folder and drives it through its own controls, on
 * one STA thread that behaves like the program's UI thread. StartUiThread creates that thread, and
 * OnUiThread queues each test onto it, then blocks the xUnit thread until the test finishes. Open
 * writes snapshot files and settings, then builds the services and shows the form. Pump pumps
 * window messages until a condition holds, so async work started by a click can finish. The static
 * license path, environment variable and theme are process-wide, so each test that changes one
 * sets it first or restores it afterwards.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Windows.Forms;
using ServerParity.Core.Collect;
using ServerParity.Core.Config;
using ServerParity.Core.History;
using ServerParity.Core.Licensing;
using ServerParity.Core.Updates;
using ServerParity.Core.ViewModels;
using ServerParity.UI;
using SOLMEVIO.Tools.WinFormsKit;
using Xunit;

namespace ServerParity.Tests;

/// <summary>
/// The window as Program starts it: MainForm over AppServices with real settings, history and
/// collector in a scratch folder, driven through its own buttons under a display (Xvfb).
/// </summary>
public class WindowTests
{
    /// <summary>The one UI thread every window test runs on, as the program runs its window.</summary>
    private static readonly BlockingCollection<Action> UiWork = StartUiThread();

    /// <summary>
    /// The queue is never completed, so the thread takes work for the life of the process; being a
    /// background thread, it does not keep the process from exiting.
    /// </summary>
    private static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            // As Application.Run does: awaits in the window come back to this thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // GetConsumingEnumerable blocks until an action is queued, so tests run one at a time,
            // in the order they were added.
            foreach (var action in work.GetConsumingEnumerable()) action();
        }) { IsBackground = true };
        // WinForms controls need a single-threaded apartment; this must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    /// <summary>
    /// The caller waits on the event, not on the thread, because the UI thread keeps serving later
    /// tests. A failure caught on the UI thread is rethrown on the test thread, with the original
    /// kept as the inner exception so xUnit reports it.
    /// </summary>
    private static void OnUiThread(Action<Scratch> test)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        UiWork.Add(() =>
        {
            // Each test gets its own scratch folder, disposed when the queued action ends, so
            // settings, history and license files never carry over between tests.
            using var scratch = new Scratch();
            try { test(scratch); }
            catch (Exception ex) { failure = ex; }
            finally { done.Set(); }
        });
        done.Wait();
        if (failure is not null) throw new Exception(failure.Message, failure);
    }

    /// <summary>Two snapshot servers in a set "Web": WEB02 lacks one service and has another version of one program.
    /// With <paramref name="third"/>, WEB03 lacks that service too.</summary>
    private static (MainForm Form, AppServices Services) Open(Scratch scratch, bool third = false)
    {
        // The license file is looked for only in the empty scratch folder, so every window opens
        // unlicensed unless a test overrides the check.
        AppLicense.LicenseFilePathOverride = scratch.PathOf("license.json");
        var settings = new ServerParitySettings
        {
            Servers =
            {
                new ServerEntry { Name = "WEB01", Kind = ServerKind.SnapshotFile, SnapshotPath = Snap.Write(scratch.PathOf("a.json"), "WEB01",
                    [Snap.Item("Service", "W3SVC", "State=Running"), Snap.Item("Software", "App", "Version=1.0")]) },
                new ServerEntry { Name = "WEB02", Kind = ServerKind.SnapshotFile, SnapshotPath = Snap.Write(scratch.PathOf("b.json"), "WEB02",
                    [Snap.Item("Software", "App", "Version=2.0")]) },
            },
            Sets = { new ServerSetSettings { Name = "Web", Members = { "WEB01", "WEB02" } } },
        };
        // WEB03 copies WEB02's missing service but keeps WEB01's App version, so it adds no new
        // difference, only a second server for the missing service.
        if (third)
        {
            settings.Servers.Add(new ServerEntry { Name = "WEB03", Kind = ServerKind.SnapshotFile, SnapshotPath = Snap.Write(scratch.PathOf("c.json"), "WEB03",
                [Snap.Item("Software", "App", "Version=1.0")]) });
            settings.Sets[0].Members.Add("WEB03");
        }
        SettingsLoader.Save(settings, scratch.PathOf("settings.json"));
        var services = new AppServices(new SettingsDraft(scratch.PathOf("settings.json"), scratch.PathOf("credentials.json")),
            new HistoryStore(scratch.PathOf("history")), new SnapshotCollector(null, null, null, null));
        var form = new MainForm(services, UpdateNoticeModel.ForProduct("1.0.0"));
        form.Show();
        // Show only queues the window's creation messages, and pumping until Visible makes sure
        // handles and load handlers exist before controls are searched.
        Pump(() => form.Visible);
        return (form, services);
    }

    /// <summary>
    /// The test already runs on the UI thread, so a blocking wait here would stop continuations
    /// posted to that thread from ever running. DoEvents runs them between 10 ms sleeps instead.
    /// After the timeout, 30 seconds by default, the assertion fails the test.
    /// </summary>
    private static void Pump(Func<bool> until, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!until())
        {
            Assert.True(DateTime.UtcNow < end, "The window did not get there in time.");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Walks the control tree depth first, each parent before its children, so First in Find
    /// returns the topmost match and throws if there is none.
    /// </summary>
    private static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    private static T Find<T>(Control root, Func<T, bool> match) where T : Control =>
        All(root).OfType<T>().First(match);

    private static Button ButtonOf(Control root, string text) => Find<Button>(root, b => b.Text == text);

    /// <summary>
    /// The main tab control is recognised only by having six pages.
    /// </summary>
    private static TabControl Tabs(MainForm form) => Find<TabControl>(form, t => t.TabPages.Count == 6);

    /// <summary>
    /// The status line is the first label whose parent is a flow panel docked to the bottom of the
    /// window.
    /// </summary>
    private static string Status(MainForm form) => Find<Label>(form, l => l.Parent is FlowLayoutPanel && l.Parent.Dock == DockStyle.Bottom).Text;

    /// <summary>Clicks a link of a LinkLabel as the mouse would.</summary>
    private static void ClickLink(LinkLabel link) =>
        typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(link, [new LinkLabelLinkClickedEventArgs(link.Links[0])]);

    /// <summary>
    /// With no license file, Check now must switch to the License tab, write the refusal in the
    /// status line and add no run to history.
    /// </summary>
    [Fact]
    public void Check_now_is_refused_without_a_license_and_the_license_tab_is_shown()
    {
        OnUiThread(scratch =>
        {
            var (form, services) = Open(scratch);
            using (form)
            {
                Tabs(form).SelectedIndex = (int)MainTab.Compare;
                ButtonOf(form, "Check now").PerformClick();
                Pump(() => Tabs(form).SelectedIndex == (int)MainTab.License);
                Assert.Contains("license is needed to check servers", Status(form));
                Assert.Empty(services.History.List("Web"));
            }
        });
    }

    [Fact]
    public void A_trial_is_refused_by_the_license_server_and_nothing_is_unlocked()
    {
        OnUiThread(scratch =>
        {
            var (form, _) = Open(scratch);
            using (form)
            {
                var page = Tabs(form).TabPages[(int)MainTab.License];
                Tabs(form).SelectedTab = page;
                Find<TextBox>(page, t => !t.ReadOnly).Text = "admin@example.com";
                ButtonOf(page, "Start trial").PerformClick();
                // The button is re-enabled only once the request has finished, so waiting for that
                // stands in for awaiting the trial call.
                Pump(() => ButtonOf(page, "Start trial").Enabled);
                Assert.False(AppLicense.IsAllowedToRun);
                // The refusal is recognised by a non-empty label drawn in the theme's Bad colour,
                // not by its wording.
                Assert.Contains(All(page).OfType<Label>(), l => l.ForeColor.ToArgb() == ThemeManager.Palette.Bad.ToArgb() && l.Text.Length > 0);
            }
        });
    }

    [Fact]
    public void A_licensed_check_fills_the_grid_and_the_history_tab_which_reopens_it()
    {
        OnUiThread(scratch =>
        {
            var (form, services) = Open(scratch, third: true);
            using (form)
            {
                // Replacing the gate with a delegate that always answers true lets the check run
                // without a license file.
                services.LicensedOrSay = _ => true;
                Tabs(form).SelectedIndex = (int)MainTab.Compare;
                ButtonOf(form, "Check now").PerformClick();
                Pump(() => Status(form).StartsWith("Checked Web"));
                // Worked case: W3SVC is missing on WEB02 and WEB03, which counts as one missing
                // item; App is 2.0 on WEB02 against 1.0 on WEB01, one different item. WEB03
                // matches WEB01 on App, so the total is two.
                Assert.Equal("Checked Web: 2 differences: 1 missing, 1 different", Status(form));

                var grid = Find<DataGridView>(form, g => g.Columns.Count > 0 && g.Columns[0].HeaderText == "Category" && g.Columns.Count == 6);
                Assert.Equal(2, grid.RowCount);
                Assert.Equal("WEB01 (reference)", grid.Columns[2].HeaderText);

                // The service missing on WEB02 and WEB03: "Never report on" follows the server chosen.
                var box = Find<ComboBox>(form, b => b.Items.Contains("WEB02"));
                // The current row moves until the server box lists at least two servers; from then
                // on the condition is false, so the row with the service missing on both WEB02 and
                // WEB03 stays current.
                foreach (DataGridViewRow row in grid.Rows)
                    if (box.Items.Count < 2) grid.CurrentCell = row.Cells[0];
                box.SelectedIndex = 1;
                Assert.Equal("Never report on WEB03", Find<Button>(form, b => b.Text.StartsWith("Never report on")).Text);

                Tabs(form).SelectedIndex = (int)MainTab.History;
                var runs = Find<DataGridView>(form, g => g.Columns.Count > 0 && g.Columns[0].HeaderText == "Checked");
                Assert.Equal(1, runs.Rows.Count);
                // The second cell of the history row holds the run's difference count, the same
                // two as in the status line.
                Assert.Equal(2, runs.Rows[0].Cells[1].Value);

                ButtonOf(form, "Compare this run").PerformClick();
                Pump(() => All(form).OfType<Label>().Any(l => l.Text.StartsWith("You are looking at the check of")));
                Assert.Equal((int)MainTab.Compare, Tabs(form).SelectedIndex);

                // A check of another set finishing leaves the older check open, its rows read-only.
                grid.CurrentCell = grid.Rows[0].Cells[0];
                services.Draft.Settings.Sets.Add(new ServerSetSettings { Name = "Other", Members = { "WEB01", "WEB02" } });
                // Starting the check directly lets a second set finish while the history run is
                // still on screen. The returned task is pumped, not awaited, because this code
                // runs on the UI thread.
                var other = Find<ComparePanel>(form, _ => true).RunCheckAsync("Other", automatic: false);
                Pump(() => other.IsCompleted);
                Assert.Equal("Checked Other: 2 differences: 1 missing, 1 different", Status(form));
                Assert.False(ButtonOf(form, "Ignore this item").Enabled);

                // A cancelled check leaves Cancel usable for the next one.
                ButtonOf(form, "Check now").PerformClick();
                // Cancel is clicked straight after Check now, before pumping, so the first check
                // is cancelled while still in progress.
                ButtonOf(form, "Cancel").PerformClick();
                Pump(() => ButtonOf(form, "Check now").Enabled);
                ButtonOf(form, "Check now").PerformClick();
                Assert.True(ButtonOf(form, "Cancel").Enabled);
                Pump(() => ButtonOf(form, "Check now").Enabled);
            }
        });
    }

    [Fact]
    public void A_bad_ignore_rule_is_named_at_once_the_save_is_refused_and_revert_drops_it()
    {
        OnUiThread(scratch =>
        {
            var (form, services) = Open(scratch);
            using (form)
            {
                Tabs(form).SelectedIndex = (int)MainTab.Sets;
                // The ignore-rules box is found as the first empty multiline text box on the form
                // once the Sets tab is shown.
                var rules = Find<TextBox>(form, t => t.Multiline && t.Text.Length == 0);
                // The category name is misspelt on purpose, so the rule must be reported without
                // any save being attempted.
                rules.Text = "Servce:W3SVC";
                Assert.Contains(All(form).OfType<Label>(), l => l.Text.StartsWith("'Servce' is not a category"));
                Assert.EndsWith("unsaved changes", form.Text);

                ButtonOf(form, "Save settings").PerformClick();
                Assert.StartsWith("The settings were not saved", Status(form));
                // Reading the file again shows the refused save left the set's rules on disk
                // empty.
                Assert.Empty(SettingsLoader.Load(scratch.PathOf("settings.json")).Sets[0].IgnoreRules);

                ButtonOf(form, "Revert").PerformClick();
                Assert.Equal("ServerParity", form.Text);
                Assert.Empty(services.Draft.Settings.Sets[0].IgnoreRules);
            }
        });
    }

    [Fact]
    public void A_server_is_added_renamed_and_saved()
    {
        OnUiThread(scratch =>
        {
            var (form, services) = Open(scratch);
            using (form)
            {
                Tabs(form).SelectedIndex = (int)MainTab.Servers;
                ButtonOf(form, "Add server").PerformClick();
                // A new server starts with the name "Server 1", which is how its name box is
                // found.
                var name = Find<TextBox>(form, t => t.Text == "Server 1");
                name.Text = "web03";
                // Calling the protected OnKeyDown with Enter commits the name as a key press
                // would, since a real keystroke cannot be sent here.
                typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!
                    .Invoke(name, [new KeyEventArgs(Keys.Enter)]);
                Assert.Contains(All(form).OfType<ListBox>().SelectMany(l => l.Items.Cast<object>()), i => i.ToString() == "web03");

                ButtonOf(form, "Save settings").PerformClick();
                Assert.Equal("Settings saved.", Status(form));
                // The new server is added after the existing ones and keeps the lower case it was
                // typed in.
                Assert.Equal(["WEB01", "WEB02", "web03"], SettingsLoader.Load(scratch.PathOf("settings.json")).Servers.Select(s => s.Name));
            }
        });
    }

    [Fact]
    public void The_banner_offers_the_feeds_newer_version_until_it_is_skipped()
    {
        // A version no earlier run skipped: the skipped versions stay in the user's Ratchet state.
        var version = "9.1." + (int)(DateTime.UtcNow - new DateTime(2026, 1, 1)).TotalSeconds;
        // The update-message choice is this user's, shared with the program: a choice left off must not hide the banner.
        UpdateNoticeModel.ForProduct("1.0.0").SetMessages(true);
        OnUiThread(scratch =>
        {
            File.WriteAllText(scratch.PathOf("feed.json"), "{\"latestVersion\":\"" + version + "\",\"releaseNotesUrl\":\"https://www.vendor.example/notes\"}");
            // Points the update check at the local feed file; the finally block clears it so later
            // windows do not read this feed.
            Environment.SetEnvironmentVariable("RATCHET_FEED", scratch.PathOf("feed.json"));
            try
            {
                var (form, _) = Open(scratch);
                using (form)
                {
                    Pump(() => All(form).OfType<LinkLabel>().Any(l => l.Text.Contains(version + " is available")));
                    var banner = Find<UpdateBanner>(form, _ => true);
                    var before = banner.NoticeCount;

                    ClickLink(Find<LinkLabel>(form, l => l.Text == "Skip this version"));
                    Assert.Equal(before - 1, banner.NoticeCount);
                    Assert.DoesNotContain(All(form).OfType<LinkLabel>(), l => l.Text.Contains(version + " is available"));
                    // A fresh model runs a new check, which shows the skip was stored outside this
                    // form and not only dropped from its banner.
                    var again = UpdateNoticeModel.ForProduct("1.0.0");
                    Assert.DoesNotContain(again.NoticesFor(again.CheckAsync().Result), n => n.Kind == UpdateNoticeKind.NewVersion);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("RATCHET_FEED", null);
            }
        });
    }

    [Fact]
    public void Choosing_dark_on_the_about_tab_recolours_the_window()
    {
        OnUiThread(scratch =>
        {
            var (form, _) = Open(scratch);
            using (form)
            {
                try
                {
                    Tabs(form).SelectedIndex = (int)MainTab.About;
                    Find<RadioButton>(form, r => r.Text == "Dark").Checked = true;
                    Assert.Equal(ThemeMode.Dark, ThemeManager.Mode);
                    Assert.Equal(ThemePalette.Dark.Bg.ToArgb(), form.BackColor.ToArgb());
                    Assert.Equal(ThemePalette.Dark.Ink.ToArgb(), Find<Button>(form, b => b.Text == "Revert").ForeColor.ToArgb());
                }
                finally
                {
                    // The theme is process-wide, so Light is restored even when an assertion
                    // fails, leaving later windows in the default colours.
                    ThemeManager.Set(ThemeChoice.Light, false);
                }
                // Checked after the reset, to show the open window also recolours when the theme
                // changes back.
                Assert.Equal(ThemePalette.Light.Bg.ToArgb(), form.BackColor.ToArgb());
            }
        });
    }
}
