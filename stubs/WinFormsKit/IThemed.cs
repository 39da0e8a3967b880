// Stand-in for the maker's WinFormsKit theming kit (SOLMEVIO.Tools.WinFormsKit).

namespace SOLMEVIO.Tools.WinFormsKit;

/// <summary>
/// A control that colours itself. <see cref="ThemeApplier.Apply"/> calls it after giving the
/// control its standard colours, then goes on into its children.
/// </summary>
public interface IThemed
{
    void ApplyTheme(ThemePalette palette);
}
