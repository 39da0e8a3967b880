/*
 * Builds a two-pane editor with the draft's server entries listed on the left and a form for the
 * selected entry on the right. Every control event goes through Edit, CommitName, TypedPassword or
 * ForgetPassword, which change the selected entry in the draft and then raise the settings-edited
 * notification. The _loading flag is held while the panel writes to its own controls (Reload,
 * LoadEditor, RefreshListText, row removal), so those writes are not recorded as user edits.
 * Reload rebuilds the list whenever the services report replaced settings, and tries to keep the
 * same server selected. Test connection runs the collector on a worker thread under a cancellation
 * source that a newer test or disposal cancels, and it drops any result that no longer matches the
 * selection.
 */
using ServerParity.Core.Collect;
using ServerParity.Core.Config;
using ServerParity.Core.Models;
using ServerParity.Core.ViewModels;
using SOLMEVIO.Tools.WinFormsKit;

namespace ServerParity.UI;

/// <summary>
/// The servers this user has decided to manage: the ones ServerParity reads live and the
/// snapshot files it reads from. Editing happens in a draft; nothing reaches the settings
/// file until "Save settings", and a test never writes anything.
/// </summary>
internal sealed class ServersPanel : UserControl
{
    /// <summary>
    /// Shared services: the settings draft being edited, the collector used for tests, and the
    /// settings events.
    /// </summary>
    private readonly AppServices _svc;
    private readonly ListBox _list;
    private readonly Button _add, _import, _remove;
    private readonly Panel _editor;
    private readonly TextBox _name, _address, _path, _user, _password;
    private readonly RadioButton _computer, _file, _windows, _userPass;
    private readonly Label _passwordState, _addressHint;
    private readonly LinkLabel _forget;
    private readonly Button _browse, _test, _saveScript;
    private readonly WrapLabel _testResult;
    private readonly WrapLabel _help;
    private readonly TableLayoutPanel _form;
    private readonly ToolTip _tips;
    /// <summary>
    /// True while the panel sets control values itself. Edit, CommitName, TypedPassword and the
    /// list selection handler return early while it is set, so these programmatic changes never
    /// reach the entry.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Source for the newest connection test. A later test or Dispose cancels it, and TestAsync
    /// then ignores that test's result.
    /// </summary>
    private CancellationTokenSource? _testCts;

    public ServersPanel(AppServices svc)
    {
        _svc = svc;
        Dock = DockStyle.Fill;
        Padding = new Padding(8);

        _list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        _add = new Button { Text = "Add server", AutoSize = true };
        _import = new Button { Text = "Import snapshot file...", AutoSize = true };
        _remove = new Button { Text = "Remove", AutoSize = true };

        _editor = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(10, 4, 4, 4) };
        _name = new TextBox { Width = 260 };
        _computer = new RadioButton { Text = "A computer (read live from here)", AutoSize = true };
        _file = new RadioButton { Text = "A snapshot file (a saved reading, for example a baseline)", AutoSize = true };
        _address = new TextBox { Width = 260 };
        _addressHint = new Label { AutoSize = true };
        _path = new TextBox { Width = 360 };
        _browse = new Button { Text = "Browse...", AutoSize = true };
        _windows = new RadioButton { Text = "The Windows account that runs ServerParity", AutoSize = true };
        _userPass = new RadioButton { Text = "A user name and password", AutoSize = true };
        _user = new TextBox { Width = 260 };
        _password = new TextBox { Width = 260, UseSystemPasswordChar = true };
        _passwordState = new Label { AutoSize = true, Margin = new Padding(0, 3, 0, 3) };
        _forget = new LinkLabel { Text = "Remove the stored password", AutoSize = true, Visible = false, Margin = new Padding(0, 3, 0, 3) };
        _test = new Button { Text = "Test connection", AutoSize = true };
        _saveScript = new Button { Text = "Save collector script...", AutoSize = true };
        _testResult = new WrapLabel { Dock = DockStyle.Top, Padding = new Padding(0, 6, 0, 0) };
        _help = new WrapLabel { Dock = DockStyle.Top, Padding = new Padding(0, 0, 0, 6) };
        // Captions go in column 0 and inputs in column 1. The column styles below size column 0 to
        // the widest caption and give column 1 the remaining width.
        _form = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            Padding = new Padding(0),
        };
        _tips = new ToolTip();

        // Each Row call appends the next row, so the order of these calls is the top-to-bottom
        // order of the form.
        Row("Name", _name);
        Row(string.Empty, Stack(_computer, _file));
        Row("Address", Stack(_address, _addressHint));
        Row("Snapshot file", Inline(_path, _browse));
        Row("Sign in with", Stack(_windows, _userPass));
        Row("User name", _user);
        Row("Password", Stack(_password, _passwordState, _forget));
        var tests = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, 8, 0, 0) };
        tests.Controls.AddRange(new Control[] { _test, _saveScript });
        Row(string.Empty, tests);
        // Docked controls are laid out in reverse of the order they were added. _help, added last,
        // therefore sits at the top, with the form below it and the test result under the form.
        _editor.Controls.Add(_testResult);
        _editor.Controls.Add(_form);
        _editor.Controls.Add(_help);

        var listPanel = new Panel { Dock = DockStyle.Left, Width = 270, Padding = new Padding(0, 0, 8, 0) };
        var listButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = true, Padding = new Padding(0, 6, 0, 0) };
        listButtons.Controls.AddRange(new Control[] { _add, _import, _remove });
        // The list is added first and docked Fill, so it is laid out last and takes whatever the
        // caption label and the button bar leave free.
        listPanel.Controls.Add(_list);
        listPanel.Controls.Add(new Label
        {
            Text = "Servers",
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(0, 0, 0, 4),
            Font = new Font(SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont, FontStyle.Bold),
        });
        listPanel.Controls.Add(listButtons);

        _form.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        _help.Text = "A server is a computer ServerParity reads (this one, or another over "
            + "PowerShell remoting / WinRM) or a snapshot file. ServerParity only reads: it never "
            + "changes a server. If WinRM is closed on a server, use \"Save collector script...\", "
            + "run the script there, and add its output with \"Import snapshot file...\".";
        ThemeApplier.SetRole(_help, TextRole.Caption);
        _addressHint.Text = "Leave blank to use the name. Use localhost to read this computer.";
        ThemeApplier.SetRole(_addressHint, TextRole.Caption);
        ThemeApplier.SetRole(_passwordState, TextRole.Caption);
        _tips.SetToolTip(_password, "The password is kept encrypted for this Windows user on this computer. It is never shown again.");
        _tips.SetToolTip(_saveScript, "Writes the read-only collector script, to run by hand on a server that ServerParity cannot reach.");

        _add.Click += (_, _) => AddServer();
        _import.Click += (_, _) => ImportSnapshot();
        _remove.Click += (_, _) => RemoveSelected();
        // Reload, RefreshListText and row removal change the selection under _loading, so this
        // handler skips those changes. Those paths call LoadEditor themselves when it is needed.
        _list.SelectedIndexChanged += (_, _) => { if (!_loading) LoadEditor(); };
        // The name is applied on Leave or Enter, not on every keystroke (see CommitName).
        _name.Leave += (_, _) => CommitName();
        // SuppressKeyPress keeps the Enter key from being processed any further once the name has
        // been committed.
        _name.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { CommitName(); e.SuppressKeyPress = true; } };
        // Address and kind both affect the row text (see Item.ToString), so these handlers ask for
        // a list refresh. Path, sign-in and user name do not appear in the row, so theirs do not.
        _address.TextChanged += (_, _) => Edit(e => e.Address = _address.Text.Trim(), refreshList: true);
        _path.TextChanged += (_, _) => Edit(e => e.SnapshotPath = _path.Text.Trim());
        _browse.Click += (_, _) => BrowseSnapshot();
        // A radio button raises CheckedChanged both when it becomes checked and when it becomes
        // unchecked. Only the newly checked button writes to the entry.
        _computer.CheckedChanged += (_, _) => { if (_computer.Checked) Edit(e => e.Kind = ServerKind.Computer, refreshList: true); };
        _file.CheckedChanged += (_, _) => { if (_file.Checked) Edit(e => e.Kind = ServerKind.SnapshotFile, refreshList: true); };
        _windows.CheckedChanged += (_, _) => { if (_windows.Checked) Edit(e => e.SignIn = SignInMode.Windows); };
        _userPass.CheckedChanged += (_, _) => { if (_userPass.Checked) Edit(e => e.SignIn = SignInMode.UserPassword); };
        _user.TextChanged += (_, _) => Edit(e => e.UserName = _user.Text.Trim());
        _password.TextChanged += (_, _) => TypedPassword();
        _forget.LinkClicked += (_, _) => ForgetPassword();
        // Errors from the test are caught inside TestAsync, so this async handler does not let
        // exceptions escape.
        _test.Click += async (_, _) => await TestAsync();
        _saveScript.Click += (_, _) => SaveScript();

        Controls.Add(_editor);
        Controls.Add(listPanel);

        // When the services replace the settings as a whole, the list is rebuilt from the new
        // draft.
        svc.SettingsReplaced += Reload;
        // Laid out once at a working size before Reload can hide the editor: a scrolling panel
        // first shown at the 150-pixel default size throws under Mono.
        Size = new Size(900, 600);
        Reload();
    }

    private void Row(string caption, Control control)
    {
        // RowCount++ yields the old count, which is the index of the new row. The first call gets
        // row 0 and leaves RowCount at 1.
        int row = _form.RowCount++;
        _form.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The caption gets a larger top margin (7) than its control (3), so its text sits lower,
        // level with the text inside the input.
        _form.Controls.Add(new Label { Text = caption, AutoSize = true, Margin = new Padding(0, 7, 14, 3) }, 0, row);
        control.Margin = new Padding(0, 3, 0, 3);
        _form.Controls.Add(control, 1, row);
    }

    /// <summary>
    /// Puts controls in a vertical column without wrapping, with 2 pixels above and below each one.
    /// Row later sets the margin of the returned panel itself, not of its children.
    /// </summary>
    private static FlowLayoutPanel Stack(params Control[] controls)
    {
        var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        foreach (var control in controls)
        {
            control.Margin = new Padding(0, 2, 0, 2);
            panel.Controls.Add(control);
        }

        return panel;
    }

    /// <summary>
    /// Puts controls side by side on one line, with an 8-pixel gap after each one.
    /// </summary>
    private static FlowLayoutPanel Inline(params Control[] controls)
    {
        var panel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        foreach (var control in controls)
        {
            control.Margin = new Padding(0, 0, 8, 0);
            panel.Controls.Add(control);
        }

        return panel;
    }

    /// <summary>
    /// Rows wrap entries taken from the draft, so Edit changes the entry shown in the selected row.
    /// The result is null when nothing is selected.
    /// </summary>
    private ServerEntry? Selected => (_list.SelectedItem as Item)?.Entry;

    public void Reload()
    {
        // The selection is remembered by name because the rebuilt list holds new rows. The name is
        // matched case-insensitively: if "web01" was selected and the new settings hold "WEB01",
        // that row is reselected. If the name is gone, the first row is selected; if the list is
        // empty, nothing is selected and LoadEditor hides the editor.
        string? keep = Selected?.Name;
        _loading = true;
        try
        {
            _list.Items.Clear();
            foreach (var server in _svc.Draft.Settings.Servers)
            {
                _list.Items.Add(new Item(server));
            }

            int index = keep is null ? -1 : _svc.Draft.Settings.Servers
                .FindIndex(s => string.Equals(s.Name, keep, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                _list.SelectedIndex = index;
            }
            else if (_list.Items.Count > 0)
            {
                _list.SelectedIndex = 0;
            }
        }
        finally
        {
            _loading = false;
        }

        // Called once here, after _loading is cleared, because the selection handler was skipped
        // while the list was rebuilt.
        LoadEditor();
    }

    /// <summary>Updates the label text of the selected row without firing selection events.</summary>
    private void RefreshListText()
    {
        int index = _list.SelectedIndex;
        if (index < 0)
        {
            return;
        }

        _loading = true;
        try
        {
            // Writing the same item back into its slot makes the ListBox read the row text from
            // Item.ToString again.
            _list.Items[index] = _list.Items[index];
        }
        finally
        {
            _loading = false;
        }
    }

    private void AddServer()
    {
        // Applies any pending name to the current entry before the selection moves; otherwise
        // LoadEditor would overwrite the typed text.
        CommitName();
        // The draft supplies the name, derived from "Server".
        var entry = _svc.Draft.AddServer(new ServerEntry { Name = _svc.Draft.NewServerName("Server") });
        _list.Items.Add(new Item(entry));
        // This selection change is not made under _loading, so the handler loads the new entry
        // into the editor. The name text is then selected so the user can type over it.
        _list.SelectedIndex = _list.Items.Count - 1;
        _name.Focus();
        _name.SelectAll();
        _svc.RaiseSettingsEdited();
    }

    private void RemoveSelected()
    {
        var entry = Selected;
        if (entry is null)
        {
            return;
        }

        // Removing a server also takes it out of any server set, so say where else it is used.
        var used = _svc.Draft.Settings.Sets
            .Where(s => s.Members.Any(m => string.Equals(m?.Trim(), entry.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
            .Select(s => s.Name)
            .ToList();
        string extra = used.Count > 0 ? "\n\nIt is also taken out of: " + string.Join(", ", used) + "." : string.Empty;
        // Button2 is the default button, so pressing Enter cancels the removal.
        DialogResult confirm = MessageBox.Show(FindForm(),
            "Remove '" + entry.Name + "' from ServerParity?\n\nThe server itself is not touched; its stored password is forgotten." + extra,
            "ServerParity", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
        if (confirm != DialogResult.OK)
        {
            return;
        }

        // The index is read before removal so the next selection stays in the same place. With
        // rows 0 to 3, removing row 3 selects Math.Min(3, 2) = row 2, and removing row 1 selects
        // the new row 1.
        int index = _list.SelectedIndex;
        _svc.Draft.RemoveServer(entry);
        _loading = true;
        try
        {
            // Removed under _loading so the ListBox's own change of selection does not load the
            // editor partway through.
            _list.Items.RemoveAt(index);
        }
        finally
        {
            _loading = false;
        }

        if (_list.Items.Count > 0)
        {
            _list.SelectedIndex = Math.Min(index, _list.Items.Count - 1);
        }

        // Called even after the selection change above, for the case where the list is now empty
        // and no selection event is raised.
        LoadEditor();
        _svc.RaiseSettingsEdited();
    }

    private void LoadEditor()
    {
        var entry = Selected;
        _loading = true;
        try
        {
            // With nothing selected the editor is hidden and Remove is disabled. The return below
            // still clears _loading through the finally block.
            _editor.Visible = entry is not null;
            _remove.Enabled = entry is not null;
            _testResult.Text = string.Empty;
            if (entry is null)
            {
                return;
            }

            _name.Text = entry.Name;
            // Both radio buttons of each pair are set so that neither keeps a value left over from
            // the previously selected entry.
            _computer.Checked = entry.Kind == ServerKind.Computer;
            _file.Checked = entry.Kind == ServerKind.SnapshotFile;
            _address.Text = entry.Address;
            _path.Text = entry.SnapshotPath ?? string.Empty;
            _windows.Checked = entry.SignIn == SignInMode.Windows;
            _userPass.Checked = entry.SignIn == SignInMode.UserPassword;
            _user.Text = entry.UserName ?? string.Empty;
            // The password box always starts empty; a stored password is reported only by
            // ShowPasswordState.
            _password.Text = string.Empty;
            ApplyEnabled();
            ShowPasswordState();
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>Grey out what does not apply to the selected kind or sign-in mode.</summary>
    private void ApplyEnabled()
    {
        // A computer entry enables address and sign-in and disables the snapshot path and Browse;
        // a snapshot file does the reverse. User name and password are enabled only for a computer
        // that signs in with a user name and password. A snapshot-file entry keeps its sign-in
        // values, but they are greyed out.
        bool computer = _computer.Checked;
        _address.Enabled = computer;
        _windows.Enabled = _userPass.Enabled = computer;
        bool typed = computer && _userPass.Checked;
        _user.Enabled = _password.Enabled = typed;
        _path.Enabled = _browse.Enabled = !computer;
        _saveScript.Enabled = true;
    }

    private void ShowPasswordState()
    {
        var entry = Selected;
        if (entry is null)
        {
            _passwordState.Text = string.Empty;
            _forget.Visible = false;
            return;
        }

        // The draft looks up stored passwords by server name. The forget link is shown only when a
        // password is stored and the entry signs in with a user name and password.
        bool saved = _svc.Draft.HasPassword(entry.Name);
        _passwordState.Text = saved
            ? "A password is stored (it is never shown). Type a new one to replace it."
            : "No password is stored yet.";
        _forget.Visible = saved && entry.SignIn == SignInMode.UserPassword;
    }

    private void Edit(Action<ServerEntry> change, bool refreshList = false)
    {
        // Ignored while the panel is loading values or when no row is selected.
        if (_loading || Selected is not { } entry)
        {
            return;
        }

        change(entry);
        // The enabled state and the password notice are refreshed after every change, because kind
        // and sign-in mode both affect them.
        ApplyEnabled();
        if (refreshList)
        {
            RefreshListText();
        }

        ShowPasswordState();
        _svc.RaiseSettingsEdited();
    }

    /// <summary>
    /// Applies the typed name when the box is left or Enter is pressed, so a half-typed name is
    /// never rejected for being a duplicate. A rejected name is reverted immediately.
    /// </summary>
    public void CommitName()
    {
        if (_loading || Selected is not { } entry)
        {
            return;
        }

        // The comparison is trimmed and case-sensitive, so a case-only change such as "web01" to
        // "Web01" still goes to RenameServer.
        string typed = _name.Text.Trim();
        if (typed == entry.Name)
        {
            return;
        }

        if (!_svc.Draft.RenameServer(entry, typed, out string error))
        {
            MessageBox.Show(FindForm(), error, "ServerParity", MessageBoxButtons.OK, MessageBoxIcon.Information);
            _name.Text = entry.Name; // keep the typed text out of the entry until it is acceptable
            return;
        }

        RefreshListText();
        _svc.RaiseSettingsEdited();
    }

    private void TypedPassword()
    {
        // Empty text is ignored, so clearing the box, as LoadEditor does, never removes a stored
        // password; only the forget link does that. Each keystroke stores the whole current text,
        // so the last value typed is the one kept.
        if (_loading || Selected is not { } entry || _password.Text.Length == 0)
        {
            return;
        }

        _svc.Draft.SetPassword(entry.Name, _password.Text);
        _passwordState.Text = "A new password will be saved when you click Save settings.";
        _forget.Visible = true;
        _svc.RaiseSettingsEdited();
    }

    private void ForgetPassword()
    {
        var entry = Selected;
        if (entry is null)
        {
            return;
        }

        _svc.Draft.ForgetPassword(entry.Name);
        _loading = true;
        try
        {
            // Clears typed text under _loading, which keeps TypedPassword out of the way.
            _password.Text = string.Empty;
        }
        finally
        {
            _loading = false;
        }

        ShowPasswordState();
        _svc.RaiseSettingsEdited();
    }

    private void BrowseSnapshot()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Choose a snapshot file",
            Filter = "Snapshot files (*.json;*.json.gz;*.gz)|*.json;*.json.gz;*.gz|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
        {
            // Setting the text raises TextChanged, which records the path on the entry through
            // Edit.
            _path.Text = dialog.FileName;
        }
    }

    /// <summary>Adds a snapshot file as a server: a saved reading that compares against the rest.</summary>
    private void ImportSnapshot()
    {
        CommitName();
        using var dialog = new OpenFileDialog
        {
            Title = "Import a snapshot file",
            Filter = "Snapshot files (*.json;*.json.gz;*.gz)|*.json;*.json.gz;*.gz|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
        {
            return;
        }

        string? computer;
        try
        {
            // The file is loaded only to read its computer name. Errors of the listed kinds are
            // shown in a message; any other exception is not caught here.
            computer = SnapshotFile.Load(dialog.FileName).Computer;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(FindForm(), "That file cannot be used as a snapshot:\n\n" + ex.Message,
                "ServerParity", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The file name is stripped twice to drop a double extension: "web01.json.gz" becomes
        // "web01.json" and then "web01". "web01.json" also ends as "web01", because the second
        // call finds no extension left.
        string baseName = string.IsNullOrWhiteSpace(computer)
            ? Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(dialog.FileName))
            : computer.Trim();
        string name = baseName;
        int suffix = 2;
        // Adds a counter until the draft finds no server with that name. If "web01" and "web01
        // (2)" both exist, the new entry is named "web01 (3)".
        while (_svc.Draft.Settings.FindServer(name) is not null)
        {
            name = $"{baseName} ({suffix})";
            suffix++;
        }

        var entry = _svc.Draft.AddServer(new ServerEntry { Name = name, Kind = ServerKind.SnapshotFile, SnapshotPath = dialog.FileName });
        _list.Items.Add(new Item(entry));
        // Selecting the row runs LoadEditor, which clears the test result, so the confirmation
        // message has to be written after this line.
        _list.SelectedIndex = _list.Items.Count - 1;
        _svc.RaiseSettingsEdited();
        _testResult.Text = "Added '" + name + "' from the file. Put it in a server set on the Sets tab to compare it.";
        ThemeApplier.SetRole(_testResult, TextRole.Success);
    }

    private void SaveScript()
    {
        using var dialog = new SaveFileDialog
        {
            Title = "Save the collector script",
            FileName = CollectorScripts.CollectorFileName,
            Filter = "PowerShell script (*.ps1)|*.ps1",
            DefaultExt = "ps1",
            AddExtension = true,
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
        {
            return;
        }

        try
        {
            // Errors of the listed kinds are shown in a message rather than in the result label.
            CollectorScripts.SaveCollector(dialog.FileName);
            string fileName = Path.GetFileName(dialog.FileName);
            // Only the file name appears in the command because the script is expected to be run
            // from its own folder on the server.
            _testResult.Text = "Saved " + dialog.FileName + ".\n\nOn the server, in Windows PowerShell (administrator for a complete reading):\n"
                + "    powershell.exe -NoProfile -ExecutionPolicy Bypass -File \".\\" + fileName + "\" | Out-File -Encoding ascii .\\snapshot.json\n"
                + "Then bring snapshot.json back here and click \"Import snapshot file...\". The script only reads; it changes nothing.";
            ThemeApplier.SetRole(_testResult, TextRole.Body);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(FindForm(), "The script could not be saved:\n\n" + ex.Message,
                "ServerParity", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async Task TestAsync()
    {
        // Commits the typed name first so the credential lookup and the test use the entry's
        // current name.
        CommitName();
        var entry = Selected;
        if (entry is null)
        {
            return;
        }

        // If the draft reports a problem with the credential, that text is shown and no connection
        // is attempted.
        var (credential, problem) = _svc.Draft.CredentialFor(entry);
        if (problem is not null)
        {
            ShowTest(false, problem);
            return;
        }

        _test.Enabled = false;
        _testResult.Text = "Testing... (reads only the operating system, up to 30 seconds)";
        ThemeApplier.SetRole(_testResult, TextRole.Caption);
        // Cancels any earlier test still running; that test's continuation then sees cancellation
        // and discards its result.
        _testCts?.Cancel();
        var cts = _testCts = new CancellationTokenSource();
        try
        {
            // Task.Run keeps the collector call off the UI thread, and the await resumes on the UI
            // thread, so the controls can be updated afterwards.
            ServerReadResult result = await Task.Run(() => _svc.Collector.TestConnectionAsync(entry, credential, cts.Token));
            // The panel may have been disposed while the test ran, a newer test started, or another
            // server been selected. In each case this result is no longer wanted.
            if (IsDisposed || cts.IsCancellationRequested || !ReferenceEquals(Selected, entry))
            {
                return;
            }

            (bool ok, string text) = ConnectionTest.Describe(result, entry);
            ShowTest(ok, text);
        }
        catch (OperationCanceledException)
        {
            // A newer test (or leaving the panel) replaced this one.
        }
        catch (Exception ex)
        {
            // Unexpected failures are logged with the server name and shown as an error, instead
            // of escaping the click handler.
            Serilog.Log.Error(ex, "Test connection to {Server} failed unexpectedly", entry.Name);
            ShowTest(false, "The test failed unexpectedly: " + ex.Message + " The error was reported to SOLMEVIO.");
        }
        finally
        {
            // The button is re-enabled on every path, unless the panel has already been disposed.
            if (!IsDisposed)
            {
                _test.Enabled = true;
            }
        }
    }

    private void ShowTest(bool ok, string text)
    {
        _testResult.Text = text;
        ThemeApplier.SetRole(_testResult, ok ? TextRole.Success : TextRole.Error);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unsubscribing stops the services from calling Reload on a disposed panel, and
            // cancelling makes a running test drop its result.
            _svc.SettingsReplaced -= Reload;
            _testCts?.Cancel();
            _tips.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// A list row. The ListBox shows each row's ToString and can read the text again through
    /// RefreshListText.
    /// </summary>
    private sealed class Item
    {
        public Item(ServerEntry entry) => Entry = entry;

        public ServerEntry Entry { get; }

        public override string ToString()
        {
            if (Entry.Kind == ServerKind.SnapshotFile)
            {
                return Entry.Name + "   (snapshot file)";
            }

            // The address is shown only when it is set and differs from the name after trimming,
            // ignoring case. Name "web01" with address "host7" shows "web01   (host7)"; address "
            // WEB01 " shows just "web01".
            return string.IsNullOrWhiteSpace(Entry.Address) || string.Equals(Entry.Address.Trim(), Entry.Name.Trim(), StringComparison.OrdinalIgnoreCase)
                ? Entry.Name
                : Entry.Name + "   (" + Entry.Address.Trim() + ")";
        }
    }
}
