using Pixelizer.Core.Tiles.GameMaker;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Desktop.Editor;

/// <summary>
/// Opens and saves a GameMaker sprite (.yy) in place: one PNG per frame and layer under
/// layers/&lt;frame&gt;/, the flattened frame PNG beside the .yy, and the frame/layer lists and
/// canvas size rewritten by Core's <see cref="GameMakerSprite"/>. Tags and per-frame hold times
/// are not carried (see FleckIO.DropsAnimationMetadata).
/// </summary>
public static class GmSpriteDocument
{
    // GameMaker's layer blend modes: 0 normal, 1 add, 2 subtract, 3 multiply.
    private const int GmMultiply = 3;

    public static bool IsSprite(string path) =>
        path.EndsWith(".yy", StringComparison.OrdinalIgnoreCase) && GameMakerSprite.IsSpriteYy(path);

    public static LoadedDocument Load(string path)
    {
        var sprite = GameMakerSprite.Load(path)
            ?? throw new InvalidDataException($"'{Path.GetFileName(path)}' is not a readable GameMaker sprite.");
        if (sprite.Width <= 0 || sprite.Height <= 0)
            throw new InvalidDataException($"'{Path.GetFileName(path)}' has no canvas size.");
        var doc = new PixelDocument(sprite.Width, sprite.Height);
        // Playback speed type 0 is frames per second; the other type (frames per game frame)
        // has no fixed rate and keeps the default.
        if (sprite.PlaybackSpeedType == 0 && sprite.PlaybackSpeed > 0) doc.Fps = sprite.PlaybackSpeed;

        var frames = new List<PixelFrame>();
        foreach (var frameGuid in sprite.Frames)
        {
            var frame = new PixelFrame();
            foreach (var gmLayer in sprite.Layers)
            {
                var layer = new PixelLayer(gmLayer.DisplayName, 0, 0, sprite.Width, sprite.Height)
                {
                    Visible = gmLayer.Visible,
                    Opacity = Math.Clamp(gmLayer.Opacity, 0f, 1f),
                    Blend = gmLayer.BlendMode == GmMultiply ? LayerBlendMode.Multiply : LayerBlendMode.Normal,
                };
                var file = sprite.LayerPng(frameGuid, gmLayer.Guid);
                // A single-layer sprite without layer images still has its flattened frame.
                if (!File.Exists(file) && sprite.Layers.Count == 1) file = sprite.FramePng(frameGuid);
                if (File.Exists(file)) Blit(file, layer);
                frame.Layers.Add(layer);
            }
            if (frame.Layers.Count == 0)
            {
                var layer = new PixelLayer("Pixels", 0, 0, sprite.Width, sprite.Height);
                if (File.Exists(sprite.FramePng(frameGuid))) Blit(sprite.FramePng(frameGuid), layer);
                frame.Layers.Add(layer);
            }
            frames.Add(frame);
        }
        doc.LoadFrames(frames);
        doc.ActiveLayerIndex = 0;
        return new LoadedDocument(doc, ("Imported", AnimImport.PaletteFromFrames(doc)), sprite.Name);
    }

    /// <summary>Writes the document back over the sprite it was opened from. Frames and layers
    /// keep their GameMaker ids by position; new ones get new ids.</summary>
    public static void Save(string path, PixelDocument doc, string name)
    {
        var sprite = GameMakerSprite.Load(path)
            ?? throw new InvalidDataException($"'{Path.GetFileName(path)}' is not a readable GameMaker sprite.");
        var layers = doc.Frames[0].Layers.Select((layer, i) => new GameMakerSpriteLayer(
            i < sprite.Layers.Count ? sprite.Layers[i].Guid : Guid.NewGuid().ToString("D"),
            layer.Name, layer.Visible, layer.Opacity,
            layer.Blend == LayerBlendMode.Multiply ? GmMultiply : 0)).ToList();
        var frameGuids = new List<string>(doc.FrameCount);
        var composite = new uint[doc.Width * doc.Height];
        for (int f = 0; f < doc.FrameCount; f++)
        {
            string guid = f < sprite.Frames.Count ? sprite.Frames[f] : Guid.NewGuid().ToString("D");
            frameGuids.Add(guid);
            var frameLayers = doc.Frames[f].Layers;
            for (int i = 0; i < frameLayers.Count && i < layers.Count; i++)
                WritePng(sprite.LayerPng(guid, layers[i].Guid), frameLayers[i], doc.Width, doc.Height);
            doc.CompositeFrame(f, composite);
            WritePng(sprite.FramePng(guid), composite, doc.Width, doc.Height);
        }
        GameMakerSprite.Update(path, frameGuids, layers, doc.Width, doc.Height);
    }

    private static void Blit(string file, PixelLayer layer)
    {
        using var image = Image.Load<Rgba32>(file);
        for (int y = 0; y < Math.Min(image.Height, layer.BufHeight); y++)
            for (int x = 0; x < Math.Min(image.Width, layer.BufWidth); x++)
                layer.Set(x, y, image[x, y].PackedValue);
    }

    private static void WritePng(string path, PixelLayer layer, int width, int height)
    {
        var pixels = new uint[width * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++) pixels[y * width + x] = layer.Get(x, y);
        WritePng(path, pixels, width, height);
    }

    private static void WritePng(string path, uint[] pixels, int width, int height)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var image = new Image<Rgba32>(width, height);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++) image[x, y] = new Rgba32 { PackedValue = pixels[y * width + x] };
        image.Save(path, new PngEncoder());
    }
}
