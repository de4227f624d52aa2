using System.Collections.Generic;
using System.Linq;
using Pixelizer.Core;
using Pixelizer.Core.Tiles;
using Pixelizer.Desktop.Editor;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Desktop.Projects;

/// <summary>Project art as pictures (thumbnails) and project art moved onto a palette (recolour).</summary>
public static class PaletteRecolor
{
    /// <summary>The first frame of a sprite, all visible layers flattened.</summary>
    public static Image<Rgba32> Thumbnail(PixelDocument doc)
    {
        var pixels = new uint[doc.Width * doc.Height];
        if (doc.FrameCount > 0) doc.CompositeFrame(0, pixels);
        return ToImage(pixels, doc.Width, doc.Height);
    }

    /// <summary>A tile map's visible layers flattened.</summary>
    public static Image<Rgba32> ThumbnailMap(TileMap map)
    {
        var pixels = new uint[map.PixelWidth * map.PixelHeight];
        map.Composite(pixels);
        return ToImage(pixels, map.PixelWidth, map.PixelHeight);
    }

    static Image<Rgba32> ToImage(uint[] pixels, int width, int height)
    {
        var image = new Image<Rgba32>(Math.Max(1, width), Math.Max(1, height));
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                image[x, y] = new Rgba32 { PackedValue = pixels[y * width + x] };
        return image;
    }

    /// <summary>
    /// Moves colours onto <c>palette</c>, keeping each pixel's alpha; transparent stays transparent.
    /// Given the palette it replaces, a colour of an old slot becomes the new colour of that slot;
    /// any other colour goes to its nearest palette colour.
    /// </summary>
    public sealed class Mapper
    {
        readonly PerceptualPaletteIndex _index;
        readonly Dictionary<uint, uint> _map = new();
        readonly bool _empty;

        public Mapper(FleckPalette palette, FleckPalette? from = null)
        {
            _index = new PerceptualPaletteIndex(palette.Colors);
            _empty = palette.Colors.Length == 0;
            if (from is null) return;
            for (int s = 0; s < Math.Min(from.Colors.Length, palette.Colors.Length); s++)
                _map.TryAdd(Rgb(from.Colors[s].PackedValue), Rgb(palette.Colors[s].PackedValue));
        }

        /// <summary>One packed R|G&lt;&lt;8|B&lt;&lt;16|A&lt;&lt;24 pixel.</summary>
        public uint Map(uint pixel)
        {
            if (_empty || (pixel >> 24) == 0) return pixel;
            uint key = Rgb(pixel);
            if (!_map.TryGetValue(key, out var rgb))
            {
                var near = _index.FindNearest(new Rgba32 { PackedValue = key | 0xFF000000 });
                _map[key] = rgb = Rgb(near.PackedValue);
            }
            return (pixel & 0xFF000000) | rgb;
        }

        public void Apply(Image<Rgba32> image)
        {
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                    image[x, y] = new Rgba32 { PackedValue = Map(image[x, y].PackedValue) };
        }

        /// <summary>Every layer of every frame.</summary>
        public void Apply(PixelDocument doc)
        {
            foreach (var layer in doc.Frames.SelectMany(f => f.Layers))
                for (int i = 0; i < layer.Pixels.Length; i++)
                    layer.Pixels[i] = Map(layer.Pixels[i]);
        }

        static uint Rgb(uint packed) => packed & 0x00FFFFFF;
    }
}
