/*
 * Bundles a pixel document with its named palette colors, display name, and optional palette
 * details and tile size.
 */
using Pixelizer.Core;

namespace Pixelizer.Desktop.Editor;

/// <summary>
/// Tile stays null unless a tile size is given.
/// </summary>
public sealed record LoadedDocument(
    PixelDocument Document,
    (string Name, uint[] Colors) Palette,
    string Name,
    string? PaletteId = null,
    string PaletteSubtitle = "",
    (int Width, int Height)? Tile = null);
