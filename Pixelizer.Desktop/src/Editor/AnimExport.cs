/*
 * Turns frames of a document into export files: an animated GIF, a PNG sprite sheet with an
 * optional JSON sidecar, a single PNG, or a numbered PNG sequence. Every path goes through
 * RenderFrame, which composites one frame, forces each pixel to fully opaque or fully transparent,
 * and enlarges it by an integer scale. The GIF path renders all frames up front, sets per-frame
 * delay and disposal, and picks a quantizer from the colours those frames actually use. The sheet
 * path lays frames out in a grid and records each cell, so the JSON can be built from the same
 * placements after the PNG is saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Processing.Processors.Dithering;
using SixLabors.ImageSharp.Processing.Processors.Quantization;

namespace Pixelizer.Desktop.Editor;

public static class AnimExport
{
    /// <summary>
    /// GIF delays are in hundredths of a second, rounded half away from zero: 75 ms gives 8, and 4
    /// ms rounds to 0 and is raised to 1, so no frame gets a zero delay.
    /// </summary>
    private static int Centiseconds(int ms) => Math.Max(1, (int)Math.Round(ms / 10.0, MidpointRounding.AwayFromZero));
    public static void WriteGif(string path, PixelDocument doc, IReadOnlyList<int> frames,
        int scale, bool loop)
    {
        // An empty frame list writes no file at all.
        if (frames.Count == 0) return;
        // All frames are rendered before encoding so QuantizerFor can scan every one of them; the
        // finally block disposes them whether or not saving succeeds.
        var images = frames.Select(f => RenderFrame(doc, f, scale)).ToList();
        try
        {
            // The first rendered image is cloned as the base; AddFrame then copies each later
            // image's root frame into it, so the originals can still be disposed afterwards.
            using var gif = images[0].Clone();
            // A repeat count of 0 loops forever; 1 plays the animation once.
            gif.Metadata.GetGifMetadata().RepeatCount = (ushort)(loop ? 0 : 1);
            SetFrameMeta(gif.Frames.RootFrame, doc.FrameDuration(frames[0]));
            for (int i = 1; i < images.Count; i++)
                SetFrameMeta(gif.Frames.AddFrame(images[i].Frames.RootFrame),
                    doc.FrameDuration(frames[i]));
            gif.SaveAsGif(path, new GifEncoder { Quantizer = QuantizerFor(images) });
        }
        finally { foreach (var im in images) im.Dispose(); }
    }

    private static void SetFrameMeta(ImageFrame<Rgba32> frame, int durationMs)
    {
        var meta = frame.Metadata.GetGifMetadata();
        meta.FrameDelay = Centiseconds(durationMs);
        // Leaving the frame in place stacks frames on every supporting viewer;
        // restoring the background is exactly what flat pixel art wants.
        meta.DisposalMethod = GifDisposalMethod.RestoreToBackground;
    }
    private static IQuantizer QuantizerFor(List<Image<Rgba32>> images)
    {
        // Up to 256 distinct colours (all transparent pixels count as one entry)
        // are written exactly; beyond that Wu picks the palette. Never dithered.
        var noDither = new QuantizerOptions { Dither = null };
        var colors = new HashSet<uint>();
        foreach (var image in images)
        {
            // Returning inside this lambda only ends the scan of the current image, so the check
            // after the call must also return.
            image.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < accessor.Height; y++)
                {
                    var span = accessor.GetRowSpan(y);
                    for (int x = 0; x < span.Length; x++)
                    {
                        ref var pixel = ref span[x];
                        // Every fully transparent pixel collapses to key 0, whatever its RGB bytes
                        // hold.
                        colors.Add(pixel.A == 0 ? 0 : pixel.PackedValue);
                        if (colors.Count > 256) return;
                    }
                }
            });
            if (colors.Count > 256) return new WuQuantizer(noDither);
        }

        var palette = colors
            .Select(c => Color.FromPixel(new Rgba32 { PackedValue = c }))
            .ToArray();

        return new PaletteQuantizer(palette, noDither);
    }

    /// <summary>
    /// Frame cells are at a fixed size of document size times scale; with the default layout, 10
    /// frames give Columns = ceil(sqrt(10)) = 4 and rows = (10 + 3) / 4 = 3, leaving two empty
    /// cells.
    /// </summary>
    public static void WriteSheet(string path, string? jsonPath, PixelDocument doc,
        IReadOnlyList<int> frames, int scale, SheetLayout layout)
    {
        if (frames.Count == 0) return;
        int cols = Columns(frames.Count, layout);
        int rows = (frames.Count + cols - 1) / cols;
        int fw = doc.Width * scale, fh = doc.Height * scale;
        using var sheet = new Image<Rgba32>(cols * fw, rows * fh);
        var placed = new List<SheetFrame>(frames.Count);

        for (int i = 0; i < frames.Count; i++)
        {
            // Frames fill rows left to right: with 4 columns, frame 5 lands at column 1, row 1,
            // i.e. (fw, fh).
            int x = (i % cols) * fw, y = (i / cols) * fh;
            using var frame = RenderFrame(doc, frames[i], scale);
            sheet.Mutate(ctx => ctx.DrawImage(frame, new Point(x, y), 1));
            placed.Add(new SheetFrame
            {
                Filename       = $"{Path.GetFileNameWithoutExtension(path)} {i}.png",
                Frame          = new SheetRect { X = x, Y = y, W = fw, H = fh },
                SpriteSourceSize = new SheetRect { X = 0, Y = 0, W = fw, H = fh },
                SourceSize     = new SheetSize { W = fw, H = fh },
                Duration       = doc.FrameDuration(frames[i]),
            });
        }

        // The sheet is saved before the JSON, so a failed sidecar write still leaves the PNG on
        // disk.
        sheet.Save(path, new PngEncoder());
        if (jsonPath != null)
            File.WriteAllText(jsonPath, BuildJson(path, doc, frames, scale,
                sheet.Width, sheet.Height, placed));
    }

    /// <summary>
    /// Row puts every frame on one line, Column stacks them; any other layout aims for a roughly
    /// square grid.
    /// </summary>
    private static int Columns(int count, SheetLayout layout) => layout switch
    {
        SheetLayout.Row    => count,
        SheetLayout.Column => 1,
        _ => Math.Max(1, (int)Math.Ceiling(Math.Sqrt(count))),
    };

    public static void WritePng(string path, PixelDocument doc, int frame, int scale)
    {
        using var image = RenderFrame(doc, frame, scale);
        image.Save(path, new PngEncoder());
    }

    public static void WriteSequence(string folder, string stem, PixelDocument doc,
        IReadOnlyList<int> frames, int scale)
    {
        for (int i = 0; i < frames.Count; i++)
        {
            using var image = RenderFrame(doc, frames[i], scale);
            // Files are numbered from 1 and padded to three digits (walk_001.png); from frame 1000
            // on the number simply grows to four digits.
            image.Save(Path.Combine(folder, $"{stem}_{i + 1:D3}.png"), new PngEncoder());
        }
    }

    // Composites one frame and scales it up with nearest-neighbour sampling.
    private static Image<Rgba32> RenderFrame(PixelDocument doc, int index, int scale)
    {
        var composite = new uint[doc.Width * doc.Height];
        doc.CompositeFrame(index, composite);
        var image = new Image<Rgba32>(doc.Width, doc.Height);
        for (int y = 0; y < doc.Height; y++)
            for (int x = 0; x < doc.Width; x++)
            {
                var px = new Rgba32 { PackedValue = composite[y * doc.Width + x] };
                // Hard edge. Pixel tools export hard alpha and nothing else.
                px.A = px.A >= 128 ? (byte)255 : (byte)0;
                // Transparent pixels are stored as all-zero so they share one value, which keeps
                // the GIF palette count in QuantizerFor to a single transparent entry.
                image[x, y] = px.A == 0 ? default : px;
            }
        // Nearest-neighbour keeps each source pixel as a solid scale × scale block; scale 1 or
        // less leaves the image at document size.
        if (scale > 1)
            image.Mutate(ctx => ctx.Resize(doc.Width * scale, doc.Height * scale,
                KnownResamplers.NearestNeighbor));
        return image;
    }

    // TexturePacker-style frame list plus a meta block carrying app/version,
    // image and format, sheet size, scale and the frameTags array with
    // inclusive from/to.
    private static string BuildJson(string sheetPath, PixelDocument doc, IReadOnlyList<int> frames,
        int scale, int width, int height, List<SheetFrame> placed)
    {
        // Maps a document frame index to its position in the exported list; if a frame is exported
        // twice, its last position wins.
        var origin = new Dictionary<int, int>();
        for (int i = 0; i < frames.Count; i++) origin[frames[i]] = i;
        var tags = new List<SheetTag>();
        foreach (var tag in doc.Tags)
        {
            // Tags whose first or last frame was not exported are dropped, and kept tags are
            // renumbered to sheet positions.
            if (!origin.ContainsKey(tag.From) || !origin.ContainsKey(tag.To)) continue;
            tags.Add(new SheetTag
            {
                Name = tag.Name,
                From = origin[tag.From],
                To = origin[tag.To],
                Direction = tag.Direction switch
                {
                    AnimDirection.Reverse => "reverse",
                    AnimDirection.PingPong => "pingpong",
                    _ => "forward",
                },
                Repeat = tag.Repeat.ToString(),
                Color = $"#{(byte)(tag.Color & 0xff):x2}{(byte)((tag.Color >> 8) & 0xff):x2}{(byte)((tag.Color >> 16) & 0xff):x2}ff",
            });
        }
        var sidecar = new SheetSidecar
        {
            Frames = placed,
            Meta   = new SheetMeta
            {
                App = "fleck",
                Version = "1",
                Image = Path.GetFileName(sheetPath),
                Format = "RGBA8888",
                Size = new SheetSize { W = width, H = height },
                Scale = scale.ToString(),
                FrameTags = tags,
            },
        };
        return sidecar.ToJson();
    }
}
