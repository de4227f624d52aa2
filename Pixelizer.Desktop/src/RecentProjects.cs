using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Pixelizer.Desktop;

/// <summary>One Start Screen entry: a saved project on disk plus its generated thumbnail
/// PNG. Metadata lives in a small JSON file; thumbnails are files so the list stays cheap
/// to load and serialize. <see cref="FilePath"/> is the canonical full path; an entry whose
/// file was moved or deleted is filtered out when the list is read.</summary>
public sealed class RecentProject
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "sprite";
    public int Width { get; set; }
    public int Height { get; set; }
    public string FilePath { get; set; } = "";
    public string ThumbPath { get; set; } = "";
    public DateTime UpdatedUtc { get; set; }
}

/// <summary>Disk-backed recent-projects list for the Start Screen. State lives under
/// %APPDATA%/Fleck: a <c>recents.json</c> metadata file and a <c>thumbs/&lt;id&gt;.png</c>
/// per entry, thumbnails scaled to fit 256px with nearest-neighbor to keep pixel
/// art sharp. Entries whose source file is gone are filtered out on read.</summary>
public static class RecentProjects
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Fleck");
    private static readonly string ThumbDir = Path.Combine(Dir, "thumbs");
    private static readonly string JsonPath = Path.Combine(Dir, "recents.json");
    private const int MaxEntries = 12;

    public static IReadOnlyList<RecentProject> List()
    {
        // Hides entries whose file is gone without removing them from recents.json, so a file that
        // comes back shows again.
        return Load().Where(e => SafeExists(e.FilePath)).OrderByDescending(e => e.UpdatedUtc).ToList();
    }

    public static void Record(string filePath, string kind, Image<Rgba32> image, string? name = null)
    {
        try
        {
            Directory.CreateDirectory(ThumbDir);
            // Drops any older entry for the same file, comparing full paths case-insensitively, so
            // re-saving a project moves it to the front instead of duplicating it.
            var all = Load();
            var list = all.Where(e => !PathEquals(e.FilePath, filePath)).ToList();
            // The dropped entry's thumbnail goes with it.
            foreach (var old in all.Except(list)) TryDelete(old.ThumbPath);
            // A fresh id per record gives each save its own thumbnail file name.
            var id = Guid.NewGuid().ToString("N");
            var thumbPath = Path.Combine(ThumbDir, id + ".png");
            using (var thumb = MakeThumb(image))
                thumb.Save(thumbPath, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
            list.Insert(0, new RecentProject
            {
                Id = id,
                Name = name ?? Path.GetFileNameWithoutExtension(filePath),
                Kind = kind,
                Width = image.Width,
                Height = image.Height,
                FilePath = filePath,
                ThumbPath = thumbPath,
                UpdatedUtc = DateTime.UtcNow,
            });
            // Entries past MaxEntries fall off the end, so their thumbnails are deleted here;
            // otherwise the thumbs folder would keep orphaned PNGs.
            foreach (var e in list.Skip(MaxEntries)) TryDelete(e.ThumbPath);
            Save(list.Take(MaxEntries).ToList());
        }
        catch { /* recents are a nicety — never fail the load/save */ }
    }

    private static Image<Rgba32> MakeThumb(Image<Rgba32> src)
    {
        // Images already within 256px are copied at their own size, never enlarged.
        if (src.Width <= 256 && src.Height <= 256) return src.Clone();
        // Scales the longer side to 256. A 1000x300 image gets scale 0.256 and becomes 256x76; the
        // shorter side is truncated, and Math.Max keeps it at least 1.
        var scale = 256.0 / Math.Max(src.Width, src.Height);
        return src.Clone(c => c.Resize(Math.Max(1, (int)(src.Width * scale)), Math.Max(1, (int)(src.Height * scale)),
            KnownResamplers.NearestNeighbor));
    }

    private static List<RecentProject> Load()
    {
        try
        {
            if (!File.Exists(JsonPath)) return new List<RecentProject>();
            // A missing, empty-null or unreadable file all yield an empty list, so callers never
            // see an exception.
            return JsonSerializer.Deserialize<List<RecentProject>>(File.ReadAllText(JsonPath)) ?? new List<RecentProject>();
        }
        catch { return new List<RecentProject>(); }
    }

    private static void Save(List<RecentProject> list)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(JsonPath, JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    private static bool SafeExists(string path)
    {
        try { return File.Exists(path); }
        catch { return false; }
    }

    private static bool PathEquals(string a, string b)
    {
        // If either path cannot be resolved, falls back to comparing the raw strings.
        try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
