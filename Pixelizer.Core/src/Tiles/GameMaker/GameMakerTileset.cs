/*
 * Loads a GameMaker tileset .yy into a Tileset, caching successful loads in a static dictionary
 * keyed by path. Tile size, offset, separation and count are read under either of two key
 * spellings. The atlas image is found through the tileset's sprite reference, resolved against the
 * project root, and loaded with ImageSharp; columns and rows are then derived from the atlas size.
 * Failures return null and are not cached, while cached entries are returned unchanged until
 * ClearCache empties the cache.
 */
using System.Text.Json.Nodes;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Core.Tiles.GameMaker;

internal static class GameMakerTileset
{
    /// <summary>
    /// Keys are the path strings as passed in, compared case-insensitively, so different spellings
    /// of one file get separate entries.
    /// </summary>
    private static readonly Dictionary<string, Tileset> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static Tileset? Load(string tilesetYyPath, string? projectRoot)
    {
        if (Cache.TryGetValue(tilesetYyPath, out var hit))
            return hit;
        if (!File.Exists(tilesetYyPath))
            return null;

        var root = GameMakerYy.Parse(tilesetYyPath);
        var name = GameMakerYy.Name(root) ?? Path.GetFileNameWithoutExtension(tilesetYyPath);
        // Tile size defaults to 16; offsets, separations and count default to 0.
        var tileWidth = FirstInt(root, ["tilewidth", "tileWidth"], 16);
        var tileHeight = FirstInt(root, ["tileheight", "tileHeight"], 16);
        var offsetX = FirstInt(root, ["tilexoff", "tileXoff"]);
        var offsetY = FirstInt(root, ["tileyoff", "tileYoff"]);
        var spacingX = FirstInt(root, ["tilehsep", "tileHsep"]);
        var spacingY = FirstInt(root, ["tilevsep", "tileVsep"]);
        var declaredCount = FirstInt(root, ["tile_count", "tileCount"]);

        var image = ResolveSpriteImage(root["spriteId"] as JsonObject, projectRoot);
        if (image is null || !File.Exists(image))
            return null;
        Image<Rgba32> atlas;
        try
        {
            atlas = Image.Load<Rgba32>(image);
        }
        catch
        {
            return null;
        }

        // The stored slicing formula, not a margin subtraction.
        var columns = Math.Max(1, (atlas.Width - offsetX + spacingX) / Math.Max(1, tileWidth + spacingX));
        var rows = Math.Max(1, (atlas.Height - offsetY + spacingY) / Math.Max(1, tileHeight + spacingY));
        // A positive declared count wins; otherwise every grid cell counts as a tile.
        var count = declaredCount > 0 ? declaredCount : columns * rows;

        var tileset = new Tileset
        {
            Atlas = atlas,
            Name = name,
            TileWidth = tileWidth,
            TileHeight = tileHeight,
            Columns = columns,
            Count = count,
            OffsetX = offsetX,
            OffsetY = offsetY,
            SeparationX = spacingX,
            SeparationY = spacingY
        };
        Cache[tilesetYyPath] = tileset;
        return tileset;
    }

    /// <summary>
    /// A tileset's tile graphics are its sprite's first frame. Any .png in the sprite folder
    /// is a last-resort match when that frame can't be found through the .yy.
    /// </summary>
    private static string? ResolveSpriteImage(JsonObject? spriteRef, string? projectRoot)
    {
        // Without a project root the sprite reference cannot be resolved.
        var sprite = projectRoot is null ? null : GameMakerYy.ResolveRef(spriteRef, projectRoot);
        if (sprite is null || !File.Exists(sprite))
            return null;
        var dir = Path.GetDirectoryName(sprite)!;
        try
        {
            var root = GameMakerYy.Parse(sprite);
            // The first frame's name is read from "name", falling back to "%Name".
            if (root["frames"] is JsonArray { Count: > 0 } frames
                && frames[0] is JsonObject first
                && ((first["name"] as JsonValue)?.GetValue<string>() ?? (first["%Name"] as JsonValue)?.GetValue<string>())
                    is { Length: > 0 } frameName)
            {
                var png = Path.Combine(dir, frameName + ".png");
                if (File.Exists(png))
                    return png;
            }
        }
        catch
        {
            // unreadable .yy → filesystem fallback below
        }

        // Returns the first .png the filesystem enumerates, or null if the folder has none.
        return Directory.EnumerateFiles(dir, "*.png", SearchOption.TopDirectoryOnly).FirstOrDefault();
    }

    /// <summary>
    /// Takes the first key holding a number, rounded to the nearest int (15.6 → 16; Math.Round
    /// sends 2.5 to 2).
    /// </summary>
    private static int FirstInt(JsonObject node, string[] keys, int fallback = 0)
    {
        foreach (var key in keys)
            if ((node[key] as JsonValue)?.TryGetValue<double>(out var value) == true)
                return (int)Math.Round(value);
        return fallback;
    }

    /// <summary>
    /// Entries stay cached until this is called, so later edits to a tileset file are not seen
    /// before then.
    /// </summary>
    public static void ClearCache() => Cache.Clear();
}
