/*
 * Saves a tile map as one JSON document and loads it back. Save lists the distinct tilesets the
 * layers use, embeds each atlas as base64 PNG text, and stores each layer with an index into that
 * list and its cells run-length encoded by TileDataCodec. Load decodes the atlases first so layers
 * can then resolve their indices, and it skips layers whose index or size is unusable instead of
 * failing.
 */
using System.Text.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Core.Tiles;

/// <summary>
/// The .fleckmap document — one JSON file holding the whole map: its
/// tileset atlases as embedded PNGs, its grid, and its layers with
/// run-length encoded cells.
/// </summary>
public static class FleckTileMap
{
    public const string Extension = ".fleckmap";

    private sealed class MapDto
    {
        public int Version { get; set; } = 1;
        public string Name { get; set; } = "map";
        public int Width { get; set; }
        public int Height { get; set; }
        public int ActiveLayer { get; set; }
        public List<TilesetDto> Tilesets { get; set; } = new();
        public List<LayerDto> Layers { get; set; } = new();
    }

    private sealed class TilesetDto
    {
        public string Name { get; set; } = "tiles";
        public string Png { get; set; } = "";   // embedded atlas, base64
        public int TileWidth { get; set; }
        public int TileHeight { get; set; }
        public int Columns { get; set; }
        public int Count { get; set; }
        public string? SourcePath { get; set; }

        public int OffsetX { get; set; }
        public int OffsetY { get; set; }
        public int SeparationX { get; set; }
        public int SeparationY { get; set; }

        public List<int>? Terrain { get; set; }   // the 16-mask terrain table when set
    }

    private sealed class LayerDto
    {
        public string Name { get; set; } = "Tiles";
        public bool Visible { get; set; } = true;
        public int Width { get; set; }
        public int Height { get; set; }
        public int Tileset { get; set; }
        /// <summary>
        /// Run-length stream from TileDataCodec.Compress; on load it is decoded to Width × Height
        /// cells, and a short stream leaves the tail empty.
        /// </summary>
        public List<long> Cells { get; set; } = new();
    }

    public static void Save(string path, TileMap map)
    {
        // Each tileset is listed once, in order of first use by a layer, so layers sharing a
        // tileset share one embedded atlas; IndexOf below always finds it because the list is
        // built from these same layers.
        var tilesets = new List<Tileset>();
        foreach (var layer in map.Layers)
            if (!tilesets.Contains(layer.Tileset)) tilesets.Add(layer.Tileset);

        var dto = new MapDto
        {
            Name = map.Name,
            Width = map.PixelWidth,
            Height = map.PixelHeight,
            ActiveLayer = map.ActiveLayerIndex,
            Tilesets = tilesets.Select(ts => new TilesetDto
            {
                Name = ts.Name,
                Png = EncodeAtlas(ts.Atlas),
                TileWidth = ts.TileWidth,
                TileHeight = ts.TileHeight,
                Columns = ts.Columns,
                Count = ts.Count,
                OffsetX = ts.OffsetX,
                OffsetY = ts.OffsetY,
                SeparationX = ts.SeparationX,
                SeparationY = ts.SeparationY,
                SourcePath = ts.SourcePath,
                Terrain = ts.Terrain == null ? null : new List<int>(ts.Terrain),
            }).ToList(),
            Layers = map.Layers.Select(l => new LayerDto
            {
                Name = l.Name,
                Visible = l.Visible,
                Width = l.Width,
                Height = l.Height,
                Tileset = tilesets.IndexOf(l.Tileset),
                Cells = TileDataCodec.Compress(l.Cells),
            }).ToList(),
        };
        File.WriteAllText(path, JsonSerializer.Serialize(dto));
    }

    public static TileMap Load(string path)
    {
        // Deserialize gives null for a bare JSON null, which is turned into an
        // InvalidDataException here.
        var dto = JsonSerializer.Deserialize<MapDto>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Empty or invalid .fleckmap file.");

        var tilesets = new List<Tileset>();
        foreach (var t in dto.Tilesets)
        {
            var atlas = Image.Load<Rgba32>(Convert.FromBase64String(t.Png));
            tilesets.Add(new Tileset
            {
                Atlas = atlas,
                Name = t.Name,
                TileWidth = Math.Max(1, t.TileWidth),
                TileHeight = Math.Max(1, t.TileHeight),
                Columns = Math.Max(1, t.Columns),
                Count = Math.Max(1, t.Count),
                OffsetX = t.OffsetX,
                OffsetY = t.OffsetY,
                SeparationX = t.SeparationX,
                SeparationY = t.SeparationY,
                SourcePath = t.SourcePath,
                Terrain = t.Terrain is { Count: > 0 }
                    ? t.Terrain.Concat(Enumerable.Repeat(0, 16))
                        .Take(16).ToArray()
                    : null,
            });
        }

        var map = new TileMap(dto.Width, dto.Height) { Name = dto.Name };
        foreach (var l in dto.Layers)
        {
            // A layer with an unknown tileset index or an empty size is skipped rather than
            // rejected, so the rest of the map still loads.
            if (l.Tileset < 0 || l.Tileset >= tilesets.Count) continue;
            if (l.Width <= 0 || l.Height <= 0) continue;
            // The product is taken in long so a huge width and height cannot overflow int before
            // the check; past it, Width * Height fits the int count Decompress needs.
            if ((long)l.Width * l.Height > Array.MaxLength) continue;
            map.Layers.Add(new TileLayer
            {
                Name = l.Name,
                Visible = l.Visible,
                Width = l.Width,
                Height = l.Height,
                Tileset = tilesets[l.Tileset],
                Cells = TileDataCodec.Decompress(l.Cells, l.Width * l.Height),
            });
        }
        // Skipped layers can shrink the list, so the stored index is clamped; e.g. a stored 5 with
        // three layers loaded selects index 2.
        map.ActiveLayerIndex = map.Layers.Count > 0
            ? Math.Clamp(dto.ActiveLayer, 0, map.Layers.Count - 1) : 0;
        return map;
    }

    private static string EncodeAtlas(Image<Rgba32> atlas)
    {
        using var ms = new MemoryStream();
        atlas.Save(ms, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
        return Convert.ToBase64String(ms.ToArray());
    }
}
