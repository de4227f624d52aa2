/*
 * Reads and rewrites GameMaker sprite .yy files, parsing each one through GameMakerYy. Load checks
 * that the resource type is GMSprite, then takes the frame order from the first keyframe track,
 * the layer stack, and the playback settings; any failure gives null. Update works the other way.
 * It rewrites the frames array and rebuilds that keyframe track with one keyframe per frame,
 * optionally replaces layers and canvas size, and saves once. The static methods parse the file
 * fresh on each call and share no state; the instance helpers only turn frame and layer guids into
 * PNG paths beside the .yy.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Pixelizer.Core.Tiles.GameMaker;

public sealed class GameMakerSprite
{
    public string Name { get; }
    public string YyPath { get; }
    public string Dir { get; }
    public int Width { get; }
    public int Height { get; }
    public IReadOnlyList<string> Frames { get; }
    public IReadOnlyList<GameMakerSpriteLayer> Layers { get; }
    public double PlaybackSpeed { get; }
    public int PlaybackSpeedType { get; }

    private GameMakerSprite(
        string name,
        string yyPath,
        int width,
        int height,
        IReadOnlyList<string> frames,
        IReadOnlyList<GameMakerSpriteLayer> layers,
        double playbackSpeed,
        int playbackSpeedType)
    {
        Name = name;
        YyPath = yyPath;
        // Load passes a full path, so the directory is absolute and GetDirectoryName does not
        // return null here.
        Dir = Path.GetDirectoryName(yyPath)!;
        Width = width;
        Height = height;
        Frames = frames;
        Layers = layers;
        PlaybackSpeed = playbackSpeed;
        PlaybackSpeedType = playbackSpeedType;
    }

    /// <summary>
    /// Frame images sit directly beside the .yy: frame "abc" maps to Dir/abc.png.
    /// </summary>
    public string FramePng(string frameGuid) => Path.Combine(Dir, frameGuid + ".png");

    /// <summary>
    /// Per-layer images are nested by frame, then layer:
    /// Dir/layers/&lt;frame&gt;/&lt;layer&gt;.png.
    /// </summary>
    public string LayerPng(string frameGuid, string layerGuid) =>
        Path.Combine(Dir, "layers", frameGuid, layerGuid + ".png");

    /// <summary>Project-relative files the sprite's .yy references — the export manifest.</summary>
    public IReadOnlyList<string> ClaimedFiles()
    {
        // Entries are relative to the sprite folder, and layer entries use forward slashes; the
        // count is 1 + frames × (1 + layers), so 2 frames and 3 layers give 9 entries.
        var files = new List<string> { Path.GetFileName(YyPath) };
        foreach (var guid in Frames)
        {
            files.Add(guid + ".png");
            foreach (var layer in Layers)
                files.Add($"layers/{guid}/{layer.Guid}.png");
        }

        return files;
    }

    /// <summary>
    /// Looks for a .yy named after the folder's last segment: "sprites/spr_x/" trims to leaf
    /// "spr_x" and tries "sprites/spr_x/spr_x.yy". A null dir throws inside the try and so yields
    /// null.
    /// </summary>
    public static string? FindSpriteYy(string? dir)
    {
        try
        {
            var leaf = Path.GetFileName(dir!.TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // A path that trims to nothing, such as "/", has no leaf to name a .yy after.
            if (string.IsNullOrEmpty(leaf))
                return null;
            var yy = Path.Combine(dir!, leaf + ".yy");
            return File.Exists(yy) && IsSpriteYy(yy) ? yy : null;
        }
        catch
        {
            return null;
        }
    }

    public static bool IsSpriteYy(string yyPath)
    {
        try
        {
            // The type check is case-insensitive, and any parse or read exception counts as "not a
            // sprite".
            return string.Equals(
                GameMakerYy.ResourceType(GameMakerYy.Parse(yyPath)), "GMSprite",
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    public static GameMakerSprite? Load(string yyPath)
    {
        try
        {
            // Normalising first makes YyPath and Dir absolute whatever relative path the caller
            // gave.
            yyPath = Path.GetFullPath(yyPath);
            if (!File.Exists(yyPath))
                return null;
            var root = GameMakerYy.Parse(yyPath);
            if (!string.Equals(
                    GameMakerYy.ResourceType(root), "GMSprite", StringComparison.OrdinalIgnoreCase))
                return null;

            // The name falls back to the file name without extension when the .yy has no name.
            var name = GameMakerYy.Name(root) ?? Path.GetFileNameWithoutExtension(yyPath);
            var frames = OrderFrames(root);
            // A sprite with no named frames is not loaded at all.
            if (frames.Count == 0)
                return null;
            // Playback speed defaults to 30 when it is missing or not numeric, and the speed type
            // defaults to 0 when there is no sequence object.
            var sequence = root["sequence"] as JsonObject;
            return new GameMakerSprite(
                name,
                yyPath,
                GameMakerYy.GetInt(root, "width", 0),
                GameMakerYy.GetInt(root, "height", 0),
                frames,
                ReadLayers(root),
                (sequence?["playbackSpeed"] as JsonValue)?.TryGetValue<double>(out var fps) == true
                    ? fps : 30.0,
                sequence is null ? 0 : GameMakerYy.GetInt(sequence, "playbackSpeedType", 0));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The frame guids in playback order. The keyframe track gives the order; when it does not
    /// hold exactly the frames of the frames array, the frames array order is used instead.
    /// </summary>
    private static List<string> OrderFrames(JsonObject root)
    {
        // Unnamed entries in the frames array are skipped, so they never reach the order check
        // below.
        var inArray = new List<string>();
        if (root["frames"] is JsonArray framesArr)
            foreach (var node in framesArr)
                if (node is JsonObject f)
                {
                    var guid = GameMakerYy.Name(f);
                    if (!string.IsNullOrEmpty(guid))
                        inArray.Add(guid);
                }

        if (inArray.Count == 0)
            return inArray;

        // OrderBy is stable, so keyframes with equal Key (including those missing Key, which read
        // as 0) keep their track order.
        var ordered = Keyframes(root)
            .Select(kf => new { Frame = FrameOf(kf), Key = KeyOf(kf) })
            .Where(kf => !string.IsNullOrEmpty(kf.Frame))
            .OrderBy(kf => kf.Key)
            .Select(kf => kf.Frame!)
            .ToList();
        // The track order is used only when it names exactly the array's frames, compared
        // case-insensitively: for array [a,b,c], a track [c,a] differs in count and falls back to
        // [a,b,c].
        if (ordered.Count != inArray.Count
            || !ordered.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(inArray))
            return inArray;
        return ordered;
    }

    /// <summary>
    /// Only the first track is read; if any level of sequence.tracks[0].keyframes.Keyframes is
    /// missing, no keyframes are yielded.
    /// </summary>
    private static IEnumerable<JsonObject> Keyframes(JsonObject root)
    {
        if (root["sequence"] is not JsonObject sequence)
            yield break;
        if (sequence["tracks"] is not JsonArray tracks)
            yield break;
        if (tracks.FirstOrDefault() is not JsonObject track)
            yield break;
        if (track["keyframes"] is not JsonObject keyframes)
            yield break;
        if (keyframes["Keyframes"] is not JsonArray list)
            yield break;
        foreach (var node in list)
            if (node is JsonObject kf)
                yield return kf;
    }

    /// <summary>
    /// The frame reference is Channels["0"].Id.name, the same shape KeyframeNode writes. A
    /// non-string name throws, which Load turns into null.
    /// </summary>
    private static string? FrameOf(JsonObject keyframe) =>
        ((((keyframe["Channels"] as JsonObject)?["0"] as JsonObject)?["Id"] as JsonObject)?["name"]
            as JsonValue)?.GetValue<string>();

    /// <summary>
    /// A missing or non-numeric Key reads as 0, which sorts that keyframe first.
    /// </summary>
    private static double KeyOf(JsonObject keyframe) =>
        (keyframe["Key"] as JsonValue)?.TryGetValue<double>(out var key) == true ? key : 0.0;

    /// <summary>
    /// Layers without a name are skipped. The display name falls back to the guid, visibility is
    /// true unless explicitly false, opacity is stored as 0–100 and scaled to 0–1 (50 → 0.5f,
    /// missing → 1f), and blend mode defaults to 0.
    /// </summary>
    private static List<GameMakerSpriteLayer> ReadLayers(JsonObject root)
    {
        var layers = new List<GameMakerSpriteLayer>();
        if (root["layers"] is not JsonArray arr)
            return layers;
        foreach (var node in arr)
        {
            if (node is not JsonObject l)
                continue;
            var guid = GameMakerYy.Name(l);
            if (string.IsNullOrEmpty(guid))
                continue;
            layers.Add(new GameMakerSpriteLayer(
                guid,
                (l["displayName"] as JsonValue)?.GetValue<string>() is { Length: > 0 } d ? d : guid,
                (l["visible"] as JsonValue)?.TryGetValue<bool>(out var v) != true || v,
                (l["opacity"] as JsonValue)?.TryGetValue<double>(out var o) == true
                    ? (float)(o / 100.0)
                    : 1f,
                GameMakerYy.GetInt(l, "blendMode", 0)));
        }

        return layers;
    }

    /// <summary>Rewrite the frame list and re-time the animation to one keyframe per frame.</summary>
    public static void SetFrames(string yyPath, IReadOnlyList<string> frameGuids) =>
        Update(yyPath, frameGuids);

    /// <summary>
    /// Rewrite the sprite in place: the Frames list, and — when given — the layer stack and the
    /// canvas size. The keyframe track is rebuilt too: GameMaker trusts the keyframes over the
    /// array, so leaving it stale resurrects what the user just deleted.
    /// </summary>
    public static void Update(
        string yyPath,
        IReadOnlyList<string> frameGuids,
        IReadOnlyList<GameMakerSpriteLayer>? layers = null,
        int? width = null,
        int? height = null)
    {
        // Layers may be null, which leaves the layer stack untouched, but an empty list is
        // rejected, as is an empty frame list.
        if (frameGuids.Count == 0)
            throw new ArgumentException("A GameMaker sprite must keep at least one frame.", nameof(frameGuids));
        if (layers is { Count: 0 })
            throw new ArgumentException("A GameMaker sprite must keep at least one layer.", nameof(layers));

        var root = GameMakerYy.Parse(yyPath);
        var name = GameMakerYy.Name(root) ?? Path.GetFileNameWithoutExtension(yyPath);
        // Keyframe Id.path is built from the sprite's name rather than from yyPath.
        var selfPath = $"sprites/{name}/{name}.yy";

        // Existing frame objects are indexed by name, case-insensitively; duplicate names in the
        // file make ToDictionary throw before anything is written.
        var existing = root["frames"] is JsonArray arr
            ? arr.OfType<JsonObject>()
                .Where(f => { var g = GameMakerYy.Name(f); return !string.IsNullOrEmpty(g); })
                .ToDictionary(f => GameMakerYy.Name(f)!, f => f, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);

        var frames = new JsonArray();
        // The result follows frameGuids order. Known frames keep a copy of their old node with any
        // extra properties, unknown guids get a minimal node, and frames left out are dropped.
        foreach (var guid in frameGuids)
            frames.Add(existing.TryGetValue(guid, out var old) ? Detach(old) : FrameNode(guid));
        root["frames"] = frames;

        // Layers are replaced only when given, and size only when both width and height are given.
        WriteSequence(root, frameGuids, selfPath);
        if (layers is not null)
            WriteLayers(root, layers);
        if (width is { } w && height is { } h)
            WriteSize(root, w, h);

        // Everything is written in a single save at the end, so an exception in an earlier step
        // leaves the file unchanged.
        GameMakerYy.Save(yyPath, root);
    }

    private static void WriteLayers(JsonObject root, IReadOnlyList<GameMakerSpriteLayer> layers)
    {
        // As with frames, existing layer nodes are matched by guid so that properties this class
        // does not manage survive the rewrite.
        var existing = root["layers"] is JsonArray current
            ? current.OfType<JsonObject>()
                .Where(l => { var g = GameMakerYy.Name(l); return !string.IsNullOrEmpty(g); })
                .ToDictionary(l => GameMakerYy.Name(l)!, l => l, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
        var arr = new JsonArray();
        foreach (var layer in layers)
        {
            JsonObject layerNode;
            // A copy is needed because the old node still belongs to root["layers"], and a
            // JsonNode can have only one parent.
            if (existing.TryGetValue(layer.Guid, out var old))
                layerNode = (JsonObject)Detach(old);
            else
                layerNode = new JsonObject
                {
                    ["$GMImageLayer"] = "",
                    ["%Name"] = layer.Guid,
                    ["name"] = layer.Guid,
                    ["isLocked"] = false,
                    ["resourceType"] = "GMImageLayer",
                    ["resourceVersion"] = "2.0"
                };
            // Only these four properties are overwritten on reused nodes; the rest of each node
            // stays as it was.
            layerNode["displayName"] = layer.DisplayName;
            layerNode["visible"] = layer.Visible;
            // Opacity is clamped to 0–1 and stored as a percentage: 0.5 → 50, and 1.3 → 100.
            layerNode["opacity"] = Math.Clamp(layer.Opacity, 0f, 1f) * 100d;
            layerNode["blendMode"] = layer.BlendMode;
            arr.Add(layerNode);
        }

        root["layers"] = arr;
    }

    /// <summary>Rewrite the canvas size. The bbox corners are clamped back inside it.</summary>
    private static void WriteSize(JsonObject root, int width, int height)
    {
        // Non-positive sizes are ignored silently, leaving the size and bbox as they were.
        if (width <= 0 || height <= 0)
            return;
        root["width"] = width;
        root["height"] = height;
        // Each bbox edge is pulled back inside the new canvas: shrinking from 64 to 32 wide turns
        // bbox_right 63 into 31. A missing right or bottom edge defaults to the far edge.
        root["bbox_left"] = Math.Clamp(GameMakerYy.GetInt(root, "bbox_left", 0), 0, width - 1);
        root["bbox_right"] = Math.Clamp(
            GameMakerYy.GetInt(root, "bbox_right", width - 1), 0, width - 1);
        root["bbox_top"] = Math.Clamp(GameMakerYy.GetInt(root, "bbox_top", 0), 0, height - 1);
        root["bbox_bottom"] = Math.Clamp(
            GameMakerYy.GetInt(root, "bbox_bottom", height - 1), 0, height - 1);
    }

    private static void WriteSequence(JsonObject root, IReadOnlyList<string> frameGuids, string selfPath)
    {
        // If any level of the first track is missing, nothing is rebuilt and only the frames array
        // changes.
        if (root["sequence"] is not JsonObject sequence)
            return;
        if (sequence["tracks"] is not JsonArray tracks)
            return;
        if (tracks.FirstOrDefault() is not JsonObject track)
            return;
        if (track["keyframes"] is not JsonObject keyframes)
            return;

        // Maps each frame to its old keyframe id, keeping the first when a frame appears twice, so
        // ids survive reordering.
        var previous = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (keyframes["Keyframes"] is JsonArray old)
            foreach (var kf in old.OfType<JsonObject>())
            {
                var frame = FrameOf(kf);
                if (frame is { Length: > 0 })
                    previous.TryAdd(frame, (kf["id"] as JsonValue)?.GetValue<string>()!);
            }

        var list = new JsonArray();
        // Key is the frame's index and each keyframe is one unit long: frames [b,a] put b at 0 and
        // a at 1. Frames with no previous keyframe get a new "D"-format guid.
        for (var i = 0; i < frameGuids.Count; i++)
            list.Add(KeyframeNode(
                frameGuids[i],
                i,
                previous.GetValueOrDefault(frameGuids[i]) ?? Guid.NewGuid().ToString("D"),
                selfPath));
        keyframes["Keyframes"] = list;
        // The sequence length equals the frame count, so 3 frames give 3.0.
        sequence["length"] = (double)frameGuids.Count;
    }

    /// <summary>Copy a node so it can be adopted by another tree.</summary>
    private static JsonNode Detach(JsonObject node) =>
        JsonNode.Parse(node.ToJsonString())!;

    /// <summary>
    /// Minimal frame entry for a guid not already in the frames array; the name is written as both
    /// %Name and name.
    /// </summary>
    private static JsonObject FrameNode(string guid) =>
        new()
        {
            ["$GMSpriteFrame"] = "v1",
            ["%Name"] = guid,
            ["name"] = guid,
            ["resourceType"] = "GMSpriteFrame",
            ["resourceVersion"] = "2.0"
        };

    /// <summary>
    /// One keyframe on channel "0" whose Id points back at this sprite's frame through selfPath,
    /// which is the path FrameOf reads when loading.
    /// </summary>
    private static JsonObject KeyframeNode(string frameGuid, int key, string id, string selfPath) =>
        new()
        {
            ["$Keyframe<SpriteFrameKeyframe>"] = "",
            ["Channels"] = new JsonObject
            {
                ["0"] = new JsonObject
                {
                    ["$SpriteFrameKeyframe"] = "",
                    ["Id"] = new JsonObject { ["name"] = frameGuid, ["path"] = selfPath },
                    ["resourceType"] = "SpriteFrameKeyframe",
                    ["resourceVersion"] = "2.0"
                }
            },
            ["Disabled"] = false,
            ["id"] = id,
            ["IsCreationKey"] = false,
            ["Key"] = (double)key,
            ["Length"] = 1.0,
            ["resourceType"] = "Keyframe<SpriteFrameKeyframe>",
            ["resourceVersion"] = "2.0",
            ["Stretch"] = false
        };
}
