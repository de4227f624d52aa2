/*
 * Immutable record holding a new canvas's settings; Tile is null unless given.
 */
using Pixelizer.Core;

namespace Pixelizer.Desktop;

public sealed record NewCanvasSpec(
    string Name,
    int Width,
    int Height,
    FleckPalette Palette,
    string Folder,
    (int W, int H)? Tile = null);
