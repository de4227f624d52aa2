using System.Text.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Desktop.Editor;

/// <summary>
/// Source document format (<c>.xfleck</c>): a small JSON manifest declaring the canvas, palette,
/// animation tags and frames. Each frame references one PNG per layer plus its flattened render,
/// all in the manifest's own folder. Layer pixels are stored as RGBA.
///
/// <para>Overdraw: a layer may carry pixels OUTSIDE the document canvas. The canvas part stays in
/// the layer's PNG; the off-canvas part goes in a base64 field and round-trips through
/// save/load.</para>
/// </summary>
public static class XFleckDocument
{
    public const string Extension = ".xfleck";

    private sealed class DocDto
    {
        // Older manifests without a frame list still load — see FramesOf.
        public int Version { get; set; } = 3;
        public string Name { get; set; } = "untitled";
        public int Width { get; set; }
        public int Height { get; set; }
        // Tile size; zero when the document is not tiled.
        public int TileWidth { get; set; }
        public int TileHeight { get; set; }
        public string PaletteName { get; set; } = "RISO-16";
        /// <summary>Optional stable palette identity.</summary>
        public string? PaletteId { get; set; }
        public string PaletteSubtitle { get; set; } = "";
        public List<string> Palette { get; set; } = new();
        public int ActiveLayer { get; set; }
        /// <summary>Animation tags — named frame ranges. Round-trip through save/load.</summary>
        public List<TagDto> Tags { get; set; } = new();
        /// <summary>Playback fps.</summary>
        public double Fps { get; set; } = 30;
        /// <summary>Flattened first frame, kept at the root for readers that predate frames.</summary>
        public string Render { get; set; } = "";
        public string RenderHash { get; set; } = "";
        /// <summary>Older manifests wrote layers at the root — read only.</summary>
        public List<LayerDto> Layers { get; set; } = new();
        public List<FrameDto> Frames { get; set; } = new();
    }

    /// <summary>A frame: its own layer stack and optional duration. <c>Id</c> names the layer-PNG
    /// folder under layers/{stem}/.</summary>
    private sealed class FrameDto
    {
        public string Id { get; set; } = "";
        public int? DurationMs { get; set; }
        public string Render { get; set; } = "";
        public string RenderHash { get; set; } = "";
        public List<LayerDto> Layers { get; set; } = new();
    }

    private sealed class TagDto
    {
        public string Name { get; set; } = "";
        public int From { get; set; }
        public int To { get; set; }
        public string Color { get; set; } = "#a9e838";
        public string Direction { get; set; } = "Forward";
        public int Repeat { get; set; }
    }

    private sealed class LayerDto
    {
        // Stable id: a new layer PNG is written to layers/{stem}/{frame id}/{id}.png.
        public string Id { get; set; } = "";
        public string Name { get; set; } = "Layer";
        public bool Visible { get; set; } = true;
        public float Opacity { get; set; } = 1f;
        public string Blend { get; set; } = nameof(LayerBlendMode.Normal);
        public string File { get; set; } = "";   // the canvas-cropped paint
        public string Hash { get; set; } = "";   // paint hash: the remote-edit marker
        public int X { get; set; }               // buffer offset from the canvas origin
        public int Y { get; set; }
        public int W { get; set; }               // native buffer size
        public int H { get; set; }
        public string Overdraw { get; set; } = ""; // base64 PNG of off-canvas pixels; "" = none
    }

    public static void Save(string path, PixelDocument doc, (string Name, uint[] Rgba) palette, string name, string? paletteId = null, string paletteSubtitle = "", (int W, int H)? tile = null)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        var stem = Path.GetFileNameWithoutExtension(path);

        // Layer ids carry over positionally from the first saved frame; new layers get new ids.
        // Frame ids, render names and layer files carry over from the previous save as well, when
        // they lie inside the manifest's folder.
        var previousFrames = FramesOf(ReadDto(path));

        var dto = new DocDto
        {
            Name = name, Width = doc.Width, Height = doc.Height,
            TileWidth = tile?.W ?? 0, TileHeight = tile?.H ?? 0,
            PaletteName = palette.Name, PaletteId = paletteId, PaletteSubtitle = paletteSubtitle,
            Palette = palette.Rgba.Select(ToHex).ToList(),
            ActiveLayer = doc.ActiveLayerIndex,
            Fps = doc.Fps,
            Tags = doc.Tags.Select(t => new TagDto { Name = t.Name, From = t.From, To = t.To, Color = ToHex(t.Color), Direction = t.Direction.ToString(), Repeat = t.Repeat }).ToList(),
        };

        var layerIds = doc.Frames[0].Layers.Select((layer, i) =>
            previousFrames.ElementAtOrDefault(0)?.Layers.ElementAtOrDefault(i)?.Id is { Length: > 0 } prevId
                ? prevId : Guid.NewGuid().ToString("D")).ToList();

        for (int f = 0; f < doc.FrameCount; f++)
        {
            var existing = previousFrames.ElementAtOrDefault(f);
            var frameDto = new FrameDto
            {
                Id = existing?.Id is { Length: > 0 } id ? id : Guid.NewGuid().ToString("D"),
                DurationMs = doc.Frames[f].DurationMs,
                Render = existing?.Render is { Length: > 0 } render && InFolder(dir, render) ? render : f == 0 ? stem + ".png" : $"{stem}_{f + 1:D3}.png",
            };
            for (int i = 0; i < doc.Frames[f].Layers.Count; i++)
            {
                var layer = doc.Frames[f].Layers[i];
                layer.Trim(doc.Width, doc.Height);
                var lid = i < layerIds.Count ? layerIds[i] : Guid.NewGuid().ToString("D");
                var prev = existing?.Layers.ElementAtOrDefault(i);
                var rel = prev is { File.Length: > 0 } pf && InFolder(dir, pf.File) ? pf.File : Path.Combine("layers", stem, frameDto.Id, lid + ".png");
                var crop = CanvasCrop(layer, doc.Width, doc.Height);
                WritePng(Path.Combine(dir, rel), crop, doc.Width, doc.Height);
                frameDto.Layers.Add(new LayerDto
                {
                    Id = lid, Name = layer.Name, Visible = layer.Visible, Opacity = layer.Opacity,
                    Blend = layer.Blend.ToString(), X = layer.OffsetX, Y = layer.OffsetY,
                    W = layer.BufWidth, H = layer.BufHeight, File = Normalize(rel), Hash = HashPixels(crop),
                    Overdraw = EncodeOverdraw(layer, doc.Width, doc.Height) ?? "",
                });
            }

            var fr = new uint[doc.Width * doc.Height];
            doc.CompositeFrame(f, fr);
            WritePng(Path.Combine(dir, frameDto.Render), fr, doc.Width, doc.Height);
            frameDto.RenderHash = HashPixels(fr);
            dto.Frames.Add(frameDto);
        }

        dto.Render = dto.Frames[0].Render;
        dto.RenderHash = dto.Frames[0].RenderHash;
        File.WriteAllText(path, JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Frames of a manifest, whichever generation wrote it: "frames", else the older
    /// root layer list as a single frame, else empty.</summary>
    private static List<FrameDto> FramesOf(DocDto? dto)
    {
        if (dto is null) return new List<FrameDto>();
        if (dto.Frames.Count > 0) return dto.Frames;
        if (dto.Layers.Count == 0 && dto.Render.Length == 0) return new List<FrameDto>();
        return new List<FrameDto>
        {
            new() { Render = dto.Render, RenderHash = dto.RenderHash, Layers = dto.Layers },
        };
    }

    /// <summary>
    /// Reads a manifest written by <see cref="Save"/>, or an older one with root-level layers.
    /// </summary>
    public static LoadedDocument Load(string path)
    {
        var dto = ReadDto(path) ?? throw new InvalidDataException("Empty or invalid .xfleck file.");
        if (dto.Width <= 0 || dto.Height <= 0)
            throw new InvalidDataException($"'{Path.GetFileName(path)}' has no canvas — not a Fleck manifest.");
        var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        var doc = new PixelDocument(dto.Width, dto.Height) { Fps = dto.Fps > 0 ? dto.Fps : 30 };
        doc.LoadFrames(FramesOf(dto).Select(f => DecodeFrame(f, dto, dir)).Where(f => f.Layers.Count > 0));
        if (doc.Layers.Count == 0) doc.AddLayer("Pixels");
        doc.ActiveLayerIndex = Math.Clamp(dto.ActiveLayer, 0, doc.Layers.Count - 1);
        foreach (var t in dto.Tags)
            doc.Tags.Add(new AnimTag
            {
                Name = t.Name, From = t.From, To = t.To, Color = SafeHex(t.Color),
                Direction = Enum.TryParse<AnimDirection>(t.Direction, true, out var direction) ? direction : AnimDirection.Forward,
                Repeat = Math.Max(0, t.Repeat),
            });
        doc.ClampTags();
        var pal = dto.Palette.Select(PixelDocument.PackHex).ToArray();
        (int W, int H)? tile = dto.TileWidth > 0 && dto.TileHeight > 0 ? (dto.TileWidth, dto.TileHeight) : null;
        return new LoadedDocument(doc, (dto.PaletteName, pal), dto.Name, dto.PaletteId, dto.PaletteSubtitle, tile);
    }

    // A hand-edited manifest must not fail to load over a bad tag color.
    private static uint SafeHex(string hex)
    {
        try { return PixelDocument.PackHex(hex); }
        catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException)
        { return PixelDocument.Pack(169, 232, 56, 255); } // the default tag color
    }

    private static PixelFrame DecodeFrame(FrameDto dtoFrame, DocDto dto, string dir)
    {
        var frame = new PixelFrame { DurationMs = dtoFrame.DurationMs is > 0 and var ms ? ms : null };
        foreach (var f in dtoFrame.Layers)
        {
            // The buffer spans both the canvas and the layer's recorded extent.
            var l = new PixelLayer(f.Name, Math.Min(f.X, 0), Math.Min(f.Y, 0), Math.Max(f.X + f.W, dto.Width) - Math.Min(f.X, 0), Math.Max(f.Y + f.H, dto.Height) - Math.Min(f.Y, 0))
            {
                Visible = f.Visible, Opacity = f.Opacity,
                Blend = string.Equals(f.Blend, nameof(LayerBlendMode.Multiply), StringComparison.OrdinalIgnoreCase)
                    ? LayerBlendMode.Multiply : LayerBlendMode.Normal,
            };
            // The layer PNG is canvas-cropped, so it goes at the canvas origin; overdraw goes at
            // the layer's recorded offset.
            var file = Path.Combine(dir, f.File);
            if (File.Exists(file)) Blit(file, l, 0, 0, dto.Width, dto.Height);
            if (f.Overdraw.Length > 0) Blit(Convert.FromBase64String(f.Overdraw), l, f.X, f.Y);
            // Shed all-transparent margins.
            l.Trim(dto.Width, dto.Height);
            frame.Layers.Add(l);
        }
        return frame;
    }

    /// <summary>Every file name a <c>.xfleck</c> manifest claims in its own folder: the root
    /// render and, per frame, the flattened render and its layer PNGs.</summary>
    public static IReadOnlyList<string> ClaimedFiles(string path)
    {
        var dto = ReadDto(path);
        if (dto is null) return Array.Empty<string>();
        var claimed = new List<string>();
        if (dto.Render.Length > 0) claimed.Add(Normalize(dto.Render));
        foreach (var f in FramesOf(dto))
        {
            if (f.Render.Length > 0) claimed.Add(Normalize(f.Render));
            claimed.AddRange(f.Layers.Where(l => l.File.Length > 0).Select(l => Normalize(l.File)));
        }
        return claimed.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Layers whose PNG no longer matches the hash recorded at the last save — i.e. the file
    /// changed underneath. Callers that still hold unsaved edits must treat this as a conflict, not
    /// as a reason to silently overwrite.
    /// </summary>
    public static IReadOnlyList<ForeignEdit> DetectForeignEdits(string path)
    {
        var dto = ReadDto(path);
        if (dto is null) return Array.Empty<ForeignEdit>();
        var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        var edits = new List<ForeignEdit>();
        foreach (var f in FramesOf(dto).SelectMany(f => f.Layers))
        {
            var file = Path.Combine(dir, f.File);
            if (!File.Exists(file)) continue;
            using var img = Image.Load<Rgba32>(file);
            var px = new uint[img.Width * img.Height];
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++) px[y * img.Width + x] = img[x, y].PackedValue;
            if (HashPixels(px) != f.Hash) edits.Add(new ForeignEdit(f.Name, f.File));
        }
        return edits;
    }

    static DocDto? ReadDto(string path)
    {
        if (!File.Exists(path)) return null;
        try { return JsonSerializer.Deserialize<DocDto>(File.ReadAllText(path), ReadOptions); }
        catch (JsonException) { return null; }
    }

    static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    static uint[] CanvasCrop(PixelLayer layer, int docWidth, int docHeight)
    {
        var pixels = new uint[docWidth * docHeight];
        for (int y = 0; y < docHeight; y++)
            for (int x = 0; x < docWidth; x++) pixels[y * docWidth + x] = layer.Get(x, y);
        return pixels;
    }

    /// <summary>
    /// Off-canvas pixels from a layer's buffer, as a base64 PNG — or null when nothing of the
    /// layer lies off-canvas. Only the off-canvas pixels are stored; the canvas part is already
    /// in the paint PNG.
    /// </summary>
    static string? EncodeOverdraw(PixelLayer layer, int docWidth, int docHeight)
    {
        if (layer.OffsetX >= 0 && layer.OffsetY >= 0
            && layer.OffsetX + layer.BufWidth <= docWidth && layer.OffsetY + layer.BufHeight <= docHeight)
            return null;
        using var img = new Image<Rgba32>(layer.BufWidth, layer.BufHeight);
        bool any = false;
        for (int y = 0; y < layer.BufHeight; y++)
            for (int x = 0; x < layer.BufWidth; x++)
            {
                int cx = layer.OffsetX + x, cy = layer.OffsetY + y;
                if (cx >= 0 && cy >= 0 && cx < docWidth && cy < docHeight) continue;
                var p = layer.Pixels[y * layer.BufWidth + x];
                if (p == 0) continue;
                img[x, y] = new Rgba32 { PackedValue = p };
                any = true;
            }
        if (!any) return null;
        using var ms = new MemoryStream();
        img.Save(ms, new PngEncoder());
        return Convert.ToBase64String(ms.ToArray());
    }

    static void Blit(string file, PixelLayer layer, int originX, int originY, int maxWidth, int maxHeight)
    {
        using var img = Image.Load<Rgba32>(file);
        for (int y = 0; y < Math.Min(img.Height, maxHeight); y++)
            for (int x = 0; x < Math.Min(img.Width, maxWidth); x++)
                if (img[x, y].PackedValue != 0) layer.Set(originX + x, originY + y, img[x, y].PackedValue);
    }

    static void Blit(byte[] png, PixelLayer layer, int originX, int originY)
    {
        using var img = Image.Load<Rgba32>(png);
        for (int y = 0; y < img.Height; y++)
            for (int x = 0; x < img.Width; x++)
                if (img[x, y].PackedValue != 0) layer.Set(originX + x, originY + y, img[x, y].PackedValue);
    }

    /// <summary>True when a file named by a manifest lies inside the manifest's folder.</summary>
    static bool InFolder(string dir, string file)
    {
        var back = Path.GetRelativePath(dir, Path.GetFullPath(Path.Combine(dir, file)));
        return !Path.IsPathRooted(back) && back != ".." && !back.StartsWith(".." + Path.DirectorySeparatorChar);
    }

    static void WritePng(string path, uint[] pixels, int width, int height)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var img = new Image<Rgba32>(width, height);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++) img[x, y] = new Rgba32 { PackedValue = pixels[y * width + x] };
        img.Save(path, new PngEncoder());
    }

    static string HashPixels(uint[] pixels)
    {
        var bytes = new byte[pixels.Length * 4];
        Buffer.BlockCopy(pixels, 0, bytes, 0, bytes.Length);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).Substring(0, 16);
    }

    static string Normalize(string relative) => relative.Replace('\\', '/');

    static string ToHex(uint packed) => $"#{(packed & 0xFF):X2}{(packed >> 8 & 0xFF):X2}{(packed >> 16 & 0xFF):X2}";
}
