using SOLMEVIO.Tools.WinFormsKit;

namespace ServerParity.UI;

/// <summary>
/// The tab strip, themed.
/// <para>
/// The stock <see cref="TabControl"/> draws its strip with the Windows visual style, so it comes
/// out mid-grey in dark mode no matter what palette the theme hands it. This control draws the
/// strip itself instead: the strip gets the window background, the tabs sit on it as flat
/// boxes, and an accent rule runs along the top of the selected one.
/// </para>
/// </summary>
internal sealed class ThemedTabControl : TabControl, IThemed
{
    private ThemePalette _p = ThemePalette.Light;

    public ThemedTabControl()
    {
        // The custom OnPaint below paints the whole background itself; AllPaintingInWmPaint and
        // double buffering keep the strip from flickering, and ResizeRedraw repaints it on resize.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    public void ApplyTheme(ThemePalette palette)
    {
        _p = palette;
        Invalidate();
    }

    protected override void OnSelectedIndexChanged(EventArgs e)
    {
        base.OnSelectedIndexChanged(e);
        Invalidate();                                                              // repaint now, not on the next pass
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        using (SolidBrush back = new(_p.Bg))
        {
            g.FillRectangle(back, ClientRectangle);                                // the strip + empty area, in the window colour
        }

        // With no tabs there is no tab row to measure, so only the background is painted.
        if (TabCount == 0) { return; }

        using Pen line = new(_p.Line);

        Rectangle firstTab = GetTabRect(0);                     // content box top sits just under the tab row
        // The content box starts at the bottom of the first tab. Width and height are one less
        // because DrawRectangle covers one extra pixel on the right and bottom.
        Rectangle box = new(0, firstTab.Bottom, Width - 1, Height - firstTab.Bottom - 1);
        g.DrawRectangle(line, box);

        // Flat tabs on the window background: the active tab keeps the full window colour,
        // inactive ones the panel tint, and only the selected tab carries an accent rule along
        // its top edge. No radius, no triangular tabs, no outer rim.
        for (int i = 0; i < TabCount; i++)
        {
            Rectangle pill = GetTabRect(i);
            bool selected = i == SelectedIndex;

            if (selected)
            {
                // The selected tab is raised 2 px and reaches 1 px below the tab row, so its fill
                // covers the content box's top line there. A 20 px tab at Y=2 becomes Y=0, 23 px
                // tall.
                pill = new Rectangle(pill.X, pill.Y - 2, pill.Width, pill.Height + 3);
            }

            using (SolidBrush fill = new(selected ? _p.Bg : _p.Panel))
            {
                g.FillRectangle(fill, pill);
            }

            // Pen-drawn left/right/top edges only; the bottom is left open so the tab blends
            // into the content box below.
            g.DrawLine(line, pill.Left, pill.Top, pill.Left, pill.Bottom - 1);                  // left edge
            g.DrawLine(line, pill.Right - 1, pill.Top, pill.Right - 1, pill.Bottom - 1);        // right edge
            g.DrawLine(line, pill.Left, pill.Top, pill.Right - 1, pill.Top);                    // top edge

            if (selected)
            {
                using SolidBrush accent = new(_p.Sel);
                // The accent is inset one pixel on each side so the left and right edge lines stay
                // visible.
                g.FillRectangle(accent, pill.Left + 1, pill.Top, pill.Width - 2, 2);
            }

            // The active tab label reads in the ink colour, inactive ones in the muted colour.
            TextRenderer.DrawText(
                g,
                TabPages[i].Text,
                Font,
                pill,
                selected ? _p.Ink : _p.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

            if (selected && Focused && ShowFocusCues)
            {
                // A 3 px inset keeps the focus dots clear of the edges and the 2 px accent.
                ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(pill, -3, -3), _p.Ink, selected ? _p.Bg : _p.Panel);
            }
        }
    }
}
