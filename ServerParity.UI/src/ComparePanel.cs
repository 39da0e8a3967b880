/*
 * Shows the comparison for one chosen server set. It either loads that set's most recent stored
 * check from history on a worker, or runs a new check through the runner, then lists the resulting
 * rows in a virtual grid with coloured per-server cells, a filter bar, and Details, Ignore and Not
 * read tabs underneath. Results are cached per set name in _views and re-compared from their
 * stored reads when ignore rules are added or the settings document is replaced. A read-only older
 * check can take the place of the cached view until the user goes back or a new check of that set
 * arrives. The _filling flag mutes selection handlers while code refills controls, and _busy
 * blocks the actions while a check runs.
 */
using System.IO;
using System.Text.Json;
using SOLMEVIO.Tools.WinFormsKit;
using ServerParity.Core.Compare;
using ServerParity.Core.Config;
using ServerParity.Core.Checking;
using ServerParity.Core.History;
using ServerParity.Core.Licensing;
using ServerParity.Core.Models;
using ServerParity.Core.Reporting;
using ServerParity.Core.ViewModels;
using Serilog;

namespace ServerParity.UI;

/// <summary>
/// The Compare tab, which is the whole point of ServerParity: it
/// checks the chosen server set and shows what is not the same.
/// </summary>
sealed class ComparePanel : UserControl
{
    /// <summary>
    /// Shared services. This class uses them for the draft settings, the history store, the check
    /// runner, status text, tab switching, licence prompts and the settings events.
    /// </summary>
    readonly AppServices _svc;
    /// <summary>
    /// Holds the trimmed names of the non-blank sets in the draft; SelectedSetName and every
    /// per-set lookup read from here.
    /// </summary>
    readonly ComboBox _setBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    readonly Button _checkNow = new() { Text = "Check now", AutoSize = true };
    /// <summary>
    /// Visible only while _busy, which UpdateButtons enforces. A click disables it until the next
    /// check re-enables it.
    /// </summary>
    readonly Button _cancel = new() { Text = "Cancel", AutoSize = true, Visible = false };
    readonly ProgressBar _busyBar = new() { Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, Width = 110, Height = 14, Visible = false, Margin = new Padding(8, 8, 4, 0) };
    /// <summary>
    /// Shows the progress messages the runner reports during a check, and "Cancelling..." after
    /// Cancel is clicked.
    /// </summary>
    readonly Label _progress = new() { AutoSize = true, Margin = new Padding(4, 7, 8, 0), Visible = false };
    readonly Label _lastChecked = new() { AutoSize = true, Margin = new Padding(12, 7, 8, 0) };
    readonly Button _exportHtml = new() { Text = "Export HTML...", AutoSize = true };
    readonly Button _exportCsv = new() { Text = "Export CSV...", AutoSize = true };

    /// <summary>
    /// Shows either the result's headline or a loading, not-checked or problem message; ShowView
    /// sets its colour role each time.
    /// </summary>
    readonly Label _headline = new() { Dock = DockStyle.Top, AutoSize = false, Height = 26, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(2, 0, 0, 0) };
    /// <summary>
    /// Visible only when the draft has no servers or no sets. Its link data is the MainTab that a
    /// click opens.
    /// </summary>
    readonly LinkLabel _hint = new() { Dock = DockStyle.Top, AutoSize = false, Height = 24, TextAlign = ContentAlignment.MiddleLeft, Visible = false, Padding = new Padding(2, 0, 0, 0) };

    /// <summary>
    /// Shown for an older check, for unsaved rule changes, or for a history problem, in that order
    /// of priority (see ShowView).
    /// </summary>
    readonly WarnStrip _notice = new() { Dock = DockStyle.Top, Height = 30, Visible = false };
    readonly Label _noticeText = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0) };
    readonly LinkLabel _noticeLink = new() { Dock = DockStyle.Right, AutoSize = true, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 10, 0), Visible = false };

    readonly ComboBox _show = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230 };
    /// <summary>
    /// Lists category titles. _categoryByTitle maps each title back to the raw category that the
    /// filter matches on.
    /// </summary>
    readonly MultiSelectBox _cats = new() { Width = 170, Height = 25 };
    readonly TextBox _search = new() { Width = 200 };
    readonly Label _shown = new() { AutoSize = true, Margin = new Padding(10, 7, 0, 0) };

    readonly DataGridView _grid = new();
    readonly ThemedTabControl _bottom = new() { Dock = DockStyle.Fill };
    readonly WrapLabel _detailSummary = new() { Dock = DockStyle.Top, Padding = new Padding(2, 4, 2, 4) };
    readonly DataGridView _details = new();
    readonly DataGridView _notRead = new();
    readonly WrapLabel _ignoreHelp = new() { Dock = DockStyle.Top, Padding = new Padding(2, 4, 2, 4) };
    readonly Button _ignoreItem = new() { Text = "Ignore this item", AutoSize = true };
    readonly ComboBox _propBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
    readonly Button _ignoreProp = new() { Text = "Ignore this property", AutoSize = true };
    readonly ComboBox _serverBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
    readonly Button _neverReport = new() { Text = "Never report on this server", AutoSize = true };
    readonly Label _ignoreResult = new() { AutoSize = true, Margin = new Padding(0, 6, 0, 0) };
    /// <summary>
    /// Debounces the search box: each keystroke restarts the 200 ms timer, so the filter runs once
    /// typing pauses.
    /// </summary>
    readonly System.Windows.Forms.Timer _searchDelay = new() { Interval = 200 };

    readonly SplitContainer _split = new() { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };

    /// <summary>
    /// Per set name, matched ignoring case: the last result shown, with its raw reads, delta, check
    /// time and any problem. It is filled by history loads, by checks and by ShowProblem.
    /// </summary>
    readonly Dictionary<string, SetView> _views = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last-check time per set for LastCheckedUtc. A null is cached too, so history is asked at
    /// most once for a set that has none.
    /// </summary>
    readonly Dictionary<string, DateTime?> _lastKnown = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Sets whose latest check is being read right now. This stops OnSetChosen from starting a
    /// second load and lets the headline say "Loading".
    /// </summary>
    readonly HashSet<string> _loading = new(StringComparer.OrdinalIgnoreCase);
    readonly CompareFilter _filter = new();
    /// <summary>
    /// Maps a category title to its raw category, rebuilt for each result in FillCategoryChoices.
    /// </summary>
    readonly Dictionary<string, string> _categoryByTitle = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The filtered rows in grid order. The virtual grid's row index is an index into this list.
    /// </summary>
    List<DriftRow> _rows = [];
    CancellationTokenSource? _cts;
    bool _busy;
    /// <summary>
    /// True while code itself repopulates the set box or the grid, so SelectedIndexChanged and
    /// SelectionChanged do not react to it.
    /// </summary>
    bool _filling;
    bool _splitSet;
    /// <summary>
    /// Created on first use from the grid font and disposed in Dispose.
    /// </summary>
    Font? _boldFont;
    /// <summary>
    /// Server list plus reference from the last BuildColumns; columns are rebuilt only when this
    /// changes.
    /// </summary>
    string _columnsKey = "";
    /// <summary>
    /// An older check opened read-only. While set, CurrentView returns it instead of the cached
    /// view, and _historicSet names the set it belongs to.
    /// </summary>
    SetView? _historic;
    string? _historicSet;
    string? _historicStamp;
    string _historicText = "";

    /// <summary>
    /// Builds the layout and wires the handlers, then selects a set through RefreshSetList.
    /// </summary>
    public ComparePanel(AppServices svc)
    {
        _svc = svc;
        Dock = DockStyle.Fill;

        // ---- top bar: which set, then the action ----
        FlowLayoutPanel topBar = new() { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Margin = new Padding(0), Padding = new Padding(0, 2, 0, 2) };
        topBar.Controls.Add(new Label { Text = "Server set:", AutoSize = true, Margin = new Padding(0, 7, 4, 0) });
        topBar.Controls.Add(_setBox);
        _checkNow.Margin = new Padding(8, 2, 4, 2);
        topBar.Controls.AddRange([_checkNow, _cancel, _busyBar, _progress, _lastChecked, _exportHtml, _exportCsv]);
        _exportHtml.Margin = new Padding(8, 2, 4, 2);
        _exportCsv.Margin = new Padding(4, 2, 4, 2);

        FlowLayoutPanel filters = new() { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Margin = new Padding(0), Padding = new Padding(0, 2, 0, 4) };
        filters.Controls.Add(new Label { Text = "Show:", AutoSize = true, Margin = new Padding(0, 7, 4, 0) });
        filters.Controls.Add(_show);
        filters.Controls.Add(new Label { Text = "Category:", AutoSize = true, Margin = new Padding(12, 7, 4, 0) });
        filters.Controls.Add(_cats);
        filters.Controls.Add(new Label { Text = "Search:", AutoSize = true, Margin = new Padding(12, 7, 4, 0) });
        filters.Controls.Add(_search);
        filters.Controls.Add(_shown);

        foreach (ShowMode mode in Enum.GetValues<ShowMode>())
        {
            _show.Items.Add(CompareFilter.ShowText(mode));
        }
        _show.SelectedIndex = 0;

        // ---- headline + hint ----
        _headline.Font = new Font(SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont, FontStyle.Bold);
        _noticeText.Font = new Font(SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont, FontStyle.Bold);
        _notice.Controls.Add(_noticeText);
        _notice.Controls.Add(_noticeLink);
        ThemeApplier.SetRole(_noticeText, TextRole.Warn);

        // ---- the results grid ----
        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToResizeRows = false;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        // In virtual mode the grid stores no values. CellValue supplies each cell from _rows on
        // demand, and RowCount alone decides how many rows exist.
        _grid.VirtualMode = true;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        _grid.CellValueNeeded += (_, e) => e.Value = CellValue(e.RowIndex, e.ColumnIndex);
        _grid.CellFormatting += OnCellFormatting;
        // Selection events fired while ApplyFilter resets RowCount and the current cell are
        // ignored; ApplyFilter calls ShowSelectedRow itself once it is done.
        _grid.SelectionChanged += (_, _) => { if (!_filling) ShowSelectedRow(); };

        _split.Panel1.Controls.Add(_grid);

        // ---- the bottom detail tabs ----
        TabPage details = new("Details") { Padding = new Padding(4) };
        StyleSmallGrid(_details, wrap: true);
        details.Controls.Add(_details);
        // A WRAPPING label, fixed at the top. A DataGridView always fills whatever is left, which is
        // exactly why three comparisons further down showed up as a tiny sliver: the grid was filling
        // the tab while the summary sat at 16 pixels. A plain label would make Dock ignore it, and the
        // summary would be cut off at the right on a narrow window instead.
        details.Controls.Add(_detailSummary);

        TabPage ignore = new("Ignore") { Padding = new Padding(6) };
        BuildIgnorePage(ignore);

        TabPage notRead = new("Not read") { Padding = new Padding(4) };
        StyleSmallGrid(_notRead, wrap: true);
        notRead.Controls.Add(_notRead);

        _bottom.TabPages.AddRange([details, ignore, notRead]);

        _split.Panel2.Controls.Add(_bottom);
        _split.Panel1MinSize = 120;
        _split.Panel2MinSize = 110;

        // Docking runs from the last added control to the first, so topBar takes the very top,
        // then the headline, hint, notice and filters, and the Fill split gets the rest.
        Controls.Add(_split);
        Controls.Add(filters);
        Controls.Add(_notice);
        Controls.Add(_hint);
        Controls.Add(_headline);
        Controls.Add(topBar);

        // ---- wiring ----
        _hint.LinkClicked += (_, e) => { if (e.Link?.LinkData is MainTab tab) svc.ShowTab(tab); };
        _noticeLink.LinkClicked += (_, _) => LeaveHistoricView();

        _setBox.SelectedIndexChanged += (_, _) => { if (!_filling) OnSetChosen(); };
        _checkNow.Click += async (_, _) => await CheckNowAsync();
        // Cancellation is cooperative: the running check ends with OperationCanceledException,
        // which RunCheckAsync handles.
        _cancel.Click += (_, _) => { _cts?.Cancel(); _cancel.Enabled = false; _progress.Text = "Cancelling..."; };
        _exportHtml.Click += (_, _) => Export(html: true);
        _exportCsv.Click += (_, _) => Export(html: false);

        _show.SelectedIndexChanged += (_, _) => { _filter.Show = (ShowMode)_show.SelectedIndex; ApplyFilter(); };
        _cats.SelectionChanged += (_, _) =>
        {
            // A selected title with no entry in the map is passed on unchanged as a category.
            _filter.Categories = _cats.Selected.Select(t => _categoryByTitle.GetValueOrDefault(t, t)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            ApplyFilter();
        };
        // Only the timer's Tick copies the text into the filter, so a burst of keystrokes filters
        // once.
        _search.TextChanged += (_, _) => { _searchDelay.Stop(); _searchDelay.Start(); };
        _searchDelay.Tick += (_, _) =>
        {
            _searchDelay.Stop();
            _filter.Search = _search.Text;
            ApplyFilter();
        };

        _ignoreItem.Click += (_, _) => DoIgnoreItem();
        _ignoreProp.Click += (_, _) => DoIgnoreProperty();
        _neverReport.Click += (_, _) => DoNeverReport();
        _serverBox.SelectedIndexChanged += (_, _) => UpdateIgnoreButtons();

        _split.SizeChanged += (_, _) => SetSplitOnce();
        // Both subscriptions are removed in Dispose.
        svc.SettingsEdited += RefreshSetList;
        svc.SettingsReplaced += OnSettingsReplaced;

        // Nothing is kept at this point, so if a set gets selected, its name differs from the
        // empty one and OnSetChosen runs, starting the load of its last check.
        RefreshSetList();
        // Draws the empty state. LoadLatestAsync redraws with the loaded view when it finishes, if
        // that set is still selected.
        ShowView(null);
    }

    /// <summary>
    /// Shared setup for the Details and Not read grids. Unlike the main grid they are not virtual:
    /// they hold their own rows, size row heights to content and, with wrap, wrap long values.
    /// </summary>
    static void StyleSmallGrid(DataGridView g, bool wrap)
    {
        g.Dock = DockStyle.Fill;
        g.ReadOnly = true;
        g.AllowUserToAddRows = false;
        g.AllowUserToDeleteRows = false;
        g.RowHeadersVisible = false;
        g.SelectionMode = DataGridViewSelectionMode.CellSelect;
        g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        g.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        if (wrap)
        {
            g.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        }
    }

    /// <summary>
    /// The Ignore tab. A proper tab rather than a row of buttons,
    /// because the three ways of ignoring need a property to be
    /// PICKED - a button cannot do that - and because each action
    /// names what it is about to accept, in words.
    /// </summary>
    void BuildIgnorePage(TabPage page)
    {
        _ignoreHelp.Text = "Select a difference in the grid, then choose what ServerParity "
            + "should stop reporting. The rule is added to this server set; click \"Save "
            + "settings\" to keep it. Nothing is changed on any server.";

        // Three auto-sized columns: label, chooser, button. The whole-item row puts its button in
        // the chooser column because it needs no choice.
        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 3,
            Padding = new Padding(2, 0, 0, 0),
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        layout.Controls.Add(new Label { Text = "This whole item:", AutoSize = true, Margin = new Padding(0, 7, 12, 3) }, 0, 0);
        layout.Controls.Add(_ignoreItem, 1, 0);
        layout.Controls.Add(new Label { Text = "Only this property:", AutoSize = true, Margin = new Padding(0, 7, 12, 3) }, 0, 1);
        layout.Controls.Add(_propBox, 1, 1);
        layout.Controls.Add(_ignoreProp, 2, 1);
        layout.Controls.Add(new Label { Text = "A server that should not have it:", AutoSize = true, Margin = new Padding(0, 7, 12, 3) }, 0, 2);
        layout.Controls.Add(_serverBox, 1, 2);
        layout.Controls.Add(_neverReport, 2, 2);

        _ignoreResult.Dock = DockStyle.Top;

        // The minimum scroll height keeps all three rows reachable when the splitter leaves the
        // bottom pane short.
        page.AutoScroll = true;
        page.AutoScrollMinSize = new Size(0, 190);
        // These are all docked Top, and the last added docks first, so the help text ends up on
        // top, then the layout, then the result line.
        page.Controls.Add(_ignoreResult);
        page.Controls.Add(layout);
        page.Controls.Add(_ignoreHelp);

        ThemeApplier.SetRole(_ignoreResult, TextRole.Muted);
    }

    /// <summary>
    /// Places the splitter once, at 58% of the height: a height of 500 gives 290. It waits until
    /// the split is at least 300 high. If the setter throws, _splitSet stays false and a later
    /// SizeChanged tries again.
    /// </summary>
    void SetSplitOnce()
    {
        if (_splitSet || _split.Height < 300)
        {
            return;
        }
        try
        {
            _split.SplitterDistance = Math.Max(_split.Panel1MinSize, (int)(_split.Height * 0.58));
            _splitSet = true;
        }
        catch (ArgumentException)
        {
            // Too small at the moment; the next SizeChanged tries again.
        }
    }

    // --------------------------------------------------------------
    // Which set, and what there is to show for it
    // --------------------------------------------------------------

    string SelectedSetName => _setBox.SelectedItem as string ?? "";

    /// <summary>
    /// The older check takes priority over the cache. With no set selected, or nothing cached yet,
    /// this is null.
    /// </summary>
    SetView? CurrentView => _historic ?? (SelectedSetName.Length > 0 && _views.TryGetValue(SelectedSetName, out SetView? v) ? v : null);

    bool IsHistoric => _historic is not null;

    /// <summary>
    /// Read from the draft, so ignore rules go into unsaved settings that the user must save.
    /// </summary>
    ServerSetSettings? CurrentSet => _svc.Draft.Settings.FindSet(SelectedSetName);

    /// <summary>
    /// Maps the grid's current row into _rows. It is null when there is no current row or the index
    /// lies beyond _rows, as while the grid is being refilled.
    /// </summary>
    DriftRow? SelectedRow
    {
        get
        {
            DataGridViewRow? row = _grid.CurrentRow;
            return row is null || row.Index < 0 || row.Index >= _rows.Count ? null : _rows[row.Index];
        }
    }

    /// <summary>
    /// Rebuilds the set box from the draft, skipping blank names and trimming the rest. It keeps
    /// the previous choice if a name still matches ignoring case, and otherwise selects the first
    /// set.
    /// </summary>
    void RefreshSetList()
    {
        string keep = SelectedSetName;
        _filling = true;
        try
        {
            _setBox.Items.Clear();
            foreach (ServerSetSettings set in _svc.Draft.Settings.Sets.Where(s => !string.IsNullOrWhiteSpace(s.Name)))
            {
                _setBox.Items.Add(set.Name.Trim());
            }
            // ObjectCollection.IndexOf compares exactly, so the stored item that matches ignoring
            // case is found first and its index taken.
            int index = keep.Length == 0 ? -1 : _setBox.Items.IndexOf(_setBox.Items.Cast<string>().FirstOrDefault(n => string.Equals(n, keep, StringComparison.OrdinalIgnoreCase)) ?? "");
            _setBox.SelectedIndex = index >= 0 ? index : (_setBox.Items.Count > 0 ? 0 : -1);
        }
        finally
        {
            _filling = false;
        }

        UpdateHint();

        // OnSetChosen runs only when the selection really changed; otherwise only the button
        // states are refreshed.
        if (!string.Equals(keep, SelectedSetName, StringComparison.OrdinalIgnoreCase))
        {
            OnSetChosen();
        }
        else
        {
            UpdateButtons();
        }
    }

    /// <summary>
    /// Checks for servers before sets, so an empty document points to the Servers tab first.
    /// </summary>
    void UpdateHint()
    {
        ServerParitySettings settings = _svc.Draft.Settings;

        string? text = null;
        MainTab tab = MainTab.Servers;
        string linkText = "";

        if (settings.Servers.Count == 0)
        {
            text = "No servers yet. Add the servers you want to compare on the Servers tab.";
            linkText = "Servers tab";
            tab = MainTab.Servers;
        }
        else if (settings.Sets.Count == 0)
        {
            text = "No server set yet. Put the servers that should be identical into a set on the Sets tab.";
            linkText = "Sets tab";
            tab = MainTab.Sets;
        }

        _hint.Visible = text is not null;
        if (text is null)
        {
            return;
        }

        _hint.Text = $"{text}  {linkText}";
        _hint.Links.Clear();
        _hint.Links.Add(text.Length + 2, linkText.Length, tab);
    }

    void OnSetChosen()
    {
        // Choosing a different set leaves the older check; choosing the same set keeps it.
        if (_historic is not null && !string.Equals(_historicSet, SelectedSetName, StringComparison.OrdinalIgnoreCase))
        {
            ClearHistoric();
        }

        string name = SelectedSetName;
        // Starts a load only when nothing is cached, none is running, and no older check is shown.
        // The task is not awaited because it redraws itself when done.
        if (name.Length > 0 && !_views.ContainsKey(name) && !_loading.Contains(name) && !IsHistoric)
        {
            _ = LoadLatestAsync(name);
        }

        ShowView(CurrentView);
    }

    /// <summary>
    /// Shows the most recent check stored for the set, and its
    /// headline on the Sets tab, without running anything.
    /// </summary>
    async Task LoadLatestAsync(string name)
    {
        // Marked before the headline is set, so ShowView called meanwhile also says "Loading".
        _loading.Add(name);
        if (string.Equals(name, SelectedSetName, StringComparison.OrdinalIgnoreCase))
        {
            _headline.Text = "Loading the last check...";
        }

        try
        {
            // Snapshotted on the UI thread, because the check can add a set or a server while this is
            // running. Compare reads the settings, and the rows it builds are handed to a grid that is
            // laid out from the UI thread, so it cannot be run on a worker against the real document.
            ServerParitySettings settings = _svc.Draft.SavedCopy();
            (SetResult Result, RunRecord Run, RunDelta? Delta, IReadOnlyList<ServerReadResult> Reads)? latest
                = await Task.Run(() => HistoryView.Latest(_svc.History, settings, name));

            // The panel may have been closed during the await.
            if (IsDisposed)
            {
                return;
            }

            // Does not overwrite a view that a finished check or ShowProblem stored during the
            // await.
            if (!_views.ContainsKey(name))
            {
                _views[name] = latest is null
                    ? new SetView()
                    : new SetView
                    {
                        Result = latest.Value.Result,
                        Reads = latest.Value.Reads,
                        Delta = latest.Value.Delta,
                        CheckedUtc = latest.Value.Run.TimeUtc,
                    };
            }
            // Only a real run records a time; with no history the _lastKnown entry stays as it
            // was.
            if (latest is not null)
            {
                _lastKnown[name] = latest.Value.Run.TimeUtc;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Log.Warning(ex, "The last check of {Set} could not be loaded", name);
            // On failure an empty view is cached, so selecting the set again does not retry the
            // load.
            if (!_views.ContainsKey(name))
            {
                _views[name] = new SetView();
            }
        }
        finally
        {
            // Cleared on every path, so a failed load does not block later ones.
            _loading.Remove(name);
        }

        // Redraws only if the user is still on this set and not viewing an older check.
        if (string.Equals(name, SelectedSetName, StringComparison.OrdinalIgnoreCase) && !IsHistoric)
        {
            ShowView(CurrentView);
        }
    }

    void OnSettingsReplaced()
    {
        // An Import, a History retention change, or a server set resolution all changed the document
        // while the UI kept talking to the old one. Anything kept per set is re-read against it, so a
        // comparison run against the replaced settings cannot go on being shown as if it were current.
        foreach (string remembered in _views.Keys.ToList())
        {
            // A set that no longer exists in the new document loses its cached view.
            ServerSetSettings? current = _svc.Draft.Settings.FindSet(remembered);
            if (current is null)
            {
                _views.Remove(remembered);
                continue;
            }
            Recompare(_views[remembered], current);
            // The recomputed result now matches the new document's rules, so the "not saved yet"
            // notice is dropped.
            _views[remembered].RulesChanged = false;
        }
        RefreshSetList();
        ShowView(CurrentView);
    }

    /// <summary>
    /// Rebuilds a cached result from its stored raw reads with the draft's current rules, keeping
    /// the original check time, or now if there is none. Views without a result or without reads
    /// are left as they are.
    /// </summary>
    void Recompare(SetView view, ServerSetSettings set)
    {
        if (view.Result is null || view.Reads.Count == 0)
        {
            return;
        }

        view.Result = DriftEngine.Compare(view.Reads, CompareOptions.FromSettings(_svc.Draft.Settings, set), view.CheckedUtc ?? DateTime.UtcNow);
    }

    void ShowView(SetView? view)
    {
        bool haveSet = SelectedSetName.Length > 0;

        // Shows the notice for any of three cases. The if/else below picks its text by priority:
        // older check, then unsaved rules, then history problem.
        _notice.Visible = _historic is not null || (view?.RulesChanged == true) || view?.HistoryProblem is not null;
        if (_historic is not null)
        {
            _noticeText.Text = _historicText;
            _noticeLink.Text = "Back to the latest check";
            _noticeLink.Visible = true;
        }
        else if (view?.RulesChanged == true)
        {
            _noticeText.Text = "The rules you just added are applied to the last check below, but not saved yet. Click \"Save settings\", then Check now to store the result.";
            _noticeLink.Visible = false;
        }
        else if (view?.HistoryProblem is not null)
        {
            _noticeText.Text = view.HistoryProblem;
            _noticeLink.Visible = false;
        }

        SetResult? result = view?.Result;
        if (result is not null)
        {
            _headline.Text = result.Headline();
            // Green only when there are no differences and every server was read; anything else
            // counts as bad.
            ThemeApplier.SetRole(_headline, result.Total == 0 && result.ServersNotRead == 0 ? TextRole.Good : TextRole.Bad);
            _lastChecked.Text = view?.CheckedUtc is { } checkedAt ? "Last checked " + checkedAt.ToLocalTime().ToString("g") : "";
        }
        else
        {
            // A stored problem wins. Otherwise a selected set shows loading or not-checked, and no
            // selection shows nothing.
            _headline.Text = view?.Problem ?? (haveSet
                ? (_loading.Contains(SelectedSetName) ? "Loading the last check..." : "Not checked yet. Click Check now.")
                : "");
            ThemeApplier.SetRole(_headline, view?.Problem is not null ? TextRole.Warn : TextRole.Muted);
            _lastChecked.Text = "";
        }

        // Columns come first because ApplyFilter sets RowCount and a current cell in column 1.
        // Categories come before ApplyFilter so the filter uses this result's categories.
        BuildColumns(view?.Result);
        FillCategoryChoices(view?.Result);
        ApplyFilter();
        FillNotRead(view?.Result);
        UpdateButtons();
    }

    void UpdateButtons()
    {
        bool haveSet = SelectedSetName.Length > 0;
        bool haveResult = CurrentView?.Result is not null;

        // The set box is locked during a check so the selection cannot change under a running
        // check.
        _setBox.Enabled = !_busy && _setBox.Items.Count > 0;
        _checkNow.Enabled = !_busy && haveSet;
        _cancel.Visible = _busy;
        _busyBar.Visible = _busy;
        _progress.Visible = _busy;
        _exportHtml.Enabled = _exportCsv.Enabled = !_busy && haveResult;
        UpdateIgnoreButtons();
    }

    // --------------------------------------------------------------
    // The grid
    // --------------------------------------------------------------

    void BuildColumns(SetResult? result)
    {
        List<string> servers = result?.Servers ?? [];
        string key = string.Join("\u0001", servers) + "\u0002" + result?.Reference;
        if (key == _columnsKey && _grid.Columns.Count > 0)
        {
            return;
        }
        _columnsKey = key;

        _grid.SuspendLayout();
        // Rows are emptied before the columns go; ApplyFilter sets the row count again afterwards.
        _grid.RowCount = 0;
        _grid.Columns.Clear();

        Column("Category", 13, minWidth: 110);
        Column("Item", 24, minWidth: 70);
        foreach (string server in servers)
        {
            // The 46 weight points are split among the servers, at least 10 each: 2 servers get 23
            // each, 6 servers get 10 each rather than 7.67.
            Column(
                string.Equals(server, result!.Reference, StringComparison.OrdinalIgnoreCase) ? server + " (reference)" : server,
                Math.Max(10, 46f / Math.Max(1, servers.Count)),
                tooltip: "Green: has it. Red MISSING: does not have it. Amber DIFFERENT: has it with another value. Grey: could not be read.",
                minWidth: 70);
        }
        Column("Note", 30, minWidth: 70);

        _grid.ResumeLayout();
    }

    /// <summary>
    /// Collects the distinct categories of the result, ignoring case, and keys them by title; if
    /// two categories share a title, the last one seen wins.
    /// </summary>
    void FillCategoryChoices(SetResult? result)
    {
        _categoryByTitle.Clear();
        foreach (string category in (result?.Rows ?? []).Select(r => r.Category).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            _categoryByTitle[Categories.TitleOf(category)] = category;
        }

        _cats.SetItems(_categoryByTitle.Keys);
        // Re-derives the filter from whatever the box still has selected after its items were
        // replaced.
        _filter.Categories = _cats.Selected.Select(t => _categoryByTitle.GetValueOrDefault(t, t)).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Refilters the rows and puts the selection back on the same category and key if that row
    /// survives, or on the first row otherwise.
    /// </summary>
    void ApplyFilter()
    {
        SetResult? result = CurrentView?.Result;
        (string category, string key)? keep = SelectedRow is { } row ? (row.Category, row.Key) : null;

        _filling = true;
        try
        {
            _rows = result is null ? [] : _filter.Apply(result.Rows);
            _grid.RowCount = 0;
            // Dropping to 0 first makes the virtual grid discard every cached cell, even when the
            // new count equals the old one.
            _grid.RowCount = _rows.Count;

            _shown.Text = result is null ? "" : CompareFilter.ShownText(_rows.Count, result.Rows.Count);

            if (_rows.Count > 0)
            {
                // This match compares category and key exactly, unlike the case-insensitive
                // set-name lookups.
                int index = keep is { } k ? _rows.FindIndex(x => x.Category == k.category && x.Key == k.key) : -1;
                int target = index >= 0 ? index : 0;
                // Column 1 (Item) always exists, so it is a valid cell to make current.
                _grid.CurrentCell = _grid.Rows[target].Cells[1];
                _grid.Rows[target].Selected = true;
            }
        }
        finally
        {
            _filling = false;
        }

        _grid.Invalidate();
        // Runs once after _filling is cleared, because the selection events during the refill were
        // ignored.
        ShowSelectedRow();
    }

    /// <summary>
    /// Columns are 0 category title, 1 item key, 2 up to servers+1 server cells, and then Note.
    /// With 3 servers, column 4 is the third server and column 5 is the note.
    /// </summary>
    string CellValue(int rowIndex, int column)
    {
        if (rowIndex < 0 || rowIndex >= _rows.Count)
        {
            return "";
        }
        DriftRow row = _rows[rowIndex];
        List<string> servers = CurrentView?.Result?.Servers ?? [];

        if (column == 0)
        {
            return Categories.TitleOf(row.Category);
        }
        if (column == 1)
        {
            return row.Key;
        }
        int server = column - 2;
        if (server < servers.Count)
        {
            return CellView.TextOf(row, servers[server]);
        }
        return row.Note;
    }

    void OnCellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        List<string>? servers = CurrentView?.Result?.Servers;
        if (servers is null || e.RowIndex < 0 || e.RowIndex >= _rows.Count)
        {
            return;
        }

        // Only server columns are coloured; Category, Item and Note keep the default style.
        int server = e.ColumnIndex - 2;
        if (server < 0 || server >= servers.Count)
        {
            return;
        }

        // A server with no entry in the row's cells is drawn as not read.
        CellVisual visual = CellView.VisualOf(_rows[e.RowIndex].Cells.GetValueOrDefault(servers[server], CellState.NotRead));
        Color back = DriftColors.BackOf(visual);
        e.CellStyle.BackColor = back;
        e.CellStyle.ForeColor = DriftColors.CellText;
        e.CellStyle.SelectionBackColor = DriftColors.Selected(back);
        e.CellStyle.SelectionForeColor = DriftColors.SelectedText(back);
        // Missing and different cells are bold. The bold font is made once and reused for later
        // cells.
        e.CellStyle.Font = visual is CellVisual.Missing or CellVisual.Different ? _boldFont ??= new Font(_grid.Font, FontStyle.Bold) : _grid.Font;
    }

    /// <summary>
    /// Rebuilds the Details grid for the current row, with a Property column and one column per
    /// server. It also refills the Ignore tab's property and server choices for that row only.
    /// </summary>
    void ShowSelectedRow()
    {
        DriftRow? row = SelectedRow;
        List<string> servers = CurrentView?.Result?.Servers ?? [];

        _details.Columns.Clear();
        _details.Rows.Clear();

        if (row is null)
        {
            _detailSummary.Text = CurrentView?.Result is null
                ? "Check a server set to see what differs."
                : "Select a difference above to see the values on each server.";
            UpdateIgnoreButtons();
            return;
        }

        DetailModel detail = DetailModel.For(row, servers);
        _detailSummary.Text = detail.Title + "\n" + detail.Summary;

        _details.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Property", FillWeight = 20, SortMode = DataGridViewColumnSortMode.NotSortable });
        foreach (string server in servers)
        {
            _details.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = server, FillWeight = 80f / Math.Max(1, servers.Count), SortMode = DataGridViewColumnSortMode.NotSortable });
        }

        foreach (DetailLine line in detail.Lines)
        {
            List<object?> cells = [line.Property];
            cells.AddRange(line.Values);
            int index = _details.Rows.Add([.. cells]);
            // A differing line has every value cell shaded; the property name cell keeps its
            // normal style.
            if (line.Differs)
            {
                foreach (DataGridViewCell cell in _details.Rows[index].Cells.Cast<DataGridViewCell>().Skip(1))
                {
                    cell.Style.BackColor = DriftColors.Different;
                    cell.Style.ForeColor = DriftColors.CellText;
                }
            }
        }

        // The Ignore tab acts on this difference only.
        _propBox.Items.Clear();
        // Offers the differing properties, or all value keys sorted ignoring case when none
        // differ.
        foreach (string property in row.DifferingProps.Count > 0
            ? row.DifferingProps
            : row.Values.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList())
        {
            _propBox.Items.Add(property);
        }
        if (_propBox.Items.Count > 0)
        {
            _propBox.SelectedIndex = 0;
        }

        _serverBox.Items.Clear();
        // Only servers that CanNeverReport accepts for this row are offered.
        foreach (string server in servers.Where(s => IgnoreActions.CanNeverReport(row, s)))
        {
            _serverBox.Items.Add(server);
        }
        if (_serverBox.Items.Count > 0)
        {
            _serverBox.SelectedIndex = 0;
        }

        _ignoreResult.Text = "";
        UpdateIgnoreButtons();
    }

    /// <summary>
    /// Lists each unread part, where a null category means the whole server, followed by warnings
    /// as muted "Note" rows with empty Server and What cells.
    /// </summary>
    void FillNotRead(SetResult? result)
    {
        _notRead.Columns.Clear();
        _notRead.Rows.Clear();
        _notRead.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Server", FillWeight = 14, SortMode = DataGridViewColumnSortMode.NotSortable });
        _notRead.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "What", FillWeight = 16, SortMode = DataGridViewColumnSortMode.NotSortable });
        _notRead.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Why it could not be read", FillWeight = 35, SortMode = DataGridViewColumnSortMode.NotSortable });
        _notRead.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "What to do", FillWeight = 35, SortMode = DataGridViewColumnSortMode.NotSortable });

        foreach (NotReadInfo item in result?.NotRead ?? [])
        {
            _notRead.Rows.Add(item.Server, item.Category is null ? "The whole server" : Categories.TitleOf(item.Category), item.Reason, item.FixHint);
        }

        foreach (string warning in result?.Warnings ?? [])
        {
            int index = _notRead.Rows.Add("", "Note", warning, "");
            _notRead.Rows[index].DefaultCellStyle.ForeColor = ThemeManager.Palette.Muted;
        }

        // A number the coloured summary line cannot show: how much was not read.
        if (_bottom.TabPages.Count >= 3)
        {
            _bottom.TabPages[2].Text = result is { NotRead.Count: > 0 }
                ? $"Not read ({result.NotRead.Count})"
                : "Not read";
        }
    }

    void UpdateIgnoreButtons()
    {
        bool haveRow = SelectedRow is not null;
        ServerSetSettings? set = CurrentSet;

        // Every ignore action needs a row, a draft set, no running check and the latest (not an
        // older) check. The property and server actions also need something to choose.
        _ignoreItem.Enabled = haveRow && !IsHistoric && !_busy && set is not null;
        _ignoreProp.Enabled = haveRow && !IsHistoric && !_busy && set is not null && _propBox.Items.Count > 0;
        _propBox.Enabled = _ignoreProp.Enabled;
        _neverReport.Enabled = haveRow && !IsHistoric && !_busy && set is not null && _serverBox.Items.Count > 0;
        _serverBox.Enabled = _neverReport.Enabled;

        string? server = _serverBox.SelectedItem as string;
        // The button names the chosen server, for example "Never report on web2".
        _neverReport.Text = server is null ? "Never report on this server" : "Never report on " + server;

        // This explains the disabled buttons; it overwrites any earlier result message.
        if (IsHistoric && haveRow)
        {
            _ignoreResult.Text = "An old check is read-only: go back to the latest check to add ignore rules.";
        }
    }

    void DoIgnoreItem()
    {
        if (SelectedRow is not { } row || CurrentSet is not { } set)
        {
            return;
        }

        // The rule text is built first so the message can show it whether or not it was newly
        // added.
        string rule = IgnoreActions.ItemRule(row.Category, row.Key);
        // A false return is reported as the rule being present already, and nothing is
        // re-compared.
        bool added = IgnoreActions.IgnoreItem(set, row);
        AfterIgnore(
            set,
            added
                ? $"Added the rule \"{rule}\" to '{set.Name}'. Save settings to keep it."
                : $"The rule \"{rule}\" is already in '{set.Name}'.",
            added);
    }

    void DoIgnoreProperty()
    {
        if (SelectedRow is not { } row || CurrentSet is not { } set || _propBox.SelectedItem is not string property)
        {
            return;
        }

        // A null rule means the property cannot be expressed as a rule; the set is left untouched.
        string? rule = IgnoreActions.PropertyRule(row.Category, row.Key, property);
        if (rule is null)
        {
            _ignoreResult.Text = "'" + property + "' cannot be written as an ignore rule.";
            return;
        }

        bool added = IgnoreActions.IgnoreProperty(set, row, property);
        AfterIgnore(
            set,
            added
                ? $"Added the rule \"{rule}\" to '{set.Name}'. Save settings to keep it."
                : $"The rule \"{rule}\" is already in '{set.Name}'.",
            added);
    }

    void DoNeverReport()
    {
        if (SelectedRow is not { } row || CurrentSet is not { } set || _serverBox.SelectedItem is not string server)
        {
            return;
        }

        bool added = IgnoreActions.NeverReport(set, row, server);
        AfterIgnore(
            set,
            added
                ? $"{server} is now expected not to have {row.Key} (set '{set.Name}'). Save settings to keep it."
                : server + " is already expected not to have it.",
            added);
    }

    /// <summary>
    /// On a real change, re-compares the cached view of that set under the draft set, which now
    /// holds the new rule. It flags the view as unsaved and clears its Delta, so an HTML export of
    /// the re-compared result carries none.
    /// </summary>
    void AfterIgnore(ServerSetSettings set, string message, bool changed)
    {
        // Set names are trimmed to match the keys the set box was filled with.
        if (changed && _views.TryGetValue(set.Name.Trim(), out SetView? view))
        {
            Recompare(view, set);
            view.RulesChanged = true;
            view.Delta = null;
            // This panel listens to SettingsEdited too, so its set list is rebuilt as well.
            _svc.RaiseSettingsEdited();
            ShowView(view);
        }
        _ignoreResult.Text = message;
    }

    // --------------------------------------------------------------
    // Checking
    // --------------------------------------------------------------

    public bool IsBusy => _busy;

    /// <summary>When the set was last checked, for the Sets tab.</summary>
    public DateTime? LastCheckedUtc(string setName)
    {
        if (_views.TryGetValue(setName, out SetView? view) && view.CheckedUtc is { } seen)
        {
            return seen;
        }
        if (_lastKnown.TryGetValue(setName, out DateTime? known))
        {
            return known;
        }
        DateTime? latest = null;
        try
        {
            latest = _svc.History.Latest(setName)?.TimeUtc;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        _lastKnown[setName] = latest;
        return latest;
    }

    async Task CheckNowAsync()
    {
        if (SelectedSetName.Length == 0)
        {
            return;
        }
        await RunCheckAsync(SelectedSetName, automatic: false);
    }

    /// <summary>
    /// Checks one set and puts the result on the Compare tab. Also
    /// called by AutoCheck, which is why it can refuse to run.
    /// </summary>
    public async Task RunCheckAsync(string setName, bool automatic)
    {
        if (_busy)
        {
            return;
        }

        if (automatic)
        {
            if (!AppLicense.IsAllowedToRun || _svc.Draft.IsDirty)
            {
                return;
            }
        }
        else
        {
            if (!_svc.LicensedOrSay("check servers"))
            {
                return;
            }
            if (!_svc.SaveChanges())
            {
                return;
            }
        }

        // Taken after saving, so edits made while the check runs cannot change what it checks.
        ServerParitySettings settings = _svc.Draft.SavedCopy();
        ServerSetSettings? set = settings.FindSet(setName);
        if (set is null)
        {
            return;
        }

        int limit = ServerParityLicense.CurrentSetLimit();
        // The set must fall within the licence's set limit; otherwise the limit message is shown
        // as the set's problem.
        if (!SetCoverage.IsCovered(settings, set.Name, limit))
        {
            ShowProblem(setName, ServerParityLicense.NotCoveredMessage(limit));
            return;
        }

        var problems = SettingsLoader.Validate(settings);
        if (problems.Count > 0)
        {
            // Only the first validation problem is shown.
            ShowProblem(setName, problems[0]);
            return;
        }

        _busy = true;
        _cts = new CancellationTokenSource();
        _cancel.Enabled = true;
        _progress.Text = automatic ? "Automatic check..." : "Starting...";
        UpdateButtons();
        _svc.SetStatus("Checking " + set.Name + "...", StatusKind.Normal);
        // Created on the UI thread, so runner reports land back there; a closed panel ignores
        // them.
        Progress<string> progress = new(m => { if (!IsDisposed) _progress.Text = m; });

        CheckOutcome? outcome = null;
        try
        {
            CancellationToken token = _cts.Token;
            // The token goes to Task.Run as well, so a cancel before the worker starts stops it
            // from running at all.
            outcome = await Task.Run(() => _svc.Runner.RunSetAsync(settings, set, progress, token), token);
        }
        catch (OperationCanceledException)
        {
            _svc.SetStatus("The check of " + set.Name + " was cancelled.", StatusKind.Warn);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "The check of {Set} failed unexpectedly", set.Name);
            _svc.SetStatus("The check of " + set.Name + " failed: " + ex.Message, StatusKind.Bad);
            ShowProblem(setName, "The check failed unexpectedly: " + ex.Message + " The error was reported to SOLMEVIO.");
        }
        finally
        {
            // Cleared on every path, so a failed or cancelled check never leaves the panel busy.
            _cts?.Dispose();
            _cts = null;
            _busy = false;
        }

        if (IsDisposed)
        {
            return;
        }

        // After a cancel or a failure, outcome is null and the previously shown view stays.
        if (outcome is not null)
        {
            Apply(outcome);
        }
        UpdateButtons();
    }

    /// <summary>
    /// Stores a new check as the set's view, and shows it if that set is selected. Status is Good
    /// with no differences and no unread servers, Warn if any server was not read, Bad otherwise: 3
    /// differences and 0 unread give Bad, 0 differences and 1 unread give Warn.
    /// </summary>
    void Apply(CheckOutcome outcome)
    {
        string name = outcome.SetName;

        if (!outcome.Checked)
        {
            ShowProblem(name, outcome.Problem ?? "The set was not checked.");
            return;
        }

        // A new result replaces an older check of the same set being viewed.
        if (string.Equals(name, _historicSet, StringComparison.OrdinalIgnoreCase))
        {
            // Done before storing the view so the new result replaces the older check on screen.
            ClearHistoric();
        }
        SetView view = new()
        {
            Result = outcome.Result,
            Reads = outcome.Reads,
            Delta = outcome.Delta,
            CheckedUtc = outcome.Result!.CheckedUtc,
            HistoryProblem = outcome.HistoryProblem,
        };
        _views[name] = view;
        // Keeps LastCheckedUtc in step with the new check.
        _lastKnown[name] = view.CheckedUtc;

        if (string.Equals(name, SelectedSetName, StringComparison.OrdinalIgnoreCase))
        {
            ShowView(view);
        }

        SetResult result = outcome.Result!;
        StatusKind kind = result.Total == 0 && result.ServersNotRead == 0
            ? StatusKind.Good
            : result.ServersNotRead > 0 ? StatusKind.Warn : StatusKind.Bad;
        _svc.SetStatus("Checked " + name + ": " + result.Headline(), kind);
        _svc.RaiseCheckFinished(name);
    }

    /// <summary>
    /// Attaches the problem to the set's view, creating an empty one if needed. ShowView shows
    /// Problem only when there is no Result, so a set with an earlier result keeps it on screen and
    /// gets the problem in the status bar.
    /// </summary>
    void ShowProblem(string setName, string problem)
    {
        if (!_views.TryGetValue(setName, out SetView? view))
        {
            _views[setName] = view = new SetView();
        }
        view.Problem = problem;
        _svc.SetStatus(problem, StatusKind.Warn);
        if (string.Equals(setName, SelectedSetName, StringComparison.OrdinalIgnoreCase) && !IsHistoric)
        {
            ShowView(view);
        }
        UpdateButtons();
    }

    public void CancelCheck() => _cts?.Cancel();

    // --------------------------------------------------------------
    // History and export
    // --------------------------------------------------------------

    /// <summary>Open an older check, read-only.</summary>
    public async Task ShowHistoricAsync(string setName, string stamp)
    {
        if (_busy)
        {
            _svc.SetStatus("Wait for the running check to finish first.", StatusKind.Warn);
            return;
        }

        try
        {
            // Read on a worker: an older check's files can be large, and on a network share reading
            // them on the UI thread is what makes the whole program stop while a check loads. The
            // snapshot is taken on the UI thread because the user can edit settings while it runs.
            ServerParitySettings settings = _svc.Draft.SavedCopy();
            (SetResult result, RunRecord run) = await Task.Run(() => HistoryView.Reopen(_svc.History, settings, setName, stamp));
            IReadOnlyList<ServerReadResult> reads = await Task.Run(() => _svc.History.LoadReads(setName, stamp));
            // This run listing is read on the UI thread, to find the stored delta for the stamp.
            RunListItem? listed = HistoryView.Runs(_svc.History, setName).FirstOrDefault(r => r.Stamp == stamp);

            _historic = new SetView
            {
                Result = result,
                Reads = reads,
                Delta = listed?.Delta,
                CheckedUtc = run.TimeUtc,
            };
            _historicSet = setName;
            _historicStamp = stamp;
            _historicText = "You are looking at the check of " + run.TimeUtc.ToLocalTime().ToString("g") + " (read-only, compared with your current ignore rules).";

            // Muted so the set change does not go through OnSetChosen; ShowView below draws the
            // older check once.
            _filling = true;
            try
            {
                int index = _setBox.Items.Cast<string>().ToList().FindIndex(n => string.Equals(n, setName, StringComparison.OrdinalIgnoreCase));
                // If the set is no longer in the box, the selection stays as it was and the older
                // check is still shown.
                if (index >= 0)
                {
                    _setBox.SelectedIndex = index;
                }
            }
            finally
            {
                _filling = false;
            }

            _svc.ShowTab(MainTab.Compare);
            ShowView(_historic);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            _svc.SetStatus("That check could not be opened: " + ex.Message, StatusKind.Bad);
        }
    }

    /// <summary>
    /// _historicText is left as is; it is shown only while _historic is set.
    /// </summary>
    void ClearHistoric()
    {
        _historic = null;
        _historicSet = null;
        _historicStamp = null;
    }

    /// <summary>
    /// Drops the cached view of the selected set so the latest check is read from history again,
    /// not reused.
    /// </summary>
    void LeaveHistoricView()
    {
        ClearHistoric();
        string name = SelectedSetName;
        _views.Remove(name);
        if (name.Length > 0)
        {
            _ = LoadLatestAsync(name);
        }
        ShowView(CurrentView);
    }

    /// <summary>
    /// Writes the current view, whether latest or older, to the file the user picks. HTML is
    /// written without a byte order mark and includes the delta. CSV is written with one, which
    /// lets spreadsheet programs detect UTF-8.
    /// </summary>
    void Export(bool html)
    {
        SetView? view = CurrentView;
        SetResult? result = view?.Result;
        if (result is null)
        {
            return;
        }

        if (!_svc.LicensedOrSay("export a report"))
        {
            return;
        }

        // The name is "ServerParity-" plus the file-safe set name plus the local check time as
        // yyyyMMdd-HHmm, then the extension.
        string baseName = "ServerParity-" + FileNames.Safe(result.SetName) + "-" + result.CheckedUtc.ToLocalTime().ToString("yyyyMMdd-HHmm");
        using SaveFileDialog dialog = new()
        {
            Title = html ? "Export the report as HTML" : "Export the differences as CSV",
            FileName = baseName + (html ? ".html" : ".csv"),
            Filter = html ? "HTML report (*.html)|*.html" : "CSV file (*.csv)|*.csv",
            DefaultExt = html ? "html" : "csv",
            AddExtension = true,
            OverwritePrompt = true,
        };

        try
        {
            if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
            {
                return;
            }

            if (html)
            {
                File.WriteAllText(dialog.FileName, ReportBuilder.BuildHtml(result, view!.Delta), new System.Text.UTF8Encoding(false));
            }
            else
            {
                File.WriteAllText(dialog.FileName, ReportBuilder.BuildCsv(result), new System.Text.UTF8Encoding(true));
            }
            _svc.SetStatus("Saved " + Path.GetFileName(dialog.FileName) + ".", StatusKind.Good);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(FindForm(), "The file could not be written:\n\n" + ex.Message, "ServerParity", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// After a theme change the grid repaints through OnCellFormatting. The details are rebuilt
    /// because their differing cells carry fixed colours.
    /// </summary>
    public void RefreshColours()
    {
        _grid.Invalidate();
        ShowSelectedRow();
        ThemeApplier.SetRole(_noticeText, TextRole.Warn);
    }

    /// <summary>
    /// Unsubscribes from the services so they no longer call into a disposed panel, and cancels any
    /// running check.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _svc.SettingsEdited -= RefreshSetList;
            _svc.SettingsReplaced -= OnSettingsReplaced;
            _cts?.Cancel();
            _searchDelay.Dispose();
            _boldFont?.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Adds one main-grid column. Columns are not sortable; row order is whatever the filter put
    /// into _rows.
    /// </summary>
    void Column(string header, float weight, string? tooltip = null, int minWidth = 70)
    {
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = header,
            FillWeight = weight,
            MinimumWidth = minWidth,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            ToolTipText = tooltip ?? "",
            DefaultCellStyle = { WrapMode = DataGridViewTriState.False },
        });
    }

    /// <summary>
    /// What is kept per set. Reads are the raw results that Recompare re-runs rules on, Problem
    /// appears only when there is no Result, HistoryProblem feeds the notice, and RulesChanged
    /// marks rules added but not saved.
    /// </summary>
    sealed class SetView
    {
        public SetResult? Result;
        public IReadOnlyList<ServerReadResult> Reads = [];
        public RunDelta? Delta;
        public DateTime? CheckedUtc;
        public string? Problem;
        public string? HistoryProblem;
        public bool RulesChanged;
    }
}
