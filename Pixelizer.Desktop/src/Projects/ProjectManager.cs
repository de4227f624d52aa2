using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pixelizer.Core.Tiles;
using Pixelizer.Desktop.Editor;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Desktop.Projects;

/// <summary>
/// The open project and the editors open on its files. <see cref="Changed"/> is raised on open,
/// close and switch, and on saves and rescans of the same project (ProjectGit reads a same-folder
/// Changed as a refresh).
/// </summary>
public static class ProjectManager
{
    static readonly List<IProjectDocument> _open = new();

    public static FleckProject? Current { get; private set; }
    public static event Action? Changed;

    /// <summary>Class-load hook, like ProjectGit.Start.</summary>
    public static void Start() { }

    /// <summary>Create a project folder under <paramref name="parentFolder"/> and make it current. Throws on failure.</summary>
    public static FleckProject Create(string parentFolder, string name, FleckPalette palette)
    {
        var project = FleckProject.Create(Path.GetFullPath(parentFolder), name, palette);
        SetCurrent(project);
        return project;
    }

    /// <summary>Open any folder as a project and make it current. Throws on failure.</summary>
    public static FleckProject OpenFolder(string dir)
    {
        var project = FleckProject.OpenFolder(dir);
        SetCurrent(project);
        return project;
    }

    public static void Close()
    {
        Current = null;
        Changed?.Invoke();
    }

    /// <summary>Files changed under the open project (a pull, a discard, an undo): read the manifest and the tree again.</summary>
    public static void ReloadFromDisk()
    {
        var project = Current;
        if (project is null) return;
        try { Current = File.Exists(project.ManifestPath) ? FleckProject.Load(project.Dir) : project; }
        catch { Current = project; }
        if (ReferenceEquals(Current, project)) project.Rescan();
        Changed?.Invoke();
    }

    /// <summary>Re-read the folder tree (files added or removed outside an editor).</summary>
    public static void Rescan()
    {
        if (Current is not { } project) return;
        project.Rescan();
        Changed?.Invoke();
    }

    public static void Track(IProjectDocument doc)
    {
        if (!_open.Contains(doc)) _open.Add(doc);
    }

    public static void Untrack(IProjectDocument doc) => _open.Remove(doc);

    /// <summary>An editor saved <paramref name="path"/>: when it belongs to the open project, its thumbnail and the tree follow.</summary>
    public static void NoteFileSaved(string? projectId, string path, string kind, string name, Image<Rgba32>? thumbnail)
    {
        var project = Current;
        if (project is null || (projectId != project.Id && !project.Contains(path))) return;
        project.NoteSaved(path, kind, name, thumbnail);
        ProjectMru.Record(project.Name, project.Dir, project.Files.Count);
        Changed?.Invoke();
    }

    /// <summary>Delete a file of the open project from disk.</summary>
    public static void RemoveFile(ProjectFile file)
    {
        if (Current is not { } project) return;
        File.Delete(project.FullPath(file));
        try { File.Delete(project.ThumbPath(file)); } catch { }
        project.Rescan();
        ProjectMru.Record(project.Name, project.Dir, project.Files.Count);
        Changed?.Invoke();
    }

    // ---- the project palette ----

    /// <summary>What changing the project palette to <paramref name="to"/> repaints: the sprites drawn with the
    /// current palette, and the tile maps whose tiles use only its colours.</summary>
    public static PaletteEditPlan PlanPalette(FleckPalette to)
    {
        var project = Current ?? throw new InvalidOperationException("no project open");
        var from = project.Palette;
        var fromRgb = from.Colors.Select(c => c.PackedValue & 0x00FFFFFF).ToList();
        var rgb = fromRgb.ToHashSet();
        var affected = new List<ProjectFile>();
        foreach (var file in project.Files)
        {
            try
            {
                string path = project.FullPath(file);
                bool uses = file.Kind switch
                {
                    "sprite" => FleckIO.Load(path) is var d
                        && ((from.Id is not null && d.PaletteId == from.Id)
                            || d.Palette.Colors.Select(c => c & 0x00FFFFFF).SequenceEqual(fromRgb)),
                    "tilemap" => OnlyUses(FleckTileMap.Load(path), rgb),
                    _ => false,
                };
                if (uses) affected.Add(file);
            }
            catch { /* unreadable art is left alone */ }
        }
        return new PaletteEditPlan(from, to, affected);
    }

    static bool OnlyUses(TileMap map, HashSet<uint> rgb)
    {
        foreach (var ts in map.Layers.Select(l => l.Tileset).Distinct())
            for (int y = 0; y < ts.Atlas.Height; y++)
                for (int x = 0; x < ts.Atlas.Width; x++)
                {
                    uint p = ts.Atlas[x, y].PackedValue;
                    if ((p >> 24) != 0 && !rgb.Contains(p & 0x00FFFFFF)) return false;
                }
        return map.Layers.Count > 0;
    }

    /// <summary>
    /// Make <see cref="PaletteEditPlan.To"/> the project palette and repaint the plan's art, after an
    /// <see cref="ArtSnapshot"/> of it (and of the manifest) for UNDO RECOLOR. Returns the files
    /// repainted, or -1 when no snapshot could be taken (nothing is touched then).
    /// </summary>
    public static int ApplyPalette(PaletteEditPlan plan)
    {
        var project = Current ?? throw new InvalidOperationException("no project open");
        var paths = plan.Affected.Select(project.FullPath).ToList();
        if (paths.Count > 0
            && ArtSnapshot.Take(project, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"), paths.Append(project.ManifestPath)) is null)
            return -1;

        var mapper = new PaletteRecolor.Mapper(plan.To, plan.From);
        int done = 0;
        foreach (var path in paths)
        {
            try
            {
                if (ProjectScanner.KindOf(path) == "tilemap")
                {
                    var map = FleckTileMap.Load(path);
                    foreach (var ts in map.Layers.Select(l => l.Tileset).Distinct()) mapper.Apply(ts.Atlas);
                    FleckTileMap.Save(path, map);
                }
                else
                {
                    var loaded = FleckIO.Load(path);
                    mapper.Apply(loaded.Document);
                    FleckIO.Save(path, loaded.Document, (plan.To.Name, plan.To.Packed()), loaded.Name,
                        plan.To.Id, plan.To.Subtitle, loaded.Tile);
                }
                done++;
            }
            catch { /* one unwritable file does not stop the rest */ }
        }

        project.Palette = plan.To;
        project.Save();
        // Editors open on the repainted art follow the palette too.
        foreach (var doc in _open.ToList())
            if (doc.ProjectId == project.Id || (doc.SavePath is { } p && paths.Any(a => PathEquals(a, p))))
                doc.ApplyProjectPalette(plan.To, plan.From);
        project.Rescan();
        Changed?.Invoke();
        return done;
    }

    /// <summary>Bring back the art (and palette) of the latest recolour. Returns the files restored; 0 when there is none.</summary>
    public static int UndoRecolor()
    {
        if (Current is not { } project || ArtSnapshot.Latest(project) is not { } id) return 0;
        var paths = new List<string>();
        int restored = ArtSnapshot.Restore(project, id, paths);
        ArtSnapshot.Forget(project, id);
        // Editors open on the restored art show it again.
        foreach (var doc in _open.ToList())
            if (doc.SavePath is { } p && paths.Any(a => PathEquals(a, p)))
                doc.ReloadFromDisk();
        ReloadFromDisk();
        return Math.Max(0, restored - 1);   // the manifest rides along in every snapshot
    }

    static void SetCurrent(FleckProject project)
    {
        Current = project;
        ProjectMru.Record(project.Name, project.Dir, project.Files.Count);
        Changed?.Invoke();
    }

    static bool PathEquals(string a, string b)
    {
        try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    }
}
