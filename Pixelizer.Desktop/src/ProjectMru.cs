using System.Text.Json;

namespace Pixelizer.Desktop;

/// <summary>One row of HOME's PROJECTS list: a project folder opened or created recently.</summary>
public sealed record ProjectMruEntry(string Name, string Dir, int FileCount);

/// <summary>
/// Recent project folders (most recent first), persisted in %APPDATA%/Fleck/projects.json.
/// Not <see cref="RecentProjects"/>, which lists recent files. Folders that are gone are
/// filtered out on read.
/// </summary>
public static class ProjectMru
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Fleck");
    private static readonly string JsonPath = Path.Combine(Dir, "projects.json");
    private const int MaxEntries = 20;

    public static IReadOnlyList<ProjectMruEntry> List()
        => Load().Where(e => Directory.Exists(e.Dir)).ToList();

    /// <summary>Moves (or adds) a project folder to the front of the list.</summary>
    public static void Record(string name, string dir, int fileCount)
    {
        try
        {
            var full = Path.GetFullPath(dir);
            var list = Load().Where(e => !string.Equals(Path.GetFullPath(e.Dir), full, StringComparison.OrdinalIgnoreCase)).ToList();
            list.Insert(0, new ProjectMruEntry(name, full, fileCount));
            Directory.CreateDirectory(Dir);
            File.WriteAllText(JsonPath, JsonSerializer.Serialize(list.Take(MaxEntries).ToList(),
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* the list is a nicety — never fail an open */ }
    }

    private static List<ProjectMruEntry> Load()
    {
        try
        {
            if (!File.Exists(JsonPath)) return new();
            return JsonSerializer.Deserialize<List<ProjectMruEntry>>(File.ReadAllText(JsonPath)) ?? new();
        }
        catch { return new(); }
    }
}
