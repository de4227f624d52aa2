/*
 * Groups twenty-two named Avalonia Color values into one palette object that can't be changed once
 * it is built.
 */
using Avalonia.Media;

namespace Pixelizer.Desktop.Theming;

/// <summary>
/// A sealed record with init-only properties compares by value, and a variant palette is made with
/// a with expression. Any property not set in the initializer keeps the default Color value.
/// </summary>
public sealed record FleckPalette
{
    public Color Paper        { get; init; }
    public Color Ink          { get; init; }
    public Color Accent       { get; init; }
    public Color AccentDeep   { get; init; }
    public Color Danger       { get; init; }
    public Color Gold         { get; init; }
    public Color Info         { get; init; }
    public Color AccentText   { get; init; }
    public Color DangerText   { get; init; }
    public Color PaperHover   { get; init; }
    public Color PaperPressed { get; init; }
    public Color SurfaceSunken{ get; init; }
    public Color Field        { get; init; }
    public Color InkMuted     { get; init; }
    public Color Muted        { get; init; }
    public Color MutedFaint   { get; init; }
    public Color Divider      { get; init; }
    public Color Track        { get; init; }
    public Color Scrim        { get; init; }
    public Color ShadowHard   { get; init; }
    public Color ShadowSoft   { get; init; }
    public Color HalftoneDot  { get; init; }
}
