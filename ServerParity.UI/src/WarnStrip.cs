using System.Windows.Forms;
using SOLMEVIO.Tools.WinFormsKit;

namespace ServerParity.UI
{
    /// <summary>A panel that takes the theme's warning background.</summary>
    internal sealed class WarnStrip : Panel, IThemed
    {
        /// <summary>
        /// The background comes only from the palette handed in. None is set at construction.
        /// </summary>
        public void ApplyTheme(ThemePalette palette)
        {
            BackColor = palette.WarnBg;
        }
    }
}
