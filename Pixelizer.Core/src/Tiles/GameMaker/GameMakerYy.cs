using System.Text.Json;
using System.Text.Json.Nodes;

namespace Pixelizer.Core.Tiles.GameMaker;

/// <summary>
/// Static helpers for working with GameMaker .yy files (JSON-based project files).
/// Uses System.Text.Json's mutable JsonNode API to preserve unknown fields across
/// read-modify-write cycles — critical for GameMaker's $GMSprite/v1, $GMTileSet/v1,
/// etc. formats which include many fields we don't care about.
/// </summary>
internal static class GameMakerYy
{
    /// <summary>
    /// Tolerates trailing commas and comments, and allows nesting up to 512 levels instead of the
    /// default 64.
    /// </summary>
    private static readonly JsonDocumentOptions DocOptions = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
        MaxDepth = 512,
    };

    /// <summary>
    /// Output is re-indented; skipped comments and the original formatting are not written back.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
    };

    public static JsonObject Parse(string path)
    {
        string text = File.ReadAllText(path);
        // A file containing just null yields a null node; any other non-object root is rejected
        // below.
        JsonNode? root = JsonNode.Parse(text, nodeOptions: null, documentOptions: DocOptions)
            ?? throw new InvalidDataException($"Empty or invalid .yy file: {path}");
        return root as JsonObject
            ?? throw new InvalidDataException($"Expected a JSON object at the root of: {path}");
    }

    public static void Save(string path, JsonObject root)
    {
        // Back up first — .yy files are source files developers check into git,
        // and we're rewriting them. Cheap insurance against parser/serializer
        // subtleties producing output GameMaker refuses to open.
        if (File.Exists(path))
            File.Copy(path, path + ".bak", overwrite: true);

        string json = root.ToJsonString(WriteOptions);
        File.WriteAllText(path, json);
    }

    /// <summary>
    /// GameMaker .yy files carry two distinct type hints:
    ///   - `resourceType`: a plain JSON string, e.g. "GMSprite", "GMTileSet". This is
    ///     the authoritative "what kind of asset is this?" field.
    ///   - `"resourceVersion": "2.0"`: just a version string, NOT the type.
    ///   - `"$GMSprite": "v1"`: a version hint keyed by type name, also present but
    ///     redundant with resourceType.
    /// Check resourceType first; fall back to `$`-key for compatibility with older .yy
    /// files that predate the resourceType field.
    /// </summary>
    public static string? ResourceType(JsonObject node)
    {
        if (node["resourceType"] is JsonValue v && v.TryGetValue<string>(out string? t) && !string.IsNullOrEmpty(t))
            return t;

        // Returns the first "$"-prefixed key in document order, e.g. "$GMSprite" gives "GMSprite".
        foreach (KeyValuePair<string, JsonNode?> kvp in node)
            if (kvp.Key.StartsWith('$'))
                return kvp.Key[1..];

        return null;
    }

    /// <summary>
    /// Resource name. Older .yy files carry "%Name" as the authoritative name, so it
    /// is checked first; the flat "name" field is used when "%Name" is absent.
    /// </summary>
    public static string? Name(JsonObject node)
    {
        return (node["%Name"] as JsonValue)?.GetValue<string>()
            ?? (node["name"] as JsonValue)?.GetValue<string>();
    }

    /// <summary>
    /// Resolves a {"name":"X","path":"folders/X.yy"} reference to an absolute .yy
    /// path, relative to the project root (the directory containing the .yyp).
    /// </summary>
    public static string? ResolveRef(JsonObject? reference, string projectRoot)
    {
        if (reference?["path"] is not JsonValue v || !v.TryGetValue<string>(out string? rel) || string.IsNullOrEmpty(rel))
            return null;

        // Separators are normalised for the host OS, and GetFullPath collapses ".." segments. A
        // rooted path ignores projectRoot.
        rel = rel.Replace('/', Path.DirectorySeparatorChar);
        return Path.GetFullPath(Path.Combine(projectRoot, rel));
    }

    public static int GetInt(JsonObject node, string key, int fallback = 0)
    {
        if (node[key] is not JsonValue v)
            return fallback;

        // Read as double so both integer and fractional values are accepted.
        if (v.TryGetValue<double>(out double d))
            return (int) Math.Round(d);
        return fallback;
    }

    /// <summary>
    /// Walks up from the given path until it finds a .yyp file, returning its directory.
    /// </summary>
    public static string? FindProjectRoot(string anyResourcePath)
    {
        DirectoryInfo? dir = Directory.GetParent(Path.GetFullPath(anyResourcePath));
        while (dir != null)
        {
            // The nearest ancestor holding any .yyp wins, starting with the resource file's own
            // folder.
            if (Directory.EnumerateFiles(dir.FullName, "*.yyp").Any())
                return dir.FullName;
            dir = dir.Parent;
        }

        // Fall back to "directory two levels up from a folders/*.yy" if no .yyp found
        // (covers projects where someone opened the .yy directly instead of the .yyp).
        DirectoryInfo? resourceDir = Directory.GetParent(Path.GetDirectoryName(Path.GetFullPath(anyResourcePath))!);
        // For example, P/sprites/spr_a/spr_a.yy gives P. Paths too shallow for that fall back to
        // the file's own folder.
        return resourceDir?.Parent?.FullName ?? Path.GetDirectoryName(Path.GetFullPath(anyResourcePath));
    }
}
