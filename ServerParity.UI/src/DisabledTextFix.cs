using System;
using System.Drawing;
using System.Windows.Forms;
using SOLMEVIO.Tools.WinFormsKit;

namespace ServerParity.UI
{
    /// <summary>
    /// WinFormsKit's ThemeApplier draws the text of disabled controls in the theme's grey
    /// Disabled colour. In the dark themes, the text of disabled check boxes and radio buttons is
    /// repainted in the theme's Muted colour instead, so that it stays readable.
    /// </summary>
    internal static class DisabledTextFix
    {
        /// <summary>
        /// Weak keys: a hooked control is remembered without being kept alive once nothing else
        /// holds it.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Control, object> Hooked =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Control, object>();

        public static void Hook(Control root)
        {
            // A control is hooked once only. A control removed and added again would otherwise get
            // a second Paint and ControlAdded handler.
            if (Hooked.TryGetValue(root, out _))
            {
                return;
            }
            Hooked.Add(root, new object());

            // Other controls are only walked for their children.
            if (root is CheckBox || root is RadioButton)
            {
                root.Paint += Paint;
            }
            // Controls added later, at any depth, are hooked too.
            root.ControlAdded += (_, e) =>
            {
                if (e.Control != null)
                {
                    Hook(e.Control);
                }
            };
            foreach (Control child in root.Controls)
            {
                Hook(child);
            }
        }

        /// <summary>
        /// Disabled check boxes and radio buttons in a dark theme that have normal appearance, the
        /// check on the middle left and left-to-right text. All others keep their default drawing.
        /// </summary>
        private static void Paint(object sender, PaintEventArgs e)
        {
            // This runs after the default drawing, so returning early leaves the grey Disabled
            // text in place.
            if (!(sender is ButtonBase button) || button.Enabled
                || ThemeManager.Mode == ThemeMode.Light || string.IsNullOrEmpty(button.Text))
            {
                return;
            }
            (Appearance appearance, ContentAlignment align) = sender is CheckBox check
                ? (check.Appearance, check.CheckAlign)
                : sender is RadioButton radio
                    ? (radio.Appearance, radio.CheckAlign)
                    : (Appearance.Button, ContentAlignment.MiddleCenter);
            // The fixed offsets below assume the box on the left and the text to its right. Any
            // other layout would be covered in the wrong place, so it keeps the default drawing.
            if (appearance != Appearance.Normal || align != ContentAlignment.MiddleLeft || button.RightToLeft == RightToLeft.Yes)
            {
                return;
            }
            // Check box text is drawn one pixel higher than radio button text.
            int textTop = sender is CheckBox ? -1 : 0;
            // Cover the text already drawn past the box, then draw it again.
            using (var back = new SolidBrush(button.BackColor))
            {
                // Covers from x = 15 to the right edge. A control narrower than 15 gets a
                // zero-width fill.
                e.Graphics.FillRectangle(back, 15, 0, Math.Max(0, button.Width - 15), button.Height);
            }
            const TextFormatFlags Common = TextFormatFlags.NoPadding | TextFormatFlags.HidePrefix
                | TextFormatFlags.VerticalCenter;
            // Auto-sized controls get a single line. Fixed-size ones wrap within their width.
            TextFormatFlags flags = Common | (button.AutoSize
                ? TextFormatFlags.SingleLine
                : TextFormatFlags.WordBreak);
            // Text starts at x = 19, four pixels into the covered area, and is clipped to the
            // remaining width.
            TextRenderer.DrawText(e.Graphics, button.Text, button.Font,
                new Rectangle(19, textTop, Math.Max(0, button.Width - 19), button.Height),
                ThemeManager.Palette.Muted, flags);
        }
    }

    /// <summary>
    /// A Label that draws its text in the theme's Muted colour while it is disabled in a dark
    /// theme. Otherwise it behaves exactly as a plain Label.
    /// </summary>
    internal sealed class DimLabel : Label
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            if (Enabled || ThemeManager.Mode == ThemeMode.Light)
            {
                base.OnPaint(e);
                return;
            }
            // With UseMnemonic the ampersand marks a hidden access key. Without it, the ampersand
            // is drawn as written.
            TextFormatFlags flags = TextFormatFlags.WordBreak
                | (UseMnemonic ? TextFormatFlags.HidePrefix : TextFormatFlags.NoPrefix)
                | TextFormatFlags.TextBoxControl;
            // Left and top are the flags' defaults, so only centre and right, then middle and
            // bottom, add a flag.
            switch (TextAlign)
            {
                case ContentAlignment.TopCenter: case ContentAlignment.MiddleCenter: case ContentAlignment.BottomCenter:
                    flags |= TextFormatFlags.HorizontalCenter; break;
                case ContentAlignment.TopRight: case ContentAlignment.MiddleRight: case ContentAlignment.BottomRight:
                    flags |= TextFormatFlags.Right; break;
            }
            switch (TextAlign)
            {
                case ContentAlignment.MiddleLeft: case ContentAlignment.MiddleCenter: case ContentAlignment.MiddleRight:
                    flags |= TextFormatFlags.VerticalCenter; break;
                case ContentAlignment.BottomLeft: case ContentAlignment.BottomCenter: case ContentAlignment.BottomRight:
                    flags |= TextFormatFlags.Bottom; break;
            }
            // The text area is the client area inside Padding, with width and height never below
            // 0.
            var bounds = new Rectangle(Padding.Left, Padding.Top,
                Math.Max(0, ClientSize.Width - Padding.Horizontal), Math.Max(0, ClientSize.Height - Padding.Vertical));
            TextRenderer.DrawText(e.Graphics, Text, Font, bounds, ThemeManager.Palette.Muted, flags);
        }
    }
}
