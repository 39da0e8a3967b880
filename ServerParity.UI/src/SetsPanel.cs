/*
 * Edits the server sets held in the shared draft settings. The left list picks a set, and the form
 * on the right shows that set's name, members, reference, categories, ignore rules, never-report
 * entries and automatic-check interval. Each user edit writes straight into the selected set
 * object and then raises the service's settings-edited event. Two flags prevent loops: _loading
 * mutes the change handlers while code fills the controls, and _raising makes OnOtherEdit skip the
 * echo of this panel's own event. The license limit only marks sets in the list and warns on add;
 * it never blocks an edit.
 */
using SOLMEVIO.Tools.WinFormsKit;
using ServerParity.Core.Compare;
using ServerParity.Core.Config;
using ServerParity.Core.Licensing;
using ServerParity.Core.Models;
using ServerParity.Core.ViewModels;

namespace ServerParity.UI;

/// <summary>
/// Server sets: several server pairs, each with its own comparison settings and its own ignore rules.
/// </summary>
internal sealed class SetsPanel : UserControl
{
	/// <summary>
	/// Sits at index 0 of _reference. Choosing it stores an empty Reference.
	/// </summary>
	private const string AutomaticReference = "(automatic: the first server that was read)";
	/// <summary>
	/// Index 0 of _neverCategory, which AddNever stores as "*". Category i of Categories.All
	/// therefore sits at combo index i + 1.
	/// </summary>
	private const string AnyCategory = "(any category)";

	private readonly AppServices _svc;
	private readonly ListBox _list;
	private readonly Button _add;
	private readonly Button _remove;
	private readonly Label _coverage;
	private readonly Panel _editor;
	private readonly TableLayoutPanel _form;

	private readonly TextBox _name;
	private readonly CheckedListBox _members;
	private readonly ComboBox _reference;
	private readonly CheckedListBox _categories;
	private readonly CheckBox _roots;
	private readonly TextBox _rules;
	private readonly Label _rulesProblem;
	private readonly CheckBox _useDefaults;
	private readonly ListBox _never;
	private readonly ComboBox _neverServer;
	private readonly ComboBox _neverCategory;
	private readonly TextBox _neverKey;
	private readonly Button _neverAdd;
	private readonly Button _neverRemove;
	private readonly CheckBox _auto;
	private readonly NumericUpDown _hours;
	private readonly DimLabel _hoursLabel;
	private readonly TextBox _defaultRules;
	private readonly Label _defaultProblem;
	private readonly Button _restoreDefaults;

	/// <summary>
	/// True while controls are filled from settings, so handlers neither write those programmatic
	/// changes back nor raise the event.
	/// </summary>
	private bool _loading;
	/// <summary>
	/// True only inside Raise, so OnOtherEdit can ignore the event this panel caused.
	/// </summary>
	private bool _raising;
	/// <summary>
	/// The servers with a non-blank name, in the same order as the _members items, rebuilt by
	/// LoadEditor.
	/// </summary>
	private readonly List<ServerEntry> _memberOrder = [];

	public SetsPanel(AppServices svc)
	{
		_svc = svc;
		Dock = DockStyle.Fill;
		Padding = new Padding(8);

		_list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
		_add = new Button { Text = "Add server set", AutoSize = true };
		_remove = new Button { Text = "Remove", AutoSize = true };
		_coverage = new Label { Dock = DockStyle.Bottom, AutoSize = false, Height = 50 };
		ThemeApplier.SetRole(_coverage, TextRole.Secondary);

		Panel left = new() { Dock = DockStyle.Left, Width = 270, Padding = new Padding(0, 0, 8, 0) };
		FlowLayoutPanel leftButtons = new()
		{
			Dock = DockStyle.Bottom,
			AutoSize = true,
			WrapContents = true,
			Padding = new Padding(0, 6, 0, 0),
		};
		leftButtons.Controls.AddRange([_add, _remove]);
		left.Controls.Add(_list);
		left.Controls.Add(new Label
		{
			Text = "Server sets",
			Dock = DockStyle.Top,
			AutoSize = true,
			Padding = new Padding(0, 0, 0, 4),
			Font = new Font(SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont, FontStyle.Bold),
		});
		left.Controls.Add(leftButtons);
		left.Controls.Add(_coverage);

		_form = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
		_form.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		_form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

		_name = new TextBox { Width = 300 };
		_members = new CheckedListBox { Width = 300, Height = 92, CheckOnClick = true, IntegralHeight = false };
		_reference = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
		_categories = new CheckedListBox { Width = 340, Height = 150, CheckOnClick = true, IntegralHeight = false };
		_roots = new CheckBox { Text = "Also read the Root and CA certificate stores (long lists, usually equal)", AutoSize = true };
		_rules = new TextBox { Width = 440, Height = 84, Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };
		_rulesProblem = new Label { AutoSize = true, MaximumSize = new Size(560, 0) };
		_useDefaults = new CheckBox { Text = "Also use the default ignore rules (below)", AutoSize = true };
		_never = new ListBox { Width = 440, Height = 70, IntegralHeight = false };
		_neverServer = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
		_neverCategory = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
		_neverKey = new TextBox { Width = 120 };
		_neverAdd = new Button { Text = "Add", AutoSize = true };
		_neverRemove = new Button { Text = "Remove selected", AutoSize = true };
		_auto = new CheckBox { Text = "Check this set automatically while ServerParity is open, every", AutoSize = true };
		_hours = new NumericUpDown { Minimum = 1, Maximum = 168, Value = 24, Width = 60 };
		_hoursLabel = new DimLabel { Text = "hours", AutoSize = true, Margin = new Padding(4, 6, 0, 0) };
		_defaultRules = new TextBox { Width = 440, Height = 70, Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };
		_defaultProblem = new Label { AutoSize = true, MaximumSize = new Size(560, 0) };
		_restoreDefaults = new Button { Text = "Restore the shipped defaults", AutoSize = true };

		// Items are added in Categories.All order, so a checkbox index is a category index.
		// LoadEditor and OnCategoryCheck both rely on this.
		foreach (CategoryInfo category in Categories.All) _categories.Items.Add(category.Title, true);
		_neverCategory.Items.Add(AnyCategory);
		foreach (CategoryInfo category in Categories.All) _neverCategory.Items.Add(category.Title);
		_neverCategory.SelectedIndex = 0;
		// A key of "*" matches every item.
		_neverKey.Text = "*";

		Row("Name", Stack(_name, Note("A set's history is kept under its name: renaming a set starts a new history.")));
		Row("Servers in the set", Stack(_members, Note("Tick two or more servers that should be identical. Add servers on the Servers tab.")));
		Row("Reference server", Stack(_reference, Note("Differences are described from this server's point of view. The grid always shows every server.")));
		Row("What to compare", Stack(_categories, _roots));
		Row("Ignore rules", Stack(_rules, _rulesProblem, Note("One rule per line. Category:Item ignores an item (Service:Google*); Category:Item:Property ignores one property (Service:*:State). * and ? match any text.")));
		Row("", _useDefaults);
		Row("Never report", Stack(_never, NeverEditor(), Note("\"This server is expected not to have it\": a missing item on that server is not a difference.")));
		Row("Automatic check", Inline(_auto, _hours, _hoursLabel));
		Row("Default ignore rules", Stack(_defaultRules, _defaultProblem, _restoreDefaults, Note("Shipped on, editable; used by every set that ticks \"Also use the default ignore rules\". A service's running state is compared.")));

		_editor = new Panel { Dock = DockStyle.Fill };
		_editor.AutoScroll = true;
		_editor.Padding = new Padding(10, 4, 4, 4);
		_editor.Controls.Add(_form);

		Controls.Add(_editor);
		Controls.Add(left);

		_add.Click += (_, _) => AddSet();
		_remove.Click += (_, _) => RemoveSelected();
		// Selection changes made inside RebuildList happen under _loading. Its callers call
		// LoadEditor themselves.
		_list.SelectedIndexChanged += (_, _) => { if (!_loading) LoadEditor(); };

		// The name is committed on leaving the box or pressing Enter, not on each keystroke,
		// because CommitName rejects empty and duplicate names with a message and rebuilds the
		// list.
		_name.Leave += (_, _) => CommitName();
		_name.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { CommitName(); e.SuppressKeyPress = true; } };
		_members.ItemCheck += (_, e) => OnMemberCheck(e);
		// Index 0 is the automatic entry and is stored as ""; any other index stores the member
		// name shown.
		_reference.SelectionChangeCommitted += (_, _) => Edit(s => s.Reference = _reference.SelectedIndex > 0 ? _reference.SelectedItem as string ?? "" : "");
		_categories.ItemCheck += (_, e) => OnCategoryCheck(e);
		_roots.CheckedChanged += (_, _) => Edit(s => s.IncludeRootCertificates = _roots.Checked);
		// Every trimmed non-blank line is stored even when one fails to parse; the label reports
		// only the first problem.
		_rules.TextChanged += (_, _) => Edit(s => s.IgnoreRules = Lines(_rules.Text), () => ShowRuleProblem(_rules.Text, _rulesProblem));
		_useDefaults.CheckedChanged += (_, _) => Edit(s => s.UseDefaultIgnores = _useDefaults.Checked);

		_neverAdd.Click += (_, _) => AddNever();
		_neverRemove.Click += (_, _) => RemoveNever();

		// Unticking stores 0, which LoadEditor reads as off; ticking stores the spinner's current
		// value.
		_auto.CheckedChanged += (_, _) =>
		{
			Edit(s => s.AutoCheckHours = _auto.Checked ? (int)_hours.Value : 0);
			UpdateAutoEnabled();
		};
		// Spinner changes are saved only while the check box is ticked, so an interval is not
		// stored for a set whose automatic check is off.
		_hours.ValueChanged += (_, _) => Edit(s => { if (_auto.Checked) s.AutoCheckHours = (int)_hours.Value; });

		// The default rules belong to the whole settings rather than to a set. They are therefore
		// written without Edit and stay editable when no set is selected.
		_defaultRules.TextChanged += (_, _) =>
		{
			if (_loading) return;
			_svc.Draft.Settings.DefaultIgnoreRules = Lines(_defaultRules.Text);
			ShowRuleProblem(_defaultRules.Text, _defaultProblem);
			Raise();
		};
		// Setting Text fires the TextChanged handler above, which stores the restored rules and
		// raises the event.
		_restoreDefaults.Click += (_, _) => _defaultRules.Text = string.Join(Environment.NewLine, DefaultIgnores.Rules);

		// Both subscriptions are removed again in Dispose.
		_svc.SettingsReplaced += Reload;
		_svc.SettingsEdited += OnOtherEdit;
		Reload();
	}

	private void Row(string caption, Control control)
	{
		// RowCount++ yields the old count, so each call appends one auto-sized row with the
		// caption in column 0 and the control in column 1.
		int row = _form.RowCount++;
		_form.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		_form.Controls.Add(new Label { Text = caption, AutoSize = true, Margin = new Padding(0, 7, 14, 3) }, 0, row);
		control.Margin = new Padding(0, 3, 0, 8);
		_form.Controls.Add(control, 1, row);
	}

	/// <summary>
	/// Lays controls top to bottom without wrapping and overwrites each child's margin.
	/// </summary>
	private static FlowLayoutPanel Stack(params Control[] controls)
	{
		FlowLayoutPanel panel = new() { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(0) };
		foreach (Control c in controls)
		{
			c.Margin = new Padding(0, 2, 0, 2);
			panel.Controls.Add(c);
		}
		return panel;
	}

	private static FlowLayoutPanel Inline(params Control[] controls)
	{
		FlowLayoutPanel panel = new() { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
		foreach (Control c in controls)
		{
			c.Margin = new Padding(0, 2, 6, 2);
			panel.Controls.Add(c);
		}
		return panel;
	}

	private static Label Note(string text)
	{
		Label label = new() { Text = text, AutoSize = true, MaximumSize = new Size(560, 0) };
		ThemeApplier.SetRole(label, TextRole.Secondary);
		return label;
	}

	private Control NeverEditor()
	{
		FlowLayoutPanel row = Inline(_neverServer, _neverCategory, _neverKey, _neverAdd);
		FlowLayoutPanel toolbar = Inline(_neverRemove);
		return Stack(row, toolbar);
	}

	/// <summary>
	/// Accepts any newline style, trims each line and drops blank ones. For example, "a\r\n\r\n  b
	/// " gives ["a", "b"].
	/// </summary>
	private static List<string> Lines(string text) =>
		text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None)
			.Select(l => l.Trim()).Where(l => l.Length > 0).ToList();

	/// <summary>
	/// Stops at the first line whose parse reports a problem and shows that text. Text with no
	/// problem leaves the label empty.
	/// </summary>
	private static void ShowRuleProblem(string text, Label target)
	{
		string? problem = null;
		foreach (string line in Lines(text)) { IgnoreRule.Parse(line, out problem); if (problem != null) break; }
		target.Text = problem ?? "";
		if (problem != null) ThemeApplier.SetRole(target, TextRole.Negative);
	}

	private ServerSetSettings? Selected => (_list.SelectedItem as Item)?.Set;

	/// <summary>
	/// If the license lookup throws, Unlimited is used, so every set counts as covered and no
	/// warning appears.
	/// </summary>
	private int Limit()
	{
		try { return ServerParityLicense.CurrentSetLimit(); }
		catch (Exception) { return ServerParityLicense.Unlimited; }
	}

	/// <summary>
	/// Recreates every entry in list order and marks sets at an index at or past the limit. With a
	/// limit of 2 and three sets, only the third gets the suffix. It reselects select if it is
	/// still in the list, otherwise the first set. This runs under _loading, so callers must call
	/// LoadEditor.
	/// </summary>
	private void RebuildList(ServerSetSettings? select)
	{
		int limit = Limit();
		List<ServerSetSettings> sets = _svc.Draft.Settings.Sets;
		_loading = true;
		try
		{
			_list.Items.Clear();
			for (int i = 0; i < sets.Count; i++)
			{
				bool covered = i < limit;
				_list.Items.Add(new Item(sets[i], covered ? "" : "   (not covered by the license)"));
			}
			int index = select == null ? -1 : sets.IndexOf(select);
			if (index >= 0) _list.SelectedIndex = index;
			else if (_list.Items.Count > 0) _list.SelectedIndex = 0;
		}
		finally { _loading = false; }

		_coverage.Text = SetCoverage.Describe(_svc.Draft.Settings, limit);
	}

	/// <summary>
	/// Keeps the same set selected if that object is still in the settings, otherwise the first
	/// set, then refills the form.
	/// </summary>
	public void Reload()
	{
		ServerSetSettings? keep = Selected;
		RebuildList(keep);
		LoadEditor();
	}

	/// <summary>
	/// Behaves like Reload but skips events raised by this panel, whose edits are already on
	/// screen.
	/// </summary>
	private void OnOtherEdit()
	{
		if (_raising) return;
		ServerSetSettings? keep = Selected;
		RebuildList(keep);
		LoadEditor();
	}

	/// <summary>
	/// The flag is reset in finally, so a throwing handler cannot leave OnOtherEdit muted.
	/// </summary>
	private void Raise()
	{
		_raising = true;
		try { _svc.RaiseSettingsEdited(); }
		finally { _raising = false; }
	}

	/// <summary>
	/// A name typed but not yet committed is saved to the old set before the selection moves. The
	/// new set is kept even when it exceeds the license; the message only informs.
	/// </summary>
	private void AddSet()
	{
		CommitName();
		ServerSetSettings set = new() { Name = _svc.Draft.NewSetName("Server set") };
		_svc.Draft.Settings.Sets.Add(set);
		RebuildList(set);
		LoadEditor();
		_name.Focus();
		_name.SelectAll();
		Raise();

		int limit = Limit();
		// With a limit of 3, adding a fourth set gives 4 > 3 and shows the message.
		if (_svc.Draft.Settings.Sets.Count > limit)
			MessageBox.Show(FindForm(), ServerParityLicense.NotCoveredMessage(limit),
				"ServerParity", MessageBoxButtons.OK, MessageBoxIcon.Information);
	}

	/// <summary>
	/// The confirmation defaults to Cancel. After removal, the first remaining set is selected.
	/// </summary>
	private void RemoveSelected()
	{
		ServerSetSettings? set = Selected;
		if (set == null) return;
		DialogResult answer = MessageBox.Show(FindForm(),
			"Remove the server set '" + set.Name + "'?\n\nThe servers stay in the server list. " +
			"Its stored history stays on disk until it ages out.",
			"ServerParity", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
		if (answer != DialogResult.OK) return;

		_svc.Draft.Settings.Sets.Remove(set);
		RebuildList(null);
		LoadEditor();
		Raise();
	}

	/// <summary>
	/// Loads the default rules even with no set selected. With no set, it disables the set controls
	/// and clears the name, rules and never list. A member is ticked when the set lists that
	/// server's name, ignoring case and surrounding spaces.
	/// </summary>
	private void LoadEditor()
	{
		ServerSetSettings? set = Selected;
		_loading = true;
		try
		{
			_form.Visible = true;

			bool any = set != null;
			_remove.Enabled = any;
			SetGroupEnabled(any);

			ServerParitySettings settings = _svc.Draft.Settings;

			_defaultRules.Text = string.Join(Environment.NewLine, settings.DefaultIgnoreRules);
			ShowRuleProblem(_defaultRules.Text, _defaultProblem);

			_memberOrder.Clear();
			_members.Items.Clear();
			_neverServer.Items.Clear();

			if (set == null)
			{
				_name.Text = "";
				_rules.Text = "";
				_never.Items.Clear();
				return;
			}

			_name.Text = set.Name;
			foreach (ServerEntry entry in settings.Servers.Where(s => !string.IsNullOrWhiteSpace(s.Name)))
			{
				_memberOrder.Add(entry);
				_members.Items.Add(entry.Name.Trim(), set.Members.Any(m => string.Equals(m?.Trim(), entry.Name.Trim(), StringComparison.OrdinalIgnoreCase)));
			}
			FillReferenceAndNever(set);

			// Unknown stored names are dropped, and an empty result ticks every category. For
			// example, [] or only unknown names tick all, while a single known name ticks just
			// that one.
			HashSet<string?> chosen = set.Categories.Select(Categories.Canonical).Where(c => c != null).ToHashSet(StringComparer.OrdinalIgnoreCase);
			for (int i = 0; i < Categories.All.Count; i++)
				_categories.SetItemChecked(i, chosen.Count == 0 || chosen.Contains(Categories.All[i].Name));

			_roots.Checked = set.IncludeRootCertificates;
			_rules.Text = string.Join(Environment.NewLine, set.IgnoreRules);
			ShowRuleProblem(_rules.Text, _rulesProblem);
			_useDefaults.Checked = set.UseDefaultIgnores;
			RefreshNever(set);

			// AutoCheckHours of 0 or less means off and leaves the spinner as it was. Larger
			// values are shown clamped to 1–168, so 500 shows 168, though the stored value stays
			// 500 until edited.
			_auto.Checked = set.AutoCheckHours > 0;
			if (set.AutoCheckHours > 0) _hours.Value = Math.Clamp(set.AutoCheckHours, (int)_hours.Minimum, (int)_hours.Maximum);
			UpdateAutoEnabled();
		}
		finally { _loading = false; }
	}

	/// <summary>
	/// The default-rule controls are left out, so they stay usable with no set selected.
	/// </summary>
	private void SetGroupEnabled(bool enabled)
	{
		foreach (Control c in new Control[] { _name, _members, _reference, _categories, _roots, _rules,
			_useDefaults, _never, _neverServer, _neverCategory, _neverKey, _neverAdd, _neverRemove, _auto, _hours })
			c.Enabled = enabled;
	}

	/// <summary>
	/// The Reference and Never server lists offer only the set's members.
	/// </summary>
	private void FillReferenceAndNever(ServerSetSettings set)
	{
		// Offers the set's own trimmed members, including names that are no longer in the server
		// list.
		List<string> members = set.Members.Select(m => m?.Trim() ?? "").Where(m => m.Length > 0).ToList();

		_reference.Items.Clear();
		_reference.Items.Add(AutomaticReference);
		foreach (string m in members) _reference.Items.Add(m);
		// If the stored reference is not among the members, IndexOf("") gives -1 and the automatic
		// entry is shown. The stored value is left unchanged.
		int at = string.IsNullOrWhiteSpace(set.Reference)
			? 0
			: _reference.Items.IndexOf(members.FirstOrDefault(m => string.Equals(m, set.Reference.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "");
		_reference.SelectedIndex = at >= 0 ? at : 0;

		// Keeps the previously chosen server across refills; if it is gone, the first member is
		// chosen.
		string? keep = _neverServer.SelectedItem as string;
		_neverServer.Items.Clear();
		foreach (string m in members) _neverServer.Items.Add(m);
		if (_neverServer.Items.Count > 0)
		{
			int k = keep != null ? _neverServer.Items.IndexOf(keep) : 0;
			_neverServer.SelectedIndex = Math.Max(0, k);
		}
	}

	/// <summary>
	/// Entries are listed in NeverReport order, so RemoveNever can use the list index as the entry
	/// index.
	/// </summary>
	private void RefreshNever(ServerSetSettings set)
	{
		_never.Items.Clear();
		foreach (NeverReportEntry entry in set.NeverReport) _never.Items.Add(IgnoreActions.NeverReportText(entry));
	}

	/// <summary>
	/// The hours spinner is enabled only when automatic checking is ticked and a set is selected.
	/// Invalidate repaints the label with its new state.
	/// </summary>
	private void UpdateAutoEnabled()
	{
		_hours.Enabled = _auto.Checked && Selected != null;
		_hoursLabel.Enabled = _hours.Enabled;
		_hoursLabel.Invalidate();
	}

	/// <summary>
	/// The shared path for simple edits. It does nothing while loading or with no set, and
	/// otherwise applies the change, runs the optional follow-up, then raises the event.
	/// </summary>
	private void Edit(Action<ServerSetSettings> change, Action? then = null)
	{
		if (_loading) return;
		ServerSetSettings? set = Selected;
		if (set == null) return;
		change(set);
		then?.Invoke();
		Raise();
	}

	/// <summary>
	/// An unchanged name does nothing. An empty name, or one matching another set ignoring case and
	/// spaces, is refused and the box is reset. A change of case alone is accepted, since the set
	/// is excluded from the duplicate check.
	/// </summary>
	private void CommitName()
	{
		if (_loading) return;
		ServerSetSettings? set = Selected;
		if (set == null) return;
		string typed = _name.Text.Trim();
		if (typed == set.Name) return;
		if (typed.Length == 0 || _svc.Draft.Settings.Sets.Any(s => !ReferenceEquals(s, set) && string.Equals(s.Name?.Trim(), typed, StringComparison.OrdinalIgnoreCase)))
		{
			MessageBox.Show(FindForm(), typed.Length == 0 ? "A server set needs a name." : ("There is already a server set named '" + typed + "'."),
				"ServerParity", MessageBoxButtons.OK, MessageBoxIcon.Information);
			_name.Text = set.Name;
			return;
		}
		set.Name = typed;
		RebuildList(set);
		Raise();
	}

	/// <summary>
	/// ItemCheck fires before the tick changes, so e.NewValue holds the new state. Unticking
	/// removes every matching entry, clears the reference if it pointed at that server and drops
	/// that server's never-report entries, so no setting names a non-member.
	/// </summary>
	private void OnMemberCheck(ItemCheckEventArgs e)
	{
		if (_loading) return;
		ServerSetSettings? set = Selected;
		if (set == null || e.Index < 0 || e.Index >= _members.Items.Count) return;
		string name = (string)_members.Items[e.Index];
		if (e.NewValue == CheckState.Checked)
		{
			if (!set.Members.Any(m => string.Equals(m?.Trim(), name, StringComparison.OrdinalIgnoreCase))) set.Members.Add(name);
		}
		else
		{
			set.Members.RemoveAll(m => string.Equals(m?.Trim(), name, StringComparison.OrdinalIgnoreCase));
			if (string.Equals(set.Reference?.Trim(), name, StringComparison.OrdinalIgnoreCase)) set.Reference = "";
			set.NeverReport.RemoveAll(n => string.Equals(n.Server?.Trim(), name, StringComparison.OrdinalIgnoreCase));
		}
		_loading = true;
		try { FillReferenceAndNever(set); RefreshNever(set); }
		finally { _loading = false; }
		Raise();
	}

	private void OnCategoryCheck(ItemCheckEventArgs e)
	{
		if (_loading) return;
		ServerSetSettings? set = Selected;
		if (set == null) return;
		// Counts the ticks as they will be after this change. Unticking the last category is
		// undone by forcing NewValue back to Checked, so at least one category stays ticked.
		int checkedAfter = Enumerable.Range(0, _categories.Items.Count).Count(i => i == e.Index ? e.NewValue == CheckState.Checked : _categories.GetItemChecked(i));
		if (checkedAfter == 0) { e.NewValue = CheckState.Checked; return; }
		List<string> ticked = Enumerable.Range(0, _categories.Items.Count)
			.Where(i => i == e.Index ? e.NewValue == CheckState.Checked : _categories.GetItemChecked(i))
			.Select(i => Categories.All[i].Name).ToList();
		// All ticked is stored as an empty list, which LoadEditor reads as every category. With
		// five categories, five ticks give [] and four ticks give those four names.
		set.Categories = ticked.Count == Categories.All.Count ? new List<string>() : ticked;
		Raise();
	}

	/// <summary>
	/// Needs a member chosen as the server. A blank key becomes "*". An entry already present with
	/// the same server (ignoring case) and the exact same category and key is not added twice.
	/// </summary>
	private void AddNever()
	{
		ServerSetSettings? set = Selected;
		if (set == null || _neverServer.SelectedItem is not string server) return;
		string key = string.IsNullOrWhiteSpace(_neverKey.Text) ? "*" : _neverKey.Text.Trim();
		string category = _neverCategory.SelectedIndex <= 0 ? "*" : Categories.All[_neverCategory.SelectedIndex - 1].Name;
		if (set.NeverReport.Any(n => string.Equals(n.Server, server, StringComparison.OrdinalIgnoreCase) && n.Category == category && n.KeyGlob == key)) return;
		set.NeverReport.Add(new NeverReportEntry { Server = server, Category = category, KeyGlob = key });
		RefreshNever(set);
		Raise();
	}

	/// <summary>
	/// An index outside NeverReport is ignored.
	/// </summary>
	private void RemoveNever()
	{
		ServerSetSettings? set = Selected;
		if (set == null || _never.SelectedIndex < 0 || _never.SelectedIndex >= set.NeverReport.Count) return;
		set.NeverReport.RemoveAt(_never.SelectedIndex);
		RefreshNever(set);
		Raise();
	}

	/// <summary>
	/// Unsubscribes so the service stops calling into a disposed panel.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			_svc.SettingsReplaced -= Reload;
			_svc.SettingsEdited -= OnOtherEdit;
		}
		base.Dispose(disposing);
	}

	/// <summary>
	/// List entry wrapping the set object. The ListBox shows ToString, which is the name plus the
	/// license suffix, and Selected reads the set back.
	/// </summary>
	private sealed class Item(ServerSetSettings set, string suffix)
	{
		public ServerSetSettings Set { get; } = set;
		public override string ToString() => Set.Name + suffix;
	}
}
