using System.IO;
using System.Linq;

namespace Pixelizer.Desktop.Projects;

/// <summary>Whole-project undo snapshots: copy every project art file before an edit, restore on undo. Project files are tiny</summary>
internal static class ArtSnapshot
{
    /// <summary>
    /// Snapshots kept per project; older ones are deleted after each successful Take.
    /// </summary>
    const int Keep = 5;

    // Create: without it a missing app-data folder gives "", and the snapshots would land in the working folder.
    static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Fleck", "undo");

    /// <summary>Snapshot the given project files under id <paramref name="stamp"/>. Null when nothing copied</summary>
    public static string? Take(FleckProject project, string stamp, IEnumerable<string> fullPaths)
    {
        try
        {
            string? dir = Folder(project.Id, stamp);
            if (dir is null) return null;
            Directory.CreateDirectory(dir);

            int copied = 0;
            foreach (string full in fullPaths)
            {
                if (!File.Exists(full)) continue;

                string rel = Path.GetRelativePath(project.Dir, full);
                // A relative path starting with ".." lies outside the project folder, so it is
                // skipped rather than copied above the snapshot folder.
                if (rel.StartsWith("..", StringComparison.Ordinal)) continue;

                string target = Path.Combine(dir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(full, target, overwrite: true);
                copied++;
            }

            // An empty snapshot folder would still sort as newest in Latest, so it is removed and
            // null is returned.
            if (copied == 0) { TryDeleteDir(dir); return null; }
            Prune(project.Id);
            return stamp;
        }
        catch { return null; }
    }

    /// <summary>Re-copy snapshot <paramref name="id"/> over the project files (undo), adding them to <paramref name="restoredPaths"/>. Returns files restored</summary>
    public static int Restore(FleckProject project, string id, List<string>? restoredPaths = null)
    {
        string? dir = Folder(project.Id, id);
        if (dir is null || !Directory.Exists(dir)) return 0;

        int restored = 0;
        // Each file is restored on its own, so one failing copy does not stop the rest; the count
        // covers only files copied.
        foreach (string file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            try
            {
                string rel = Path.GetRelativePath(dir, file);
                string target = Path.Combine(project.Dir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target, overwrite: true);
                // The copy keeps the snapshot's older mtime; stamping it now makes thumbnails
                // newer than it look stale and be rebuilt.
                File.SetLastWriteTimeUtc(target, DateTime.UtcNow);
                restoredPaths?.Add(target);
                restored++;
            }
            catch { /* best-effort */ }
        }
        return restored;
    }

    /// <summary>Newest snapshot id</summary>
    public static string? Latest(FleckProject project)
    {
        try
        {
            string? dir = Folder(project.Id);
            if (dir is null || !Directory.Exists(dir)) return null;
            // Newest is decided by ordinal name, not by folder time.
            return Directory.GetDirectories(dir)
                .Select(Path.GetFileName)
                .OrderByDescending(s => s, StringComparer.Ordinal)
                .FirstOrDefault();
        }
        catch { return null; }
    }

    /// <summary>Drop an unused snapshot</summary>
    public static void Forget(FleckProject project, string id)
    {
        string? dir = Folder(project.Id, id);
        if (dir is not null) TryDeleteDir(dir);
    }

    static void Prune(string projectId)
    {
        try
        {
            string? root = Folder(projectId);
            if (root is null) return;
            // Snapshot names are ordered as ordinal strings, so ids must sort in time order for
            // the newest five to be kept.
            foreach (string dir in Directory.GetDirectories(root)
                                            .OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
                                            .Skip(Keep))
                TryDeleteDir(dir);
        }
        catch { /* best-effort */ }
    }

    static void TryDeleteDir(string dir) { try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); } catch { } }

    /// <summary>Folder under the undo root for a project (and snapshot); null unless each part is a single plain name</summary>
    static string? Folder(string projectId, string? stamp = null)
    {
        // Each part must be one plain name, so neither "..", a separator nor a rooted path can
        // move the result outside the undo root.
        if (!IsName(projectId) || (stamp is not null && !IsName(stamp))) return null;
        return stamp is null ? Path.Combine(Root, projectId) : Path.Combine(Root, projectId, stamp);
    }

    static bool IsName(string? s) =>
        !string.IsNullOrEmpty(s) && s != "." && s != ".."
        && s.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && Path.GetFileName(s) == s && !Path.IsPathRooted(s);
}
