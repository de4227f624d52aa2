/*
 * Holds a palette copied into a list, together with the spreads that ColorMath.GetScales computes
 * from it for weighted nearest-color matching.
 */
using System.Collections.Generic;
using System.Linq;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Core;

public class ColorMap
{
    public Scales Scales { get; }

    public IReadOnlyList<Rgba32> Palette { get; }

    public ColorMap(IEnumerable<Rgba32> palette)
    {
        Palette = palette.ToList();
        Scales = ColorMath.GetScales(Palette);
    }
}
