/*
 * Keeps an ordered list of layers, where index 0 is drawn on top, plus an active-layer index that
 * is clamped when read. Composite paints the visible layers into a caller-supplied buffer of
 * PixelWidth x PixelHeight pixels. Snapshot and Restore clone layer data in both directions, so
 * saved state never shares cell arrays with the live layers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pixelizer.Core.Tiles;

/// <summary>Тайлкарта комнаты: набор слоёв тайлов и активный слой.</summary>
public sealed class TileMap
{
    public string Name { get; set; } = "room";
    public int PixelWidth { get; set; }
    public int PixelHeight { get; set; }

    public List<TileLayer> Layers { get; } = new();
    public int ActiveLayerIndex { get; set; }
    /// <summary>
    /// Clamped, not checked: an index of 5 with 3 layers gives the last layer; null only when there
    /// are no layers.
    /// </summary>
    public TileLayer? ActiveLayer => Layers.Count > 0 ? Layers[Math.Clamp(ActiveLayerIndex, 0, Layers.Count - 1)] : null;

    public TileMap(int pixelWidth, int pixelHeight)
    {
        PixelWidth = pixelWidth;
        PixelHeight = pixelHeight;
    }

    /// <summary>Скомпоновать видимые слои в один uint-буфер, последний слой — задний план.</summary>
    public void Composite(uint[] target)
    {
        // Cleared to 0 first, so pixels no visible tile covers end up 0; target must hold
        // PixelWidth * PixelHeight entries.
        Array.Clear(target);
        // Layers[0] — верхний: рисуем с конца.
        for (int li = Layers.Count - 1; li >= 0; li--)
        {
            TileLayer layer = Layers[li];
            if (!layer.Visible)
            {
                continue;
            }
            Tileset ts = layer.Tileset;
            for (int y = 0; y < layer.Height; y++)
            {
                for (int x = 0; x < layer.Width; x++)
                {
                    TileId t = layer.Get(x, y);
                    if (!t.IsEmpty)
                    {
                        // Cell (x, y) lands at pixel (x * TileWidth, y * TileHeight) using its own
                        // layer's tileset; upper layers drawn later overwrite only where their
                        // pixels have nonzero alpha.
                        ts.ComposeTile(t, target, PixelWidth, PixelHeight, x * ts.TileWidth, y * ts.TileHeight);
                    }
                }
            }
        }
    }

    public TileMapSnapshot Snapshot() => new(Layers.Select(l => l.CloneData()).ToArray(), ActiveLayerIndex);

    public void Restore(TileMapSnapshot snapshot)
    {
        Layers.Clear();
        Layers.AddRange(snapshot.Layers.Select(l => l.CloneData()));
        // Restored layers are cloned again, so one snapshot can be restored repeatedly; the index
        // is clamped to the new layer count, or 0 when empty.
        ActiveLayerIndex = Layers.Count > 0 ? Math.Clamp(snapshot.ActiveLayer, 0, Layers.Count - 1) : 0;
    }
}
