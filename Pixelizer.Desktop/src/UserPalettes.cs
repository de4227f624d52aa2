/*
 * Keeps user palettes in a list that is read from palettes.json in a "Fleck" folder under
 * application data the first time Cache is used. Every successful Add, Update, ImportOrUpdate or
 * Delete then rewrites the whole file from that list. Colors are kept on disk as hex strings and
 * are turned back into Rgba32 values when loading.
 */
using System.IO;
using System.Text.Json;
using Pixelizer.Desktop.I18n;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Desktop;

public static class UserPalettes
{
    /// <summary>
    /// On-disk form of one palette, with colors as "#RRGGBB" strings written by Hex.
    /// </summary>
    private sealed class StoredPalette
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Subtitle { get; set; } = "";
        public string[] Colors { get; set; } = [];
    }

    private static readonly string Dir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Fleck");
    private static readonly string JsonPath = Path.Combine(Dir, "palettes.json");

    private static List<FleckPalette>? _cache;
    /// <summary>
    /// Loads the file only on first access; later calls share this one list, so changes made
    /// through the methods below stay in memory even when Save fails.
    /// </summary>
    private static List<FleckPalette> Cache => _cache ??= Load();
    public static IReadOnlyList<FleckPalette> All => Cache;

    public static FleckPalette Add(string name, string subtitle, Rgba32[] colors)
    {
        // Clones the colors so later edits to the caller's array don't change the stored palette;
        // the id is a 32-digit hex GUID with no dashes.
        var p = new FleckPalette(name, subtitle, (Rgba32[])colors.Clone(), Guid.NewGuid().ToString("N"));
        Cache.Add(p);
        Save();
        return p;
    }

    public static FleckPalette? Update(string id, string name, string subtitle, Rgba32[] colors)
    {
        var i = Cache.FindIndex(p => p.Id == id);
        // An unknown id changes nothing and returns null.
        if (i < 0) return null;
        var p = new FleckPalette(name, subtitle, (Rgba32[])colors.Clone(), id);
        Cache[i] = p;
        Save();
        return p;
    }

    public static bool ImportOrUpdate(string id, string name, string subtitle, Rgba32[] colors)
    {
        // Returns false and stores nothing for a blank id or an empty color array.
        if (string.IsNullOrWhiteSpace(id) || colors.Length == 0) return false;
        var p = new FleckPalette(name, subtitle, (Rgba32[])colors.Clone(), id);
        var i = Cache.FindIndex(p => p.Id == id);
        if (i < 0)
        {
            Cache.Add(p);
            Save();
            return true;
        }

        var old = Cache[i];
        // Skips the write when name, subtitle and every color match, so the return value tells the
        // caller whether anything changed.
        if (old.Name == name && old.Subtitle == subtitle && old.Colors.SequenceEqual(colors))
            return false;
        Cache[i] = p;
        Save();
        return true;
    }

    public static bool Delete(string id)
    {
        bool removed = Cache.RemoveAll(p => p.Id == id) > 0;
        if (removed) Save();
        return removed;
    }

    private static List<FleckPalette> Load()
    {
        try
        {
            if (!File.Exists(JsonPath)) return new List<FleckPalette>();
            // Any read or parse exception falls through to the catch and yields an empty list.
            List<StoredPalette> stored = JsonSerializer.Deserialize<List<StoredPalette>>(File.ReadAllText(JsonPath)) ?? [];
            // Drops entries with a blank id or no colors, drops color strings that fail to parse,
            // then drops palettes left with no colors; for example ["#FF0000", "zz"] keeps one
            // color.
            return stored
                .Where(s => !string.IsNullOrWhiteSpace(s.Id) && s.Colors.Length > 0)
                .Select(s => new FleckPalette(
                    string.IsNullOrWhiteSpace(s.Name) ? Localizer.T("PalUnnamed") : s.Name,
                    s.Subtitle ?? "",
                    s.Colors.Select(ParseHex).Where(c => c.HasValue).Select(c => c!.Value).ToArray(),
                    s.Id))
                .Where(p => p.Colors.Length > 0)
                .ToList();
        }
        catch
        {
            return new List<FleckPalette>();
        }
    }

    private static void Save()
    {
        try
        {
            // Errors here are swallowed, so a failed write leaves the cache changed but the file
            // unchanged.
            Directory.CreateDirectory(Dir);
            List<StoredPalette> stored = Cache
                .Select(p => new StoredPalette
                {
                    Id = p.Id ?? Guid.NewGuid().ToString("N"),
                    Name = p.Name,
                    Subtitle = p.Subtitle,
                    Colors = p.Colors.Select(Hex).ToArray()
                })
                .ToList();
            File.WriteAllText(JsonPath, JsonSerializer.Serialize(stored, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
        }
    }

    private static Rgba32? ParseHex(string hex)
    {
        try { return Rgba32.ParseHex(hex); } catch { return null; }
    }

    /// <summary>
    /// Writes only red, green and blue as two uppercase hex digits each, so alpha is not stored;
    /// R=255, G=16, B=0 gives "#FF1000".
    /// </summary>
    private static string Hex(Rgba32 c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";
}
