// Stand-in for the maker's WinFormsKit theming kit (SOLMEVIO.Tools.WinFormsKit).

using System.Drawing;

namespace SOLMEVIO.Tools.WinFormsKit;

/// <summary>The colours of one theme.</summary>
public sealed class ThemePalette
{
    /// <summary>Window background.</summary>
    public Color Bg { get; init; }

    /// <summary>Tinted surfaces: cards, banners, header rows, buttons.</summary>
    public Color Panel { get; init; }

    /// <summary>Borders, rules and grid lines.</summary>
    public Color Line { get; init; }

    /// <summary>Body text.</summary>
    public Color Ink { get; init; }

    /// <summary>Secondary text: captions, hints, inactive tabs.</summary>
    public Color Muted { get; init; }

    /// <summary>Accent: links, the selected tab's rule.</summary>
    public Color Sel { get; init; }

    /// <summary>Selection background (text on it is <see cref="Ink"/>).</summary>
    public Color SelBg { get; init; }

    public Color Ok { get; init; }
    public Color OkBg { get; init; }
    public Color Bad { get; init; }
    public Color BadBg { get; init; }
    public Color Warn { get; init; }
    public Color WarnBg { get; init; }

    public static ThemePalette Light { get; } = new()
    {
        Bg = Color.FromArgb(255, 255, 255),
        Panel = Color.FromArgb(243, 243, 243),
        Line = Color.FromArgb(210, 210, 210),
        Ink = Color.FromArgb(30, 30, 30),
        Muted = Color.FromArgb(105, 105, 105),
        Sel = Color.FromArgb(0, 102, 204),
        SelBg = Color.FromArgb(204, 228, 247),
        Ok = Color.FromArgb(16, 124, 16),
        OkBg = Color.FromArgb(223, 246, 221),
        Bad = Color.FromArgb(196, 43, 28),
        BadBg = Color.FromArgb(253, 231, 233),
        Warn = Color.FromArgb(140, 80, 0),
        WarnBg = Color.FromArgb(255, 244, 206),
    };

    public static ThemePalette Dark { get; } = new()
    {
        Bg = Color.FromArgb(32, 32, 32),
        Panel = Color.FromArgb(44, 44, 44),
        Line = Color.FromArgb(72, 72, 72),
        Ink = Color.FromArgb(232, 232, 232),
        Muted = Color.FromArgb(160, 160, 160),
        Sel = Color.FromArgb(96, 170, 235),
        SelBg = Color.FromArgb(38, 79, 120),
        Ok = Color.FromArgb(108, 203, 95),
        OkBg = Color.FromArgb(35, 62, 38),
        Bad = Color.FromArgb(255, 153, 164),
        BadBg = Color.FromArgb(68, 39, 38),
        Warn = Color.FromArgb(240, 190, 90),
        WarnBg = Color.FromArgb(67, 53, 25),
    };

    /// <summary>
    /// Blends two colours channel by channel: <paramref name="weight"/> of <paramref name="a"/>
    /// and the rest of <paramref name="b"/>. The weight is clamped to 0..1.
    /// </summary>
    public static Color Mix(Color a, Color b, float weight)
    {
        float w = weight < 0f ? 0f : weight > 1f ? 1f : weight;
        return Color.FromArgb(
            Blend(a.A, b.A, w),
            Blend(a.R, b.R, w),
            Blend(a.G, b.G, w),
            Blend(a.B, b.B, w));
    }

    private static int Blend(byte a, byte b, float w) => (int)Math.Round(a * w + b * (1f - w));
}
