/*
 * Builds a new in-memory pixel document from an animated GIF, from cells cut out of a sprite-sheet
 * image, or from a list of image files. Each loader reads the source into one transparent-cleared
 * pixel array per frame, then hands those arrays and any frame durations to Build, which creates a
 * single-layer document, derives the frame rate from the most common duration and keeps per-frame
 * overrides. Sheet imports also convert tags through ToAnimTag. Loaded finishes every path by
 * deriving a palette from the imported pixels and tidying the document name. Oversized images are
 * refused with InvalidDataException before any pixels are copied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.PixelFormats;
using Pixelizer.Core;

namespace Pixelizer.Desktop.Editor;

// Every path lands in an unsaved document. Nothing here writes to disk.
public static class AnimImport
{
    public const string GifExtension = ".gif";
    /// <summary>
    /// Upper limit on either side of a frame, in pixels; anything wider or taller is refused.
    /// </summary>
    private const int MaxSide = 1024;
    /// <summary>
    /// Above this many distinct opaque colours, PaletteFromFrames switches from exact colours to
    /// sampling.
    /// </summary>
    private const int MaxExactColors = 64;

    public static bool IsGif(string path) => path.EndsWith(GifExtension, StringComparison.OrdinalIgnoreCase);

    public static LoadedDocument LoadGif(string path)
    {
        using var image = Image.Load<Rgba32>(path);
        if (image.Width > MaxSide || image.Height > MaxSide)
            throw new InvalidDataException("'" + Path.GetFileName(path) + "' is " + image.Width + "×" + image.Height + " — too large to open as pixel art.");
        var durations = new List<int>(image.Frames.Count);
        var pixelFrames = new List<uint[]>(image.Frames.Count);
        foreach (ImageFrame<Rgba32> frame in image.Frames)
        {
            int centi = frame.Metadata.GetGifMetadata().FrameDelay;
            // GIF delays are hundredths of a second: 8 becomes 80 ms, and a missing or zero delay
            // becomes 100 ms.
            durations.Add(centi <= 0 ? 100 : centi * 10);
            var pixels = new uint[image.Width * image.Height];
            frame.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < accessor.Height; y++)
                {
                    var span = accessor.GetRowSpan(y);
                    for (int x = 0; x < span.Length; x++)
                        if (span[x].A > 0) pixels[y * accessor.Width + x] = span[x].PackedValue;
                }
            });
            pixelFrames.Add(pixels);
        }
        return Loaded(Build(image.Width, image.Height, pixelFrames, durations), Path.GetFileNameWithoutExtension(path));
    }

    public static LoadedDocument LoadSheet(string path, IReadOnlyList<SheetRect> cells,
            IReadOnlyList<int>? durations = null, IReadOnlyList<SheetTag>? tags = null)
    {
        using var atlas = Image.Load<Rgba32>(path);
        if (cells.Count == 0)
            throw new InvalidDataException("'" + Path.GetFileName(path) + "' yielded no frames.");
        // Every cell is read at the first cell's size from its own origin; a cell's own W and H
        // are not used.
        int w = cells[0].W, h = cells[0].H;
        if (w > MaxSide || h > MaxSide)
            throw new InvalidDataException($"A {w}×{h} frame is too large to open as pixel art.");
        var pixelFrames = new List<uint[]>(cells.Count);
        foreach (var cell in cells)
        {
            var pixels = new uint[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int sx = cell.X + x, sy = cell.Y + y;
                    // Parts of a cell that fall outside the atlas stay transparent instead of
                    // failing.
                    if (sx < 0 || sy < 0 || sx >= atlas.Width || sy >= atlas.Height) continue;
                    var px = atlas[sx, sy];
                    if (px.A > 0) pixels[y * w + x] = px.PackedValue;
                }
            pixelFrames.Add(pixels);
        }
        var doc = Build(w, h, pixelFrames, durations);
        // Tags are added as given and then passed through ClampTags on the document.
        if (tags != null) foreach (var tag in tags) doc.Tags.Add(ToAnimTag(tag));
        doc.ClampTags();
        return Loaded(doc, Path.GetFileNameWithoutExtension(path));
    }

    public static List<SheetRect> GridCells(int sheetWidth, int sheetHeight, int cellW, int cellH, int frameCount = 0)
    {
        var cells = new List<SheetRect>();
        if (cellW <= 0 || cellH <= 0) return cells;
        // At least one column and one row are always produced, even when the sheet is smaller than
        // a cell; leftover pixels at the right or bottom edge are ignored, so a 100×40 sheet with
        // 32×32 cells yields 3 cells.
        int columns = Math.Max(1, sheetWidth / cellW);
        int rows = Math.Max(1, sheetHeight / cellH);
        for (int row = 0; row < rows; row++)
            for (int col = 0; col < columns; col++)
            {
                // A frameCount of 0 or less keeps every grid cell; a positive one stops after that
                // many, in row order.
                if (frameCount > 0 && cells.Count >= frameCount) return cells;
                cells.Add(new SheetRect { X = col * cellW, Y = row * cellH, W = cellW, H = cellH });
            }
        return cells;
    }

    // Sorted by filename. A numbered burst must not land in readdir order.
    public static LoadedDocument LoadSequence(IReadOnlyList<string> paths, string name)
    {
        if (paths.Count == 0) throw new InvalidDataException("No frames to import.");
        // The ordering is ordinal text, not numeric, so frame10.png sorts before frame2.png; only
        // zero-padded names come out in numeric order.
        var ordered = paths.OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).ToList();
        using var first = Image.Load<Rgba32>(ordered[0]);
        // The first file in sorted order fixes the document size for every frame.
        int w = first.Width, h = first.Height;
        if (w > MaxSide || h > MaxSide)
            throw new InvalidDataException($"'{Path.GetFileName(ordered[0])}' is {w}×{h} — too large to open as pixel art.");
        // Frames of another size are cropped or padded with transparency
        // rather than refused.
        var pixelFrames = new List<uint[]>(ordered.Count);
        foreach (var sourcePath in ordered)
        {
            using var source = Image.Load<Rgba32>(sourcePath);
            var pixels = new uint[w * h];
            // Copying starts at the top-left corner, so larger frames lose their right and bottom
            // edges and smaller ones are padded on those sides.
            int copyW = Math.Min(w, source.Width), copyH = Math.Min(h, source.Height);
            for (int y = 0; y < copyH; y++)
                for (int x = 0; x < copyW; x++)
                {
                    var px = source[x, y];
                    if (px.A > 0) pixels[y * w + x] = px.PackedValue;
                }
            pixelFrames.Add(pixels);
        }
        return Loaded(Build(w, h, pixelFrames, null), name);
    }

    // The most common delay becomes the document's frame rate; frames that
    // differ from it keep their own duration.
    private static PixelDocument Build(int width, int height, List<uint[]> frames, IReadOnlyList<int>? durations)
    {
        var doc = new PixelDocument(width, height);
        doc.AddLayer("Pixels");
        // commonDurationMs holds the most common duration in milliseconds. For example,
        // 100 ms gives 10 fps.
        int commonDurationMs = durations != null && durations.Count > 0 ? MostCommon(durations) : 0;
        // A 100 ms common delay gives 10 fps; the rate is clamped to 0.1–240, so a 2 ms delay
        // gives 240 rather than 500. With no durations the document keeps its existing rate.
        if (commonDurationMs > 0) doc.Fps = Math.Clamp(1000.0 / commonDurationMs, 0.1, 240);
        for (int i = 0; i < frames.Count; i++)
        {
            // Frame 0 already exists with the new layer; do not rebuild it.
            var frame = i == 0 ? doc.Frames[0] : doc.InsertFrame(i);
            Array.Copy(frames[i], frame.Layers[0].Pixels, frames[i].Length);
            // Durations [100, 100, 50] make 100 the common value, so only the third frame gets its
            // own 50 ms, clamped to between 1 ms and 60 s.
            if (durations != null && i < durations.Count && durations[i] != commonDurationMs)
                frame.DurationMs = Math.Clamp(durations[i], 1, 60_000);
        }
        // Inserting frames may move the active frame, so it is reset to the first.
        doc.ActiveFrameIndex = 0;
        return doc;
    }

    private static int MostCommon(IReadOnlyList<int> values) =>
        values.GroupBy(v => v).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().Key;

    private static AnimTag ToAnimTag(SheetTag tag) => new()
    {
        Name = tag.Name,
        From = tag.From,
        To = tag.To,
        Direction = tag.Direction?.ToLowerInvariant() switch
        {
            "reverse" => AnimDirection.Reverse,
            "pingpong" => AnimDirection.PingPong,
            _ => AnimDirection.Forward,
        },
        Repeat = int.TryParse(tag.Repeat, out int repeat) ? Math.Max(0, repeat) : 0,
        Color = ParseColor(tag.Color),
    };

    private static uint ParseColor(string? hex)
    {
        // The leading '#' is removed and only the first six hex digits are used, so any alpha
        // digits are dropped; empty or unparsable text falls through to a fixed opaque colour.
        try { if (!string.IsNullOrEmpty(hex)) return PixelDocument.PackHex(hex.TrimStart('#')[..Math.Min(6, hex.TrimStart('#').Length)]); }
        catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException) { }
        return PixelDocument.Pack(0xa9, 0xe8, 0x38, 255);
    }

    private static LoadedDocument Loaded(PixelDocument doc, string name)
    {
        var palette = PaletteFromFrames(doc);
        // Names are cleaned by SafeName before reaching the loaded document, and the derived
        // palette is paired with the label "Imported".
        return new LoadedDocument(doc, ("Imported", palette), SafeName(name));
    }

    // Up to 64 distinct opaque colours are kept exactly. A busier document
    // samples the first frame's composite and lets Pixelizer.Core's extractor
    // choose the dominant colours. An empty document gets the first built-in
    // palette.
    internal static uint[] PaletteFromFrames(PixelDocument doc)
    {
        var exact = new List<uint>();
        var seen = new HashSet<uint>();
        foreach (var layer in doc.AllLayers)
        {
            foreach (uint color in layer.Pixels)
            {
                // The top byte is alpha; fully transparent pixels add no palette entry, and the
                // rest are made opaque so colours differing only in alpha count once.
                if (color >> 24 == 0) continue;
                uint opaque = color | 0xff00_0000;
                if (!seen.Add(opaque)) continue;
                exact.Add(opaque);
                // Collection stops at the 65th distinct colour, which is enough to know the limit
                // is exceeded.
                if (exact.Count > MaxExactColors) break;
            }
            if (exact.Count > MaxExactColors) break;
        }
        if (exact.Count <= MaxExactColors)
            return exact.Count > 0 ? exact.ToArray() : FleckPalettes.All[0].Packed();

        var composite = new uint[doc.Width * doc.Height];
        doc.CompositeFrame(0, composite);
        using var image = new Image<Rgba32>(doc.Width, doc.Height);
        for (int y = 0; y < doc.Height; y++)
            for (int x = 0; x < doc.Width; x++)
                image[x, y] = new Rgba32 { PackedValue = composite[y * doc.Width + x] };
        // Only the first frame's composite is sampled, for up to 32 colours.
        var sampled = Palette.Extract(image, 32);
        return sampled.Count > 0
            ? sampled.Select(c => PixelDocument.Pack(c.R, c.G, c.B)).ToArray()
            : FleckPalettes.All[0].Packed();
    }

    private static string SafeName(string name)
    {
        string trimmed = name.Trim();
        // A trailing "_sheet" suffix is removed in any letter case, so "walk_sheet" becomes
        // "walk"; a name that is blank after this becomes "imported".
        if (trimmed.EndsWith("_sheet", StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed[..^6];
        return trimmed.Length > 0 ? trimmed : "imported";
    }
}
