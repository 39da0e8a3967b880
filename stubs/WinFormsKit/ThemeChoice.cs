// Stand-in for the maker's WinFormsKit theming kit (SOLMEVIO.Tools.WinFormsKit).

namespace SOLMEVIO.Tools.WinFormsKit;

/// <summary>The theme the user picked: a fixed one, or whatever the system uses.</summary>
public enum ThemeChoice
{
    Light,
    Dark,
    System,
}

/// <summary>The theme actually in effect.</summary>
public enum ThemeMode
{
    Light,
    Dark,
}
