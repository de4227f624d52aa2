/*
 * Builds the list of built-in themes, each pairing an id with seed colors and a full palette. The
 * default palette is written out color by color, while the dark and neutral palettes are computed
 * from their seeds by FleckTheme.Derive during static initialization. BuiltIns exposes the three
 * themes in a fixed order.
 */
using System.Collections.Generic;
using Avalonia.Media;

namespace Pixelizer.Desktop.Theming;

/// <summary>A theme choice: built-in or user-created.</summary>
public sealed class ThemeChoice
{
    public required string Id { get; init; }
    public required bool BuiltIn { get; init; }
    public required ThemeSeed Seed { get; init; }
    public required FleckPalette Palette { get; init; }
    /// <summary>
    /// The built-in entries set only NameKey, so Name stays null for them.
    /// </summary>
    public string? NameKey { get; init; }
    public string? Name { get; init; }
}

/// <summary>
/// The three built-in themes: <c>default</c> (hand-tuned palette: paper + near-black
/// ink + yellow-green accent), and <c>dark</c> (warm charcoal + porcelain + sage) and
/// <c>neutral</c> (cool paper-white + graphite + eucalyptus), both derived from their
/// own seeds.
/// </summary>
public static class FleckThemes
{
    public const string DefaultId = "default";

    /// <summary>
    /// A malformed literal makes Color.Parse throw inside a static initializer, which fails the
    /// whole FleckThemes type. Eight-digit values such as Scrim put alpha before the color.
    /// </summary>
    private static Color C(string hex) => Color.Parse(hex);

    // ---- DEFAULT ----
    public static readonly ThemeSeed DefaultSeed = new(
        C("#f2ede1"), C("#1c1a17"), C("#a9e838"), C("#2f7a44"), C("#e0503a"), C("#a58f5a"), C("#4a86c5"));

    /// <summary>
    /// The first seven colors repeat DefaultSeed in order, and the rest are set directly instead of
    /// derived, so a seed change here must be mirrored by hand.
    /// </summary>
    public static readonly FleckPalette Default = new()
    {
        Paper = C("#f2ede1"),
        Ink = C("#1c1a17"),
        Accent = C("#a9e838"),
        AccentDeep = C("#2f7a44"),
        Danger = C("#e0503a"),
        Gold = C("#a58f5a"),
        Info = C("#4a86c5"),
        AccentText = C("#1c1a17"),
        DangerText = C("#f2ede1"),
        // Hand-tuned neutrals:
        PaperHover = C("#f6f2e6"),
        PaperPressed = C("#e9e2d2"),
        SurfaceSunken = C("#e7e0cf"),
        Field = C("#ffffff"),
        InkMuted = C("#4a463d"),
        Muted = C("#8a8478"),
        MutedFaint = C("#b3a88f"),
        Divider = C("#d3cbb9"),
        Track = C("#d8d0c0"),
        Scrim = C("#6b1c1a17"),
        ShadowHard = C("#1c1a17"),
        ShadowSoft = C("#591c1a17"),
        HalftoneDot = C("#1a1c1a17"),
    };

    // ---- DARK ----
    public static readonly ThemeSeed DarkSeed = new(
        C("#201d19"), C("#e9e2d2"), C("#93b04f"), C("#6f9e57"), C("#e0603a"), C("#c8a763"), C("#6a9aca"));

    /// <summary>
    /// DarkSeed must stay above this line, because static field initializers run in textual order.
    /// </summary>
    public static readonly FleckPalette Dark = FleckTheme.Derive(DarkSeed);

    // ---- NEUTRAL ----
    public static readonly ThemeSeed NeutralSeed = new(
        C("#e9e7e2"), C("#26241f"), C("#86ad97"), C("#3f7a5e"), C("#c0584a"), C("#a08a5e"), C("#5a7fa8"));

    public static readonly FleckPalette Neutral = FleckTheme.Derive(NeutralSeed);

    /// <summary>
    /// This is declared after every palette so that those fields are already set when the array is
    /// built.
    /// </summary>
    public static IReadOnlyList<ThemeChoice> BuiltIns { get; } = new[]
    {
        new ThemeChoice { Id = DefaultId, BuiltIn = true, Seed = DefaultSeed, Palette = Default, NameKey = "ThemeDefault" },
        new ThemeChoice { Id = "dark", BuiltIn = true, Seed = DarkSeed, Palette = Dark, NameKey = "ThemeDark" },
        new ThemeChoice { Id = "neutral", BuiltIn = true, Seed = NeutralSeed, Palette = Neutral, NameKey = "ThemeNeutral" },
    };
}
