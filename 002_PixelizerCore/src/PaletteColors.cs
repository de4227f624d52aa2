using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Core;

/// <summary>
/// Colour palettes taken from images: the exact colours of a swatch image, or a palette
/// extracted from any picture.
/// </summary>
public static class Palette
{
    public static IReadOnlyList<Rgba32> FromImage(Image<Rgba32> image) => throw new NotImplementedException();

    public static IEnumerable<Rgba32> DistinctColors(Image<Rgba32> image) => throw new NotImplementedException();

    public static IReadOnlyList<Rgba32> Extract(Image<Rgba32> image, int count,
        PaletteExtractionAlgorithm algorithm = PaletteExtractionAlgorithm.MedianCut, int seed = 1, double minDeltaE = 0)
        => throw new NotImplementedException();
}
