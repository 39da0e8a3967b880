// Stand-in for the maker's WinFormsKit theming kit (SOLMEVIO.Tools.WinFormsKit).

using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace SOLMEVIO.Tools.WinFormsKit;

/// <summary>Colours a window's controls from <see cref="ThemeManager.Palette"/>.</summary>
public static class ThemeApplier
{
    /// <summary>The role given to a control, and the font it had before a Bold role made it bold.</summary>
    private sealed class RoleState
    {
        public TextRole Role;
        public Font? RegularFont;
    }

    private static readonly ConditionalWeakTable<Control, RoleState> Roles = new();

    /// <summary>
    /// Colours the control's text for <paramref name="role"/> now and remembers the role, so
    /// <see cref="Apply"/> colours it the same way under the next theme.
    /// </summary>
    public static void SetRole(Control control, TextRole role)
    {
        RoleState state = Roles.GetValue(control, _ => new RoleState());
        state.Role = role;
        ApplyRole(control, state, ThemeManager.Palette);
    }

    /// <summary>
    /// Applies the current palette to <paramref name="root"/> and every control under it. Controls
    /// that implement <see cref="IThemed"/> get their standard colours first, then
    /// <see cref="IThemed.ApplyTheme"/>; their children are still themed afterwards.
    /// </summary>
    public static void Apply(Control root)
    {
        ThemePalette palette = ThemeManager.Palette;
        Color inherited = root.Parent is { } parent && root is not Form && parent.BackColor.A == 255 ? parent.BackColor : palette.Bg;
        ApplyTree(root, palette, inherited);
    }

    private static void ApplyTree(Control control, ThemePalette p, Color parentBack)
    {
        ApplyStandard(control, p, parentBack);
        if (Roles.TryGetValue(control, out RoleState? state))
        {
            ApplyRole(control, state, p);
        }
        if (control is IThemed themed)
        {
            themed.ApplyTheme(p);
        }
        // A see-through control passes on the colour it shows, not its own.
        Color back = control.BackColor.A == 255 ? control.BackColor : parentBack;
        foreach (Control child in control.Controls)
        {
            ApplyTree(child, p, back);
        }
    }

    private static void ApplyStandard(Control control, ThemePalette p, Color parentBack)
    {
        bool dark = ThemeManager.Mode == ThemeMode.Dark;
        switch (control)
        {
            case Form or TabPage:
                control.BackColor = p.Bg;
                if (control is TabPage page)
                {
                    page.UseVisualStyleBackColor = false;
                }
                break;
            case DataGridView grid:
                ApplyGrid(grid, p);
                break;
            case TextBoxBase or ListBox or ComboBox or ListView or TreeView or UpDownBase:
                control.BackColor = p.Bg;
                break;
            case Button button:
                button.FlatStyle = dark ? FlatStyle.Flat : FlatStyle.Standard;
                button.FlatAppearance.BorderColor = p.Line;
                button.BackColor = p.Panel;
                button.UseVisualStyleBackColor = !dark;
                break;
            case ToolStrip strip:
                strip.BackColor = p.Panel;
                foreach (ToolStripItem item in strip.Items)
                {
                    item.ForeColor = p.Ink;
                }
                break;
            case LinkLabel link:
                link.BackColor = parentBack;
                link.LinkColor = p.Sel;
                link.ActiveLinkColor = p.Sel;
                link.VisitedLinkColor = p.Sel;
                break;
            case TabControl:
                break;
            case Label or CheckBox or RadioButton or GroupBox or Panel or ContainerControl:
                // Panels, layout panels, user controls, split containers and plain text take the
                // colour of what they sit on, so text on a tinted strip stays on the tint.
                control.BackColor = parentBack;
                break;
        }
        control.ForeColor = p.Ink;
    }

    private static void ApplyGrid(DataGridView grid, ThemePalette p)
    {
        grid.BackgroundColor = p.Bg;
        grid.GridColor = p.Line;
        grid.EnableHeadersVisualStyles = false;

        DataGridViewCellStyle cells = grid.DefaultCellStyle;
        cells.BackColor = p.Bg;
        cells.ForeColor = p.Ink;
        cells.SelectionBackColor = p.SelBg;
        cells.SelectionForeColor = p.Ink;

        foreach (DataGridViewCellStyle header in new[] { grid.ColumnHeadersDefaultCellStyle, grid.RowHeadersDefaultCellStyle })
        {
            header.BackColor = p.Panel;
            header.ForeColor = p.Ink;
            header.SelectionBackColor = p.Panel;
            header.SelectionForeColor = p.Ink;
        }
    }

    private static void ApplyRole(Control control, RoleState state, ThemePalette p)
    {
        control.ForeColor = state.Role switch
        {
            TextRole.Good or TextRole.Success => p.Ok,
            TextRole.Bad or TextRole.Error or TextRole.Negative => p.Bad,
            TextRole.Warn => p.Warn,
            TextRole.Caption or TextRole.Secondary or TextRole.Muted or TextRole.Disabled => p.Muted,
            _ => p.Ink,
        };

        if (state.Role == TextRole.Bold)
        {
            if (!control.Font.Bold)
            {
                state.RegularFont ??= control.Font;
                control.Font = new Font(control.Font, control.Font.Style | FontStyle.Bold);
            }
        }
        else if (state.RegularFont is not null)
        {
            control.Font = state.RegularFont;
            state.RegularFont = null;
        }
    }
}
