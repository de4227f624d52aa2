using System.Linq;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Desktop;

/// <summary>
/// A named palette of colors.
/// </summary>
public sealed record FleckPalette(string Name, string Subtitle, Rgba32[] Colors, string? Id = null)
{
    /// <summary>Pack the palette as 32-bit ARGB values (alpha defaulted to 255).</summary>
    public uint[] Packed()
        => Colors.Select(c => Pixelizer.Desktop.Editor.PixelDocument.Pack(c.R, c.G, c.B, 255)).ToArray();

    /// <summary>True if this palette carries an id.</summary>
    public bool IsCustom => Id is not null;
}
