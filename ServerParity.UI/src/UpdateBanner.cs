/*
 * Shows update notices as a stack of tinted cards docked at the top of the window. ShowNotices
 * throws away the old cards and builds one card per notice through Row. Each card is a three-row
 * table holding the linked notice text, a hidden result label and a strip of action links. Those
 * actions call into the shared UpdateNoticeModel and then remove their own card, and the banner
 * hides itself once no cards remain. FitText caps label widths to TextWidth and re-runs layout
 * after every rebuild and resize.
 */
using System.ComponentModel;
using System.Diagnostics;
using ServerParity.Core.Updates;
using SOLMEVIO.Tools.WinFormsKit;

namespace ServerParity.UI;

/// <summary>
/// One tinted card <b>per notice</b>, docked at the top — a Ratchet reminder can stack above
/// the update's own notice. Web links in the text render as opening links.
/// </summary>
internal sealed class UpdateBanner : UserControl, IThemed
{
    /// <summary>
    /// Shared by every card's action handlers; the banner holds no notice state of its own beyond
    /// the cards.
    /// </summary>
    private readonly UpdateNoticeModel _model;
    /// <summary>
    /// Outer single-column table that holds one auto-sized row per card.
    /// </summary>
    private readonly TintedTable _rows = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        ColumnCount = 1,
        Margin = new Padding(0),
    };

    /// <summary>
    /// Colour of the bottom rule that OnPaint draws; ApplyTheme replaces it.
    /// </summary>
    private Color _line = SystemColors.ControlDark;

    /// <summary>
    /// Raised after TurnOff has updated the model and cleared every card.
    /// </summary>
    public event Action? MessagesTurnedOff;

    public UpdateBanner(UpdateNoticeModel model)
    {
        _model = model;
        Dock = DockStyle.Top;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(10, 4, 10, 5);
        // Stays hidden until ShowNotices adds at least one card.
        Visible = false;
        AccessibleName = "Update messages";

        _rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        Controls.Add(_rows);
    }

    /// <summary>
    /// Equals the number of notices still shown, because each notice adds exactly one card control.
    /// </summary>
    internal int NoticeCount => _rows.Controls.Count;

    /// <summary>
    /// Reads the notice kind that Row stores in each card's Tag.
    /// </summary>
    internal bool HasRatchetTip =>
        _rows.Controls.Cast<Control>().Any(c => c.Tag is UpdateNoticeKind kind && kind == UpdateNoticeKind.Ratchet);

    /// <summary>Rebuilds the banner from the store's current notices (one card each).</summary>
    public void ShowNotices(IReadOnlyList<UpdateNotice> notices)
    {
        _rows.SuspendLayout();
        // The ToList snapshot lets cards be removed without changing the collection being
        // enumerated.
        foreach (Control old in _rows.Controls.Cast<Control>().ToList())
        {
            _rows.Controls.Remove(old);
            old.Dispose();
        }
        // Resetting the styles and RowCount makes the new cards start again at row 0.
        _rows.RowStyles.Clear();
        _rows.RowCount = 0;
        foreach (UpdateNotice notice in notices)
        {
            _rows.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Each card goes into the next row. For example, two notices land in rows 0 and 1 and
            // leave RowCount at 2.
            _rows.Controls.Add(Row(notice), 0, _rows.RowCount++);
        }
        _rows.ResumeLayout();

        // An empty list leaves the banner hidden.
        Visible = _rows.Controls.Count > 0;
        FitText();
    }

    private void Remove(Control row)
    {
        _rows.Controls.Remove(row);
        row.Dispose();
        // The banner hides itself when the last card is removed, so it takes no empty space.
        Visible = _rows.Controls.Count > 0;
    }

    private Control Row(UpdateNotice n)
    {
        TintedTable row = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 3,
            Margin = new Padding(0, 2, 0, 2),
            Tag = n.Kind,
        };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        for (int i = 0; i < 3; i++)
        {
            row.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }

        LinkLabel text = new()
        {
            Text = n.Text,
            AutoSize = true,
            Anchor = AnchorStyles.Left | AnchorStyles.Top,
            Margin = new Padding(0, 2, 0, 2),
            MaximumSize = new Size(TextWidth, 0),
        };
        // Clearing drops the LinkLabel's default whole-text link, so only the web-link ranges
        // found by LinksIn can be clicked. Each range carries its URL as link data.
        text.Links.Clear();
        foreach ((int start, int len, string url) in UpdateNoticeModel.LinksIn(n.Text))
        {
            text.Links.Add(start, len, url);
        }
        // The link data comes back here as the URL. Open ignores anything that is not a web link.
        text.LinkClicked += (_, e) => Open(e.Link?.LinkData as string);
        if (n.Kind == UpdateNoticeKind.NewVersion)
        {
            Font bold = new(SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont, FontStyle.Bold);
            text.Font = bold;
            // A control does not dispose a font it was given, so the card's label does.
            text.Disposed += (_, _) => bold.Dispose();
        }

        // Stays hidden until an Add to Ratchet attempt reports its message.
        Label result = new()
        {
            AutoSize = true,
            Anchor = AnchorStyles.Left | AnchorStyles.Top,
            Visible = false,
            Margin = new Padding(0, 0, 0, 2),
            MaximumSize = new Size(TextWidth, 0),
        };

        TintedFlow actions = new()
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            Margin = new Padding(0),
        };
        // New-version cards get release notes, skip, turn-off and close links. Every other kind
        // gets an optional Add to Ratchet button, then remind-later, don't-show-again and turn-off
        // links.
        if (n.Kind == UpdateNoticeKind.NewVersion)
        {
            if (n.ReleaseNotesUrl is not null)
            {
                actions.Controls.Add(Link("Release notes", () => Open(n.ReleaseNotesUrl)));
            }
            actions.Controls.Add(Link("Skip this version", () => { _model.SkipVersion(n); Remove(row); }));
            actions.Controls.Add(Link("Don't show update messages", TurnOff));
            actions.Controls.Add(Link("Close", () => Remove(row)));
        }
        else
        {
            if (n.OfferAddToRatchet)
            {
                Button add = new()
                {
                    Text = "Add to Ratchet",
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    Margin = new Padding(0, 0, 10, 0),
                };
                add.Click += async (_, _) =>
                {
                    // Disabling the button blocks repeat clicks while the request is awaited.
                    add.Enabled = false;
                    (bool ok, string message) = await _model.AddToRatchetAsync();
                    // The card may have been removed while the request was awaited, so its
                    // controls must not be touched after that.
                    if (row.IsDisposed) { return; }
                    result.Text = message;
                    ThemeApplier.SetRole(result, ok ? TextRole.Good : TextRole.Error);
                    result.Visible = true;
                    // On success the button goes away. On failure it is enabled again so the user
                    // can retry.
                    if (ok) { add.Visible = false; } else { add.Enabled = true; }
                };
                actions.Controls.Add(add);
            }
            actions.Controls.Add(Link("Remind me later", () => { _model.ReminderShown(); Remove(row); }));
            actions.Controls.Add(Link("Don't show again", () => { _model.DontShowReminderAgain(); Remove(row); }));
            actions.Controls.Add(Link("Don't show update messages", TurnOff));
        }

        row.Controls.Add(text, 0, 0);
        row.Controls.Add(result, 0, 1);
        row.Controls.Add(actions, 0, 2);
        return row;
    }

    /// <summary>
    /// Parent width less the banner's horizontal padding and 4, with a floor of 200. For example, a
    /// parent 800 wide with the 10+10 padding gives 776, and a parent 150 wide gives 200.
    /// </summary>
    private int TextWidth
    {
        get
        {
            int parentWidth = Parent?.ClientSize.Width ?? ClientSize.Width;
            return Math.Max(200, parentWidth - Padding.Horizontal - 4);
        }
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // A new width changes TextWidth, so the labels are capped again.
        FitText();
    }

    /// <summary>Caps every label to the banner's text width so long notices wrap instead of running off the side.</summary>
    private void FitText()
    {
        // Height 0 leaves the height unbounded, so the labels wrap at this width and grow
        // downward.
        Size max = new(TextWidth, 0);
        foreach (Control child in _rows.Controls)
        {
            foreach (Control grand in child.Controls)
            {
                // This reaches the text and result labels that sit directly in each card. The
                // action links sit one level deeper inside the flow panel and are left alone.
                if (grand is Label label && label.MaximumSize != max)
                {
                    label.MaximumSize = max;
                }
            }
        }
        // Layout runs from each card outward to the parent, so the new label heights carry up into
        // the banner's size and the window's layout.
        foreach (Control child in _rows.Controls)
        {
            child.PerformLayout();
        }
        _rows.PerformLayout();
        PerformLayout();
        Parent?.PerformLayout();
    }

    private void TurnOff()
    {
        // The model is told to turn off update messages with allSguApplications set to false. The
        // cleared banner then reports it to listeners.
        _model.SetMessages(show: false, allSguApplications: false);
        ShowNotices(Array.Empty<UpdateNotice>());
        MessagesTurnedOff?.Invoke();
    }

    private static LinkLabel Link(string text, Action click)
    {
        LinkLabel link = new()
        {
            Text = text,
            AutoSize = true,
            Margin = new Padding(0, 4, 14, 2),
        };
        link.LinkClicked += (_, _) => click();
        return link;
    }

    /// <summary>Opens a web link in the default browser; other schemes (and a failure to launch) are ignored.</summary>
    internal static void Open(string? url)
    {
        // Anything that UpdateNoticeModel.IsWebLink rejects, including null, is dropped without a
        // message.
        if (!UpdateNoticeModel.IsWebLink(url))
        {
            return;
        }
        try
        {
            ProcessStartInfo startInfo = new(url) { UseShellExecute = true };
            // The returned Process handle is disposed at once, and the launched browser is left
            // running.
            Process.Start(startInfo)?.Dispose();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            // A launch failure of these three kinds is only logged, so a click never throws out of
            // the link handler.
            Serilog.Log.Warning("Could not open {Url}: {Message}", url, ex.Message);
        }
    }

    public void ApplyTheme(ThemePalette palette)
    {
        BackColor = palette.Panel;
        // The line colour is kept for OnPaint, and Invalidate redraws the rule in the new colour.
        _line = palette.Line;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using Pen line = new(_line);
        // Draws a one-pixel rule along the bottom edge that separates the banner from the content
        // below.
        e.Graphics.DrawLine(line, 0, Height - 1, Width, Height - 1);
    }

    /// <summary>
    /// A <see cref="TableLayoutPanel"/> or <see cref="FlowLayoutPanel"/> defaults to
    /// <c>SystemColors.Control</c>; these take the banner's tint so the cards match it.
    /// </summary>
    private sealed class TintedTable : TableLayoutPanel, IThemed
    {
        /// <summary>
        /// Each card's table and action strip pick up the banner's panel tint through this.
        /// </summary>
        public void ApplyTheme(ThemePalette palette) => BackColor = palette.Panel;
    }

    private sealed class TintedFlow : FlowLayoutPanel, IThemed
    {
        public void ApplyTheme(ThemePalette palette) => BackColor = palette.Panel;
    }
}
