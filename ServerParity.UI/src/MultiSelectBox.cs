/*
 * A button that opens a drop-down checked list for picking several strings, with index 0 reserved
 * for an "All" entry that stands for an empty selection. Selected reads only items 1 onward, so
 * callers get an empty list when "All" is checked. SetItems, Clear and the ItemCheck handler all
 * raise _loading while they change check states, so the handler ignores the nested ItemCheck
 * events those changes fire. UpdateText refreshes caption and tooltip after each change, and
 * SelectionChanged is raised by Clear and user clicks but not by SetItems.
 */
namespace ServerParity.UI;

internal sealed class MultiSelectBox : Button
{
    private const string AllText = "All";

    private readonly CheckedListBox _list = new()
    {
        CheckOnClick = true,
        BorderStyle = BorderStyle.None,
        IntegralHeight = false
    };
    private readonly ToolStripDropDown _drop = new() { AutoClose = true, Padding = Padding.Empty };
    private readonly ToolStripControlHost _host;
    private readonly ToolTip _tip = new();
    /// <summary>
    /// Guards OnItemCheck against reentry, since SetItemChecked raises ItemCheck itself.
    /// </summary>
    private bool _loading;

    public event EventHandler? SelectionChanged;

    public MultiSelectBox()
    {
        TextAlign = ContentAlignment.MiddleLeft;
        AutoEllipsis = true;
        UseVisualStyleBackColor = true;

        _host = new ToolStripControlHost(_list) { Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = false };
        _drop.Items.Add(_host);

        _list.ItemCheck += (_, e) => OnItemCheck(e);
        Click += (_, _) => ShowList();

        // The list starts with only "All", checked, at index 0; the flag keeps any ItemCheck from
        // this add out of the click logic.
        _loading = true;
        _list.Items.Add(AllText, true);
        _loading = false;
        UpdateText();
    }

    /// <summary>
    /// Index 0 is skipped; Math.Max keeps the count from going negative if the list were empty.
    /// </summary>
    public IReadOnlyList<string> Selected =>
        Enumerable.Range(1, Math.Max(0, _list.Items.Count - 1))
            .Where(i => _list.GetItemChecked(i))
            .Select(i => (string)_list.Items[i]!)
            .ToList();

    public int ItemCount => Math.Max(0, _list.Items.Count - 1);

    /// <summary>Replaces the list, keeping any selection that is still present.</summary>
    public void SetItems(IEnumerable<string> items)
    {
        // Matching is case-insensitive, so a kept "web01" re-checks a new "WEB01".
        var keep = Selected.ToHashSet(StringComparer.OrdinalIgnoreCase);
        _loading = true;
        try
        {
            _list.Items.Clear();
            var list = items.Distinct(StringComparer.OrdinalIgnoreCase)
                            .OrderBy(v => v, StringComparer.OrdinalIgnoreCase)
                            .ToList();
            // If no previous choice survives, "All" is checked; e.g. selection {a} with new items
            // {b, c} falls back to "All".
            var kept = list.Where(keep.Contains).ToList();
            _list.Items.Add(AllText, kept.Count == 0);
            foreach (var item in list)
                _list.Items.Add(item, kept.Contains(item, StringComparer.OrdinalIgnoreCase));
        }
        finally
        {
            _loading = false;
        }
        UpdateText();
    }

    /// <summary>Reverts to "All".</summary>
    public void Clear()
    {
        // Already on "All" means nothing to reset, and no event is raised.
        if (Selected.Count == 0)
            return;
        _loading = true;
        try
        {
            for (var i = 1; i < _list.Items.Count; i++)
                _list.SetItemChecked(i, false);
            _list.SetItemChecked(0, true);
        }
        finally
        {
            _loading = false;
        }
        UpdateText();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnItemCheck(ItemCheckEventArgs e)
    {
        if (_loading)
            return;

        _loading = true;
        try
        {
            if (e.Index == 0)
            {
                // "All" mutually resets the rest.
                e.NewValue = CheckState.Checked;
                for (var i = 1; i < _list.Items.Count; i++)
                    _list.SetItemChecked(i, false);
            }
            else
            {
                // Any explicit selection clears "All"; unselecting the last one falls back to it.
                var anyChecked = Enumerable.Range(1, _list.Items.Count - 1)
                                           .Any(i => i != e.Index && _list.GetItemChecked(i));
                _list.SetItemChecked(0, !anyChecked && e.NewValue != CheckState.Checked);
            }
        }
        finally
        {
            _loading = false;
        }

        // ItemCheck fires before the check state is applied, so refresh after it lands.
        if (IsHandleCreated)
            BeginInvoke(new Action(() => { UpdateText(); SelectionChanged?.Invoke(this, EventArgs.Empty); }));
        else
        {
            // BeginInvoke needs a window handle, so without one the refresh runs at once.
            UpdateText();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void UpdateText()
    {
        var selected = Selected;
        var label = selected.Count == 0 ? AllText : string.Join(", ", selected);
        // Example: "alpha, beta, gamma" is 18 characters and shows as is; a 21-character join
        // becomes "3 selected".
        if (label.Length > 20)
            label = $"{selected.Count} selected";
        Text = $"{label}  ▾";
        _tip.SetToolTip(this, selected.Count == 0 ? "All (click to choose)" : string.Join(", ", selected));
    }

    private void ShowList()
    {
        // 18 pixels per row plus 6, capped at 320 high and at least 220 or the button width wide;
        // 5 items give 96. The host has AutoSize off, so it must be sized to match the list.
        var size = new Size(Math.Max(Width, 220), Math.Min(Math.Max(1, _list.Items.Count) * 18 + 6, 320));
        _list.Size = size;
        _host.Size = size;
        _drop.Show(this, new Point(0, Height));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // These components are not in the button's Controls collection, so they are disposed
            // here.
            _drop.Dispose();
            _list.Dispose();
            _tip.Dispose();
        }
        base.Dispose(disposing);
    }
}
