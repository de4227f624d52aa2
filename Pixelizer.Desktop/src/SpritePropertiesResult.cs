using Pixelizer.Core;
using Pixelizer.Ai;

namespace Pixelizer.Desktop;

/// <summary>
/// Immutable record carrying the values confirmed for a new sprite.
/// </summary>
public sealed record SpritePropertiesResult(
    string Name,
    int Width,
    int Height,
    FleckPalette? Palette);
