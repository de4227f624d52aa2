using System;
using Pixelizer.Core.Tiles;

namespace Pixelizer.Desktop.Editor;

/// <summary>
/// Live link between a tileset atlas edited in the sprite editor and the tile-map tabs that
/// paint with it: the sprite editor repaints the atlas in place and calls <see cref="Notify"/>,
/// and every subscribed tab repaints what uses that tileset.
/// </summary>
public static class TilesetSync
{
    public static event Action<Tileset>? Changed;

    public static void Notify(Tileset tileset) => Changed?.Invoke(tileset);
}
