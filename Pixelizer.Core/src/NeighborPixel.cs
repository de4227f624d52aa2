/*
 * Pairs a pixel's color with its Coordinates position in an immutable value.
 */
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Core;

public readonly struct NeighborPixel
{
    public NeighborPixel(Rgba32 color, Coordinates position)
    {
        Color = color;
        Position = position;
    }

    public Rgba32 Color { get; }

    public Coordinates Position { get; }
}
