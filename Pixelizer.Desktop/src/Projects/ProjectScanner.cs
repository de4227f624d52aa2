using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Pixelizer.Desktop.Projects;

/// <summary>One entry of a project's folder tree: a folder, or a file (<see cref="File"/> set when Fleck can open it).</summary>
public sealed class ProjectNode
{
    public bool IsFolder { get; init; }

    /// <summary>Project-dir-relative, '/'-separated; "" for the root.</summary>
    public string RelPath { get; init; } = "";
    public ProjectFile? File { get; init; }
    public List<ProjectNode> Children { get; } = new();

    public string Name => RelPath.Length == 0 ? "" : RelPath[(RelPath.LastIndexOf('/') + 1)..];
}

/// <summary>Walks a project folder: every file is listed, the art Fleck opens carries a <see cref="ProjectFile"/>.</summary>
public static class ProjectScanner
{
    static readonly string[] SpriteExt = { ".fleck", ".xfleck" };
    static readonly string[] ImageExt = { ".png", ".gif", ".jpg", ".jpeg", ".bmp" };

    public static bool IsHandled(string path) =>
        HasExt(path, SpriteExt) || HasExt(path, ImageExt) || HasExt(path, ".fleckmap");

    /// <summary>sprite | tilemap | image.</summary>
    public static string KindOf(string path) =>
        HasExt(path, ".fleckmap") ? "tilemap" : HasExt(path, ImageExt) ? "image" : "sprite";

    /// <summary>Stable id of a relative path (the same path gives the same id every time); a valid file name.</summary>
    public static string IdFor(string relPath)
    {
        string key = relPath.Replace('\\', '/').Trim('/').ToLowerInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)), 0, 16).ToLowerInvariant();
    }

    /// <summary>The folder tree under <paramref name="dir"/>; hidden entries (".git", ".thumbs", …) are skipped.</summary>
    public static ProjectNode Scan(string dir)
    {
        var root = new ProjectNode { IsFolder = true, RelPath = "" };
        if (Directory.Exists(dir)) Walk(dir, root, "");
        return root;
    }

    /// <summary>Every art file of the tree, depth first.</summary>
    public static IEnumerable<ProjectFile> Assets(ProjectNode root)
    {
        if (root.File is not null) yield return root.File;
        foreach (var child in root.Children)
            foreach (var f in Assets(child))
                yield return f;
    }

    static void Walk(string fullDir, ProjectNode node, string rel)
    {
        IEnumerable<string> dirs, files;
        try
        {
            dirs = Directory.GetDirectories(fullDir).Where(d => !Hidden(d)).OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToList();
            files = Directory.GetFiles(fullDir).Where(f => !Hidden(f)).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch { return; }

        foreach (var d in dirs)
        {
            var child = new ProjectNode { IsFolder = true, RelPath = Join(rel, Path.GetFileName(d)) };
            Walk(d, child, child.RelPath);
            node.Children.Add(child);
        }
        foreach (var f in files)
        {
            string r = Join(rel, Path.GetFileName(f));
            node.Children.Add(new ProjectNode { RelPath = r, File = IsHandled(f) ? Describe(f, r) : null });
        }
    }

    static ProjectFile Describe(string full, string rel)
    {
        var file = new ProjectFile
        {
            Id = IdFor(rel),
            Name = Path.GetFileNameWithoutExtension(full),
            Kind = KindOf(full),
            RelPath = rel,
            UpdatedUtc = File.GetLastWriteTimeUtc(full),
        };
        try
        {
            if (file.Kind == "image")
            {
                var info = SixLabors.ImageSharp.Image.Identify(full);
                if (info is not null) { file.Width = info.Width; file.Height = info.Height; }
            }
            else if (!Directory.Exists(full))
            {
                // The JSON header is enough: size and frame count, no layer decoding.
                using var json = JsonDocument.Parse(File.ReadAllText(full));
                var r = json.RootElement;
                if (r.TryGetProperty("Width", out var w) && w.TryGetInt32(out var wi)) file.Width = wi;
                if (r.TryGetProperty("Height", out var h) && h.TryGetInt32(out var hi)) file.Height = hi;
                if (r.TryGetProperty("Frames", out var fr) && fr.ValueKind == JsonValueKind.Array)
                    file.Frames = Math.Max(1, fr.GetArrayLength());
            }
        }
        catch { /* an unreadable file still lists, with no size */ }
        return file;
    }

    static bool Hidden(string path) => Path.GetFileName(path).StartsWith('.');
    static string Join(string rel, string name) => rel.Length == 0 ? name : rel + "/" + name;
    static bool HasExt(string path, params string[] exts) =>
        exts.Any(e => path.EndsWith(e, StringComparison.OrdinalIgnoreCase));
}
