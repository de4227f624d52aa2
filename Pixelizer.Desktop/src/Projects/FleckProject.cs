/*
 * Manages a folder-based art workspace made of a JSON manifest (id, name, palette), a scanned tree
 * of asset files, and a cache of PNG thumbnails under .thumbs. Create, OpenFolder and Load each
 * build a FleckProject and finish with Rescan, so Tree, Files and ScanSignature match the folder;
 * Create and a manifest-less OpenFolder also Save a manifest first. Thumbnails are keyed by
 * ProjectFile.Id and regenerated by EnsureThumb when the art file was written after its thumb.
 * NoteSaved writes a thumb and then rescans, so newly saved files appear. Most file I/O swallows
 * exceptions, so failures show up as null results or missing files rather than errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Pixelizer.Core.Tiles;
using Pixelizer.Desktop.Editor;

namespace Pixelizer.Desktop.Projects;

/// <summary>One asset in a project</summary>
public sealed class ProjectFile
{
    /// <summary>Keys the cached thumbnail</summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "untitled";
    /// <summary>
    /// EnsureThumb branches on this value: "tilemap" and "image" have their own renderers, and any
    /// other value is loaded as a .fleck document.
    /// </summary>
    public string Kind { get; set; } = "sprite";     // sprite | tilemap | image
    public int Frames { get; set; } = 1;

    /// <summary>Project-dir-relative, '/'-separated</summary>
    public string RelPath { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>
    /// Its Ticks feed SignatureOf, so a changed value alters ScanSignature.
    /// </summary>
    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// A Fleck workspace: a folder of .fleck/.fleckmap/image art with one shared palette
/// </summary>
public sealed class FleckProject
{
    public const string ManifestName = "project.fleckproj";
    public const string Extension = ".fleckproj";
    /// <summary>
    /// Lives inside the project folder and holds one PNG per ProjectFile.Id.
    /// </summary>
    const string ThumbsDir = ".thumbs";

    public string Id { get; private set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "untitled";

    /// <summary>Project folder; roots the tree scan</summary>
    public string Dir { get; private set; } = "";

    /// <summary>
    /// Load replaces this default with the palette read from the manifest.
    /// </summary>
    public FleckPalette Palette { get; set; } = FleckPalettes.Builtins[0];

    /// <summary>Whole-tree grouping (schema 2); Files stays the flat asset list</summary>
    ProjectNode _tree = new() { IsFolder = true };
    public ProjectNode Tree => _tree;
    /// <summary>
    /// Rescan swaps in a new list, so a reference held from before a rescan keeps the old entries.
    /// </summary>
    public IReadOnlyList<ProjectFile> Files => _files;
    List<ProjectFile> _files = new();

    /// <summary>Content signature from the last Rescan; equal signature = no structural change</summary>
    public string ScanSignature { get; private set; } = "";

    public string ManifestPath => Path.Combine(Dir, ManifestName);

    /// <summary>Re-scan the folder tree (grouping + flat assets)</summary>
    public void Rescan()
    {
        // The tree is scanned first because Assets derives the flat list from it, and the
        // signature is taken from that same tree.
        _tree = ProjectScanner.Scan(Dir);
        _files = ProjectScanner.Assets(_tree).ToList();
        ScanSignature = SignatureOf(_tree);
    }

    /// <summary>Cheap structural signature: folders, asset paths, mtimes, frames</summary>
    static string SignatureOf(ProjectNode root)
    {
        var sb = new StringBuilder();
        void Walk(ProjectNode node)
        {
            // Worked example: a folder "art" adds "/art\n", and a 2-frame file "art/a.fleck" adds
            // ":art/a.fleck@<ticks>x2\n". The walk is depth-first in child order, so a reordering
            // also changes the signature.
            sb.Append(node.IsFolder ? '/' : ':').Append(node.RelPath);
            if (node.File is not null) sb.Append('@').Append(node.File.UpdatedUtc.Ticks).Append('x').Append(node.File.Frames);
            sb.Append('\n');
            foreach (var c in node.Children) Walk(c);
        }
        Walk(root);
        return sb.ToString();
    }

    /// <summary>
    /// GetFullPath normalizes separators and any ".." segments in RelPath.
    /// </summary>
    public string FullPath(ProjectFile file) => Path.GetFullPath(Path.Combine(Dir, file.RelPath));
    public string ThumbPath(ProjectFile file) => Path.Combine(Dir, ThumbsDir, file.Id + ".png");

    public bool Contains(string path)
    {
        try
        {
            // The trailing separator keeps "C:\proj" from matching "C:\project2\x". The comparison
            // ignores case, and a malformed path returns false.
            string root = Path.GetFullPath(Dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Free absolute path for a new asset named <paramref name="name"/> of the given kind in this project</summary>
    public string SuggestPath(string name, string kind)
    {
        string ext = kind == "tilemap" ? ".fleckmap" : ".fleck";
        string stem = SafeFileName(string.IsNullOrWhiteSpace(name) ? kind : name);
        string path = Path.Combine(Dir, stem + ext);
        // Worked example: "Hero" as a sprite becomes Hero.fleck, or Hero_2.fleck if that exists,
        // then Hero_3.fleck, and so on. Only existing files are checked.
        for (int n = 2; File.Exists(path); n++) path = Path.Combine(Dir, $"{stem}_{n}{ext}");
        return path;
    }

    /// <summary>
    /// Record that a project-member file at <paramref name="path"/> was saved: its thumb is
    /// regenerated and the project rescanned. Returns the file entry
    /// </summary>
    public ProjectFile? NoteSaved(string path, string kind, string name, Image<Rgba32>? thumbnail)
    {
        string rel = Relative(path);
        string id = ProjectScanner.IdFor(rel);
        // The thumb is written under the id derived from the relative path before the rescan that
        // produces the entry.
        WriteThumb(id, thumbnail);
        Rescan();   // full rescan: new files need the (possibly nested) tree too
        // Matches on full paths ignoring case, and returns null if the scan did not list the file.
        return _files.FirstOrDefault(f => PathEquals(FullPath(f), path));
    }

    /// <summary>Refresh a member's cached thumbnail</summary>
    public void UpdateThumb(ProjectFile file, Image<Rgba32>? thumbnail) => WriteThumb(file.Id, thumbnail);

    /// <summary>
    /// Cached thumbnail PNG for the grid; generated lazily when missing/stale. Returns the
    /// path (null if the source can't be read)
    /// </summary>
    public string? EnsureThumb(ProjectFile file)
    {
        string thumb = ThumbPath(file);
        // A thumb that is not stale is returned without reading the art file.
        if (File.Exists(thumb) && !IsStale(thumb, FullPath(file))) return thumb;
        try
        {
            string path = FullPath(file);
            if (!File.Exists(path)) return null;
            // The rendered image is disposed after WriteThumb has saved its own copy.
            using var img = file.Kind switch
            {
                "tilemap" => PaletteRecolor.ThumbnailMap(FleckTileMap.Load(path)),
                "image" => Image.Load<Rgba32>(path),   // plain image: itself
                _ => PaletteRecolor.Thumbnail(FleckIO.Load(path).Document),
            };
            WriteThumb(file.Id, img);
            // WriteThumb swallows failures, so checking that the file exists decides between the
            // path and null.
            return File.Exists(thumb) ? thumb : null;
        }
        catch { return null; }
    }

    public static FleckProject Create(string parentDir, string name, FleckPalette palette)
    {
        // UniqueDir reuses an existing empty folder, and only a non-empty one gets a numeric
        // suffix.
        string dir = UniqueDir(parentDir, SafeFileName(string.IsNullOrWhiteSpace(name) ? "project" : name));
        Directory.CreateDirectory(dir);
        Directory.CreateDirectory(Path.Combine(dir, ThumbsDir));

        var p = new FleckProject
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = string.IsNullOrWhiteSpace(name) ? "untitled" : name.Trim(),
            Dir = dir,
            Palette = palette,
        };
        p.Save();
        p.Rescan();
        return p;
    }

    /// <summary>
    /// Treat any folder as a project: use its manifest if present, else synthesize one over a
    /// fresh identity
    /// </summary>
    public static FleckProject OpenFolder(string dir, FleckPalette? palette = null)
    {
        string full = Path.GetFullPath(dir);
        if (!Directory.Exists(full)) throw new DirectoryNotFoundException(full);
        string manifest = Path.Combine(full, ManifestName);
        // An existing manifest wins, and the palette argument is then ignored.
        if (File.Exists(manifest)) return Load(manifest);
        var p = new FleckProject
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar)) is { Length: > 0 } n ? n : "untitled",
            Dir = full,
            Palette = palette ?? FleckPalettes.Builtins[0],
        };
        p.Save();
        p.Rescan();
        return p;
    }

    /// <summary>A thumb is stale when the art file is newer than it: file mtime &gt; thumb mtime</summary>
    static bool IsStale(string thumb, string art)
    {
        // An I/O error or a missing art file counts as fresh, so EnsureThumb keeps returning the
        // existing thumb.
        try { return File.Exists(art) && File.GetLastWriteTimeUtc(art) > File.GetLastWriteTimeUtc(thumb); }
        catch { return false; }
    }

    void WriteThumb(string id, Image<Rgba32>? image)
    {
        try
        {
            Directory.CreateDirectory(Path.Combine(Dir, ThumbsDir));
            // Both branches of MakeThumb return a new image, so disposing it leaves the caller's
            // image intact.
            using var thumb = MakeThumb(image!);
            thumb.Save(Path.Combine(Dir, ThumbsDir, id + ".png"), new SixLabors.ImageSharp.Formats.Png.PngEncoder());
        }
        catch { /* thumbnails are best-effort */ }
    }

    static Image<Rgba32> MakeThumb(Image<Rgba32> src)
    {
        if (src.Width <= 256 && src.Height <= 256) return src.Clone();
        // Worked example: 512x128 gives scale 0.5 and a 256x64 result; 1000x3 gives 256x0, and the
        // Max(1, …) clamp turns that into 256x1. Nearest-neighbour resampling keeps pixel edges
        // hard.
        double scale = 256.0 / Math.Max(src.Width, src.Height);
        return src.Clone(c => c.Resize(
            Math.Max(1, (int)(src.Width * scale)),
            Math.Max(1, (int)(src.Height * scale)),
            KnownResamplers.NearestNeighbor));
    }

    string Relative(string path)
    {
        // Backslashes become '/' to match the RelPath format. If the relative path cannot be
        // computed, the bare file name is used.
        try { return Path.GetRelativePath(Dir, path).Replace('\\', '/'); }
        catch { return Path.GetFileName(path); }
    }

    #region Manifest I/O

    sealed class ProjectDto
    {
        /// <summary>
        /// Written on every Save, but Load does not check it.
        /// </summary>
        public int Version { get; set; } = 2;
        public string Id { get; set; } = "";
        public string Name { get; set; } = "untitled";
        public PaletteDto Palette { get; set; } = new();
    }

    sealed class PaletteDto
    {
        public string? Id { get; set; }
        public string Name { get; set; } = "RISO-16";
        public string Subtitle { get; set; } = "";
        public List<string> Colors { get; set; } = new();
    }

    public static FleckProject Load(string manifestOrDir)
    {
        // Accepts either the project folder or the manifest path itself.
        string manifest = Directory.Exists(manifestOrDir)
            ? Path.Combine(manifestOrDir, ManifestName)
            : manifestOrDir;
        string json = File.ReadAllText(manifest);
        // A JSON literal null deserializes to null and is turned into this error, while malformed
        // JSON throws from the serializer.
        var dto = JsonSerializer.Deserialize<ProjectDto>(json) ?? throw new InvalidDataException("Empty or invalid project file.");

        var p = new FleckProject
        {
            Id = string.IsNullOrWhiteSpace(dto.Id) ? Guid.NewGuid().ToString("N") : dto.Id,
            Name = string.IsNullOrWhiteSpace(dto.Name) ? "untitled" : dto.Name,
            Dir = Path.GetDirectoryName(Path.GetFullPath(manifest)) ?? "",
            Palette = ReadPalette(dto.Palette ?? new PaletteDto()),
        };
        p.Rescan();
        return p;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            var dto = new ProjectDto
            {
                Id = Id,
                Name = Name,
                Palette = new PaletteDto
                {
                    Name = Palette.Name,
                    Id = Palette.Id,
                    Subtitle = Palette.Subtitle,
                    Colors = Palette.Colors.Select(Hex).ToList(),
                },
            };
            // Errors are swallowed, so the manifest can be missing without any error being
            // reported.
            File.WriteAllText(ManifestPath, JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* project save is best-effort */ }
    }

    static FleckPalette ReadPalette(PaletteDto dto)
    {
        // Entries that fail to parse are dropped, and if none remain the first builtin palette's
        // colors are used.
        var colors = dto.Colors.Select(SafeParseHex).Where(c => c.HasValue).Select(c => c!.Value).ToArray();
        if (colors.Length == 0) colors = FleckPalettes.Builtins[0].Colors;
        string? id = string.IsNullOrWhiteSpace(dto.Id) ? null : dto.Id;
        return new FleckPalette(
            string.IsNullOrWhiteSpace(dto.Name) ? "Palette" : dto.Name,
            dto.Subtitle ?? "",
            colors,
            id);
    }

    static Rgba32? SafeParseHex(string hex)
    {
        try { return Rgba32.ParseHex(hex); }
        catch { return null; }
    }

    static string Hex(Rgba32 c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    #endregion

    #region helpers

    static bool PathEquals(string a, string b)
    {
        // Compares ignoring case. If either path cannot be normalized, the raw strings are
        // compared instead.
        try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    }

    static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    static string SafeFileName(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Every character invalid for a file name on this platform becomes '_', and trailing dots
        // are then removed; for example "Hero?." becomes "Hero_" where '?' is invalid.
        string s = new(name.Trim().Select(ch => Array.IndexOf(invalid, ch) >= 0 ? '_' : ch).ToArray());
        s = s.Trim().TrimEnd('.');
        return string.IsNullOrWhiteSpace(s) ? "untitled" : s;
    }

    static string UniqueDir(string parent, string baseName)
    {
        string path = Path.Combine(parent, baseName);
        // Worked example: with "Art" present and non-empty, the loop tries "Art_2", then "Art_3",
        // stopping at the first name that is missing or empty.
        for (int n = 2; Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any(); n++)
            path = Path.Combine(parent, $"{baseName}_{n}");
        return path;
    }

    #endregion
}
