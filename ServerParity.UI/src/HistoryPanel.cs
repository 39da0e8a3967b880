/*
 * Lists the stored runs of one server set in an upper grid and shows, in a lower grid, what the
 * selected run adds, fixes or changes. Choosing a set leads to LoadRuns, which rereads the runs
 * through HistoryView, refills the upper grid, reselects the earlier run by its stamp and then
 * calls ShowChanges for the lower grid. The _filling flag is raised while the set box or run grid
 * is rebuilt, so their change events do not start a second reload midway. Settings edits, settings
 * replacement and finished checks from AppServices lead back into RefreshSets or LoadRuns, and
 * Dispose detaches those handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using SOLMEVIO.Tools.WinFormsKit;
using Serilog;
using ServerParity.Core.Config;
using ServerParity.Core.History;
using ServerParity.Core.Models;
using ServerParity.Core.ViewModels;

namespace ServerParity.UI
{
    /// <summary>
    /// The History tab. It lists the runs that a set's checks have recorded and shows what each
    /// run adds and changes over the run before it. Any run can be reopened or exported.
    /// </summary>
    internal sealed class HistoryPanel : UserControl
    {
        /// <summary>
        /// Shared services: the settings draft, the history store, the status line and the events
        /// this panel listens to.
        /// </summary>
        private readonly AppServices _svc;

        // Reading past checks is free. Only exporting a report asks for a licence.
        private readonly ComboBox _setBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        /// <summary>
        /// Compare and Export are enabled only while a run is selected; ShowChanges switches them.
        /// </summary>
        private readonly Button _compare = new Button { Text = "Compare this run", AutoSize = true };
        private readonly Button _export = new Button { Text = "Export HTML...", AutoSize = true };
        private readonly Label _count = new Label { AutoSize = true, Margin = new Padding(12, 7, 0, 0) };

        /// <summary>
        /// One row per RunListItem in the order of _items; SelectedRun and the formatting handler
        /// use a row's index straight into _items, so rows and _items must stay in step.
        /// </summary>
        private readonly DataGridView _runs = new DataGridView();
        private readonly Label _deltaHeadline = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 26, TextAlign = ContentAlignment.MiddleLeft };
        /// <summary>
        /// Shown only when the selected run's delta carries a caveat text.
        /// </summary>
        private readonly WrapLabel _caveat = new WrapLabel { Dock = DockStyle.Top, Visible = false };
        private readonly DataGridView _changes = new DataGridView();
        private readonly SplitContainer _split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
        /// <summary>
        /// True while the set box or run grid is being refilled; the selection handlers do nothing
        /// while it is set.
        /// </summary>
        private bool _filling;
        /// <summary>
        /// Set once the splitter has been placed, so later resizes keep whatever position the user
        /// drags it to.
        /// </summary>
        private bool _splitSet;
        /// <summary>
        /// The runs currently shown, in row order; empty when no set is chosen or the history could
        /// not be read.
        /// </summary>
        private IReadOnlyList<RunListItem> _items = Array.Empty<RunListItem>();

        public HistoryPanel(AppServices svc)
        {
            _svc = svc;
            Dock = DockStyle.Fill;
            Padding = new Padding(8);

            var header = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Padding = new Padding(0, 0, 0, 4),
            };
            header.Controls.Add(new Label { Text = "Server set:", AutoSize = true, Margin = new Padding(0, 7, 4, 0) });
            header.Controls.Add(_setBox);
            _compare.Margin = new Padding(10, 2, 4, 2);
            header.Controls.AddRange(new Control[] { _compare, _export, _count });

            StyleGrid(_runs, selectRows: true);
            _runs.VirtualMode = false;
            _runs.Columns.Add(Column("Checked", 28));
            _runs.Columns.Add(Column("Differences", 14));
            _runs.Columns.Add(Column("New", 10));
            _runs.Columns.Add(Column("Fixed", 10));
            _runs.Columns.Add(Column("Changed", 10));
            _runs.Columns.Add(Column("Servers not read", 16));
            // One run at a time: the changes shown below are the selected run's own.
            _runs.MultiSelect = false;

            StyleGrid(_changes, selectRows: false);
            _changes.Columns.Add(Column("Change", 9));
            _changes.Columns.Add(Column("Category", 18));
            _changes.Columns.Add(Column("Item", 28));
            _changes.Columns.Add(Column("What", 45));

            // Bold headline font based on the message box font, or on the default font when that
            // is null.
            _deltaHeadline.Font = new Font(SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont, FontStyle.Bold);

            ThemeApplier.SetRole(_caveat, TextRole.Disabled);

            _split.Panel1.Controls.Add(_runs);
            _split.Panel2.Controls.Add(_changes);
            // Docked controls are laid out in reverse order of adding, so the headline takes the
            // top, the caveat sits under it and the changes grid fills the rest.
            _split.Panel2.Controls.Add(_caveat);
            _split.Panel2.Controls.Add(_deltaHeadline);
            // Both panes keep at least 90 pixels; SetSplitOnce never places the splitter above
            // Panel1MinSize.
            _split.Panel1MinSize = 90;
            _split.Panel2MinSize = 90;

            Controls.Add(_split);
            // Added after the split so it is docked first and takes the top; the split then fills
            // what is left.
            Controls.Add(header);

            // Both handlers are muted during a refill; the refill itself calls LoadRuns or
            // ShowChanges once at its end.
            _setBox.SelectedIndexChanged += (_, _) => { if (!_filling) { LoadRuns(); } };
            _runs.SelectionChanged += (_, _) => { if (!_filling) { ShowChanges(); } };
            _runs.CellFormatting += (_, e) =>
            {
                // Column 2 New, 3 Fixed, 4 Changed: the same red / green / amber colours the
                // presence view uses.
                if (e.RowIndex < 0 || e.RowIndex >= _items.Count)
                {
                    // Header rows (index -1) and any row without a matching item get no colour.
                    return;
                }
                RunListItem run = _items[e.RowIndex];
                // The first stored run shows "-" in New, since it has nothing before it, so its
                // New cell stays uncoloured.
                if (e.ColumnIndex == 2 && run.New > 0 && !run.IsFirst)
                {
                    e.CellStyle.BackColor = DriftColors.Missing;
                    e.CellStyle.ForeColor = DriftColors.CellText;
                }
                else if (e.ColumnIndex == 3 && run.Fixed > 0)
                {
                    e.CellStyle.BackColor = DriftColors.Present;
                    e.CellStyle.ForeColor = DriftColors.CellText;
                }
                else if (e.ColumnIndex == 4 && run.Changed > 0)
                {
                    e.CellStyle.BackColor = DriftColors.Different;
                    e.CellStyle.ForeColor = DriftColors.CellText;
                }
            };
            // "Change" values are the words New / Changed / Fixed (HistoryView.Lines).
            _changes.CellFormatting += (_, e) =>
            {
                if (e.RowIndex < 0 || e.ColumnIndex != 0 || !(e.Value is string word))
                {
                    return;
                }
                // Any word other than New or Fixed, that is Changed, falls through to amber.
                Color colour = word == "New" ? DriftColors.Missing
                    : word == "Fixed" ? DriftColors.Present : DriftColors.Different;
                e.CellStyle.BackColor = colour;
                e.CellStyle.ForeColor = DriftColors.CellText;
            };
            _compare.Click += async (_, _) => await CompareThisRunAsync();
            _export.Click += (_, _) => ExportRun();
            // The splitter can only be placed once the split has a real height, so this waits for
            // resizes.
            _split.SizeChanged += (_, _) => SetSplitOnce();

            _svc.SettingsEdited += RefreshSets;
            _svc.SettingsReplaced += RefreshSets;
            _svc.CheckFinished += OnCheckFinished;
            // Fills the set box at once; RefreshSets ends by loading the chosen set's runs.
            RefreshSets();
        }

        /// <summary>
        /// Read-only grids with fill-width columns and auto-height rows, so long notes wrap instead
        /// of being cut off.
        /// </summary>
        private static void StyleGrid(DataGridView g, bool selectRows)
        {
            g.Dock = DockStyle.Fill;
            g.ReadOnly = true;
            g.AllowUserToAddRows = false;
            g.AllowUserToDeleteRows = false;
            g.AllowUserToResizeRows = false;
            g.RowHeadersVisible = false;
            g.SelectionMode = selectRows ? DataGridViewSelectionMode.FullRowSelect : DataGridViewSelectionMode.CellSelect;
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            g.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            g.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        }

        private static DataGridViewTextBoxColumn Column(string header, float weight)
        {
            // Sorting is off: rows must keep the order of _items, since rows are matched to items
            // by index.
            return new DataGridViewTextBoxColumn { HeaderText = header, FillWeight = weight, MinimumWidth = 60, SortMode = DataGridViewColumnSortMode.NotSortable };
        }

        private void SetSplitOnce()
        {
            // Waits for a height of at least 240. At 400 the splitter goes to (int)(400 * 0.45) =
            // 180; at 240 it goes to 108, both above the 90 minimum.
            if (_splitSet || _split.Height < 240)
            {
                return;
            }
            // SplitterDistance throws ArgumentException when the value breaks the panes' minimum
            // sizes for the current height.
            try
            {
                _split.SplitterDistance = Math.Max(_split.Panel1MinSize, (int)(_split.Height * 0.45));
                _splitSet = true;
            }
            catch (ArgumentException)
            {
                // The distance does not fit the current height; it is tried again on the next resize.
            }
        }

        /// <summary>
        /// Empty string when nothing is selected; callers test its Length.
        /// </summary>
        private string SelectedSetName { get { return (_setBox.SelectedItem as string) ?? ""; } }

        private RunListItem? SelectedRun
        {
            get
            {
                // Uses the current row, and returns null when there is none or its index lies
                // outside _items.
                DataGridViewRow? row = _runs.CurrentRow;
                return row == null || row.Index < 0 || row.Index >= _items.Count ? null : _items[row.Index];
            }
        }

        // --- sets / runs ---------------------------------------------------------------------

        private void RefreshSets()
        {
            // Remembered so the same set is chosen again after the rebuild, matched ignoring case.
            string keep = SelectedSetName;
            _filling = true;
            try
            {
                _setBox.Items.Clear();
                // Sets with a blank name are left out; names are shown trimmed.
                foreach (ServerSetSettings set in _svc.Draft.Settings.Sets.Where(s => !string.IsNullOrWhiteSpace(s.Name)))
                {
                    _ = _setBox.Items.Add(set.Name.Trim());
                }
                int index = _setBox.Items.Cast<string>().ToList().FindIndex(n => string.Equals(n, keep, StringComparison.OrdinalIgnoreCase));
                // If the old name is gone, the first set is chosen, or none (-1) when the list is
                // empty.
                _setBox.SelectedIndex = index >= 0 ? index : (_setBox.Items.Count > 0 ? 0 : -1);
            }
            finally
            {
                _filling = false;
            }
            // The set box's own event was muted above, so the runs are loaded here once.
            LoadRuns();
        }

        private void OnCheckFinished(string setName)
        {
            // A finished check only reloads the list when it belongs to the set on show.
            if (string.Equals(setName, SelectedSetName, StringComparison.OrdinalIgnoreCase))
            {
                LoadRuns();
            }
        }

        /// <summary>Reread the selected set's stored runs and redraw the list and the changes.</summary>
        public void LoadRuns()
        {
            string set = SelectedSetName;
            // Taken before the rows are cleared, since SelectedRun reads the current row.
            string? keepStamp = SelectedRun?.Stamp;
            _filling = true;
            try
            {
                _runs.Rows.Clear();
                _items = Array.Empty<RunListItem>();
                if (set.Length > 0)
                {
                    // Read failures of these two kinds are logged and reported on the status line,
                    // and the list stays empty; other exceptions are not caught here.
                    try { _items = HistoryView.Runs(_svc.History, set); }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        Log.Warning(ex, "The history of {Set} could not be read", set);
                        _svc.SetStatus("The history could not be read: " + ex.Message, StatusKind.Bad);
                    }
                }
                foreach (RunListItem run in _items)
                {
                    // The first run has no run before it, so its New, Fixed and Changed cells show
                    // "-".
                    _ = _runs.Rows.Add(run.TimeText, run.Differences,
                        run.IsFirst ? "-" : run.New.ToString(),
                        run.IsFirst ? "-" : run.Fixed.ToString(),
                        run.IsFirst ? "-" : run.Changed.ToString(),
                        run.ServersNotRead);
                }
                // For example 1 run gives "1 stored check", 3 give "3 stored checks", followed by
                // the HistoryKeep limit from settings.
                _count.Text = set.Length == 0 ? ""
                    : _items.Count == 0 ? "No check stored yet."
                    : $"{_items.Count} stored check{(_items.Count == 1 ? "" : "s")} (the newest {_svc.Draft.Settings.HistoryKeep} are kept).";

                if (_items.Count > 0)
                {
                    // With no remembered stamp, or one no longer stored (FindIndex gives -1,
                    // raised to 0 by Math.Max), the first row is selected.
                    int index = keepStamp == null ? 0 : Math.Max(0, _items.ToList().FindIndex(i => i.Stamp == keepStamp));
                    _runs.CurrentCell = _runs.Rows[index].Cells[0];
                    _runs.Rows[index].Selected = true;
                }
            }
            finally
            {
                _filling = false;
            }
            // Runs after _filling is cleared, so the lower grid is filled exactly once per reload.
            ShowChanges();
        }

        private void ShowChanges()
        {
            _changes.Rows.Clear();
            RunListItem? run = SelectedRun;
            _compare.Enabled = _export.Enabled = run != null;
            if (run == null)
            {
                // Tells apart a panel with no set at all from a set with no stored runs.
                _deltaHeadline.Text = SelectedSetName.Length == 0
                    ? "Add a server set on the Sets tab, then check it."
                    : "Nothing stored yet for this set. Run Check now on the Compare tab.";
                ThemeApplier.SetRole(_deltaHeadline, TextRole.Body);
                _caveat.Visible = false;
                return;
            }
            // For example "2 new, 1 fixed, 0 changed since the check before this one"; a first run
            // instead reports its total, which all count as new.
            _deltaHeadline.Text = run.IsFirst
                ? (run.Differences == 0 ? "First stored check: no differences" : $"First stored check: {run.Differences} difference{(run.Differences == 1 ? "" : "s")} (all of them count as new)")
                : $"{run.New} new, {run.Fixed} fixed, {run.Changed} changed since the check before this one";
            ThemeApplier.SetRole(_deltaHeadline, TextRole.Bold);
            _caveat.Visible = run.Delta.Caveat.Length > 0;
            _caveat.Text = run.Delta.Caveat;

            foreach (DeltaLine line in HistoryView.Lines(run.Delta))
            {
                _ = _changes.Rows.Add(line.Change, line.Category, line.Item, line.Note);
            }
        }

        private async Task CompareThisRunAsync()
        {
            RunListItem? run = SelectedRun;
            if (run == null)
            {
                return;
            }
            // Hands the set name and the run's stamp to AppServices, which shows that run.
            await _svc.ShowRun(SelectedSetName, run.Stamp);
        }

        private void ExportRun()
        {
            RunListItem? run = SelectedRun;
            if (run == null)
            {
                return;
            }
            // The licence is checked before anything is read or any dialog opens.
            if (!_svc.LicensedOrSay("export a report"))
            {
                return;
            }
            try
            {
                (SetResult shown, RunRecord record) = HistoryView.Reopen(_svc.History, _svc.Draft.SavedCopy(),
                    SelectedSetName, run.Stamp);

                // The suggested name joins the set name, made file-safe, with the run's local time
                // as yyyyMMdd-HHmm.
                using var dialog = new SaveFileDialog
                {
                    Title = "Export this check as HTML",
                    FileName = "ServerParity-" + FileNames.Safe(SelectedSetName) + "-" + record.TimeUtc.ToLocalTime().ToString("yyyyMMdd-HHmm") + ".html",
                    Filter = "HTML report (*.html)|*.html",
                    DefaultExt = "html",
                    AddExtension = true,
                    OverwritePrompt = true,
                };
                // Cancelling the dialog writes nothing and sets no status.
                if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
                {
                    return;
                }
                // Written as UTF-8 without a byte order mark.
                File.WriteAllText(dialog.FileName, Core.Reporting.ReportBuilder.BuildHtml(shown, run.Delta), new UTF8Encoding(false));
                _svc.SetStatus("Saved " + Path.GetFileName(dialog.FileName) + ".", StatusKind.Good);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException || ex is JsonException)
            {
                // Only these four exception kinds are shown in a message box; others are not
                // caught here.
                _ = MessageBox.Show(FindForm(), "The report could not be written:\n\n" + ex.Message, "ServerParity", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Detached so the services no longer call into this panel once it is disposed.
                _svc.SettingsEdited -= RefreshSets;
                _svc.SettingsReplaced -= RefreshSets;
                _svc.CheckFinished -= OnCheckFinished;
                // Disposing the run grid clears its selection; the changes grid may already be gone.
                _filling = true;
            }
            base.Dispose(disposing);
        }
    }
}
