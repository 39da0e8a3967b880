// Stand-in for the maker's WinFormsKit theming kit (SOLMEVIO.Tools.WinFormsKit).

namespace SOLMEVIO.Tools.WinFormsKit;

/// <summary>What a piece of text means, which decides its colour (and, for Bold, its weight).</summary>
public enum TextRole
{
    Body,
    Bold,
    Caption,
    Secondary,
    Muted,
    Disabled,
    Good,
    Success,
    Bad,
    Error,
    Negative,
    Warn,
}
