using System.Text.Json;

namespace Pixelizer.Desktop.Editor;

// The JSON sidecar written next to an exported sheet: a TexturePacker-style "array" frame list
// plus a meta block with the frame tags. The same file is read back by the importer.

public sealed class SheetRect
{
    public int X { get; set; }
    public int Y { get; set; }
    public int W { get; set; }
    public int H { get; set; }
}

public sealed class SheetSize
{
    public int W { get; set; }
    public int H { get; set; }
}

public sealed class SheetFrame
{
    public string Filename { get; set; } = "";
    public SheetRect Frame { get; set; } = new();
    public SheetRect SpriteSourceSize { get; set; } = new();
    public SheetSize SourceSize { get; set; } = new();
    public int Duration { get; set; }
}

public sealed class SheetTag
{
    public string Name { get; set; } = "";
    public int From { get; set; }
    public int To { get; set; }
    public string Direction { get; set; } = "forward";
    public string Repeat { get; set; } = "0";
    public string Color { get; set; } = "";
}

public sealed class SheetMeta
{
    public string App { get; set; } = "";
    public string Version { get; set; } = "";
    public string Image { get; set; } = "";
    public string Format { get; set; } = "";
    public SheetSize Size { get; set; } = new();
    public string Scale { get; set; } = "1";
    public List<SheetTag> FrameTags { get; set; } = new();
}

public sealed class SheetSidecar
{
    public List<SheetFrame> Frames { get; set; } = new();
    public SheetMeta Meta { get; set; } = new();

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>
    /// The sidecar next to a sheet (same name, .json), or null when there is none or the JSON is
    /// not a frame-array sidecar.
    /// </summary>
    public static SheetSidecar? BesideSheet(string sheetPath)
    {
        var jsonPath = Path.ChangeExtension(sheetPath, ".json");
        if (!File.Exists(jsonPath)) return null;
        try
        {
            var sidecar = JsonSerializer.Deserialize<SheetSidecar>(File.ReadAllText(jsonPath), Options);
            if (sidecar?.Frames is not { Count: > 0 } frames || sidecar.Meta is null) return null;
            if (frames.Any(f => f?.Frame is null || f.Frame.W <= 0 || f.Frame.H <= 0)) return null;
            sidecar.Meta.FrameTags ??= new();
            return sidecar;
        }
        catch (JsonException) { return null; }
    }
}
