using System;
using System.Drawing;
using ServerParity.Core.ViewModels;

namespace ServerParity.UI
{
    /// <summary>
    /// The red / green / amber / grey meanings for the drift screens. One palette and one
    /// colouring rule are shared by the presence view and the History tab, so the colours cannot
    /// drift apart. The light theme uses fixed colours. The dark theme takes its colours from the
    /// theme palette.
    /// </summary>
    internal static class DriftColors
    {
        /// <summary>
        /// Read on every access, so every colour below follows a theme switch without being cached.
        /// </summary>
        private static bool Light
        {
            get { return SOLMEVIO.Tools.WinFormsKit.ThemeManager.Mode == SOLMEVIO.Tools.WinFormsKit.ThemeMode.Light; }
        }

        private static SOLMEVIO.Tools.WinFormsKit.ThemePalette P
        {
            get { return SOLMEVIO.Tools.WinFormsKit.ThemeManager.Palette; }
        }

        /// <summary>Present.</summary>
        public static Color Present { get { return Light ? Color.FromArgb(222, 241, 228) : P.OkBg; } }

        /// <summary>Missing.</summary>
        public static Color Missing { get { return Light ? Color.FromArgb(250, 214, 210) : P.BadBg; } }

        /// <summary>Here but different.</summary>
        public static Color Different { get { return Light ? Color.FromArgb(255, 236, 190) : P.WarnBg; } }

        /// <summary>Not read / nothing checked.</summary>
        public static Color NotRead
        {
            // NotRead and NotExpected differ only in the mix weight, 0.6 against 0.3, which keeps
            // the two greys apart in the dark theme.
            get { return Light ? Color.FromArgb(222, 222, 222) : SOLMEVIO.Tools.WinFormsKit.ThemePalette.Mix(P.Line, P.Panel, 0.6f); }
        }

        /// <summary>Not expected on any server in the set.</summary>
        public static Color NotExpected
        {
            get { return Light ? Color.FromArgb(240, 240, 240) : SOLMEVIO.Tools.WinFormsKit.ThemePalette.Mix(P.Line, P.Panel, 0.3f); }
        }

        /// <summary>Text that reads as good.</summary>
        public static Color GoodText { get { return Light ? Color.DarkGreen : P.Ok; } }

        /// <summary>Text that reads as bad.</summary>
        public static Color BadText { get { return Light ? Color.DarkRed : P.Bad; } }

        /// <summary>Text that reads as a warning.</summary>
        public static Color WarnText { get { return Light ? Color.FromArgb(110, 65, 0) : P.Warn; } }

        /// <summary>Text on coloured cells: theme ink in the dark theme, black in light.</summary>
        public static Color CellText { get { return Light ? Color.Black : P.Ink; } }

        /// <summary>
        /// Any value other than the four listed draws as NotRead.
        /// </summary>
        public static Color BackOf(CellVisual visual)
        {
            switch (visual)
            {
                case CellVisual.Present: return Present;
                case CellVisual.Missing: return Missing;
                case CellVisual.Different: return Different;
                case CellVisual.NotExpected: return NotExpected;
                default: return NotRead;
            }
        }

        /// <summary>The background a selected cell shows, covering the colour its point already carries.</summary>
        public static Color Selected(Color back)
        {
            // An empty colour means the cell carries no state tint, so the plain selection colour
            // is used.
            if (back.IsEmpty)
            {
                return Light ? SystemColors.Highlight : P.SelBg;
            }
            // Light theme: each channel darkens by 28, floored at 0, so Present (222, 241, 228)
            // becomes (194, 213, 200). Dark theme: the tint is mixed with the selection colour, so
            // the state stays visible under the selection.
            return Light
                ? Color.FromArgb(Math.Max(0, back.R - 28), Math.Max(0, back.G - 28), Math.Max(0, back.B - 28))
                : SOLMEVIO.Tools.WinFormsKit.ThemePalette.Mix(back, P.Sel, 0.7f);
        }

        /// <summary>The ink a selected cell shows: highlight text over its blue, cell ink on tinted cells.</summary>
        public static Color SelectedText(Color back)
        {
            // A tinted selected cell keeps cell ink, because its background stays a shade of the
            // tint rather than the highlight.
            if (!back.IsEmpty)
            {
                return CellText;
            }
            return Light ? SystemColors.HighlightText : P.Ink;
        }
    }
}
