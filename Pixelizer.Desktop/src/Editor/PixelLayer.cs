using Avalonia;

namespace Pixelizer.Desktop.Editor;

/// <summary>
/// One raster layer of a frame. The buffer may be larger than the canvas and start at a
/// negative offset: pixels outside the canvas are the layer's overdraw. Pixels are stored
/// buffer-relative, row-major, packed R | G&lt;&lt;8 | B&lt;&lt;16 | A&lt;&lt;24.
/// </summary>
public sealed class PixelLayer
{
    public PixelLayer(string name, int offsetX, int offsetY, int bufWidth, int bufHeight)
    {
        Name = name;
        OffsetX = offsetX;
        OffsetY = offsetY;
        BufWidth = Math.Max(0, bufWidth);
        BufHeight = Math.Max(0, bufHeight);
        Pixels = new uint[BufWidth * BufHeight];
    }

    public string Name { get; set; }
    public bool Visible { get; set; } = true;
    public float Opacity { get; set; } = 1f;
    public LayerBlendMode Blend { get; set; } = LayerBlendMode.Normal;

    public int OffsetX { get; private set; }
    public int OffsetY { get; private set; }
    public int BufWidth { get; private set; }
    public int BufHeight { get; private set; }
    public uint[] Pixels { get; private set; }

    /// <summary>One-line summary shown under the layer name.</summary>
    public string Meta =>
        $"{(int)Math.Round(Opacity * 100)}%{(Blend == LayerBlendMode.Normal ? "" : " · " + Blend.ToString().ToUpperInvariant())}{(Visible ? "" : " · hidden")}";

    /// <summary>Reads a pixel in canvas coordinates; outside the buffer reads transparent.</summary>
    public uint Get(int x, int y)
    {
        int bx = x - OffsetX, by = y - OffsetY;
        if (bx < 0 || by < 0 || bx >= BufWidth || by >= BufHeight) return 0;
        return Pixels[by * BufWidth + bx];
    }

    /// <summary>Writes a pixel in canvas coordinates; outside the buffer the write is ignored.</summary>
    public void Set(int x, int y, uint color)
    {
        int bx = x - OffsetX, by = y - OffsetY;
        if (bx < 0 || by < 0 || bx >= BufWidth || by >= BufHeight) return;
        Pixels[by * BufWidth + bx] = color;
    }

    public PixelLayer CloneData()
    {
        var copy = new PixelLayer(Name, OffsetX, OffsetY, 0, 0);
        copy.CopyFrom(this);
        return copy;
    }

    /// <summary>Copies properties, geometry and pixels of <paramref name="other"/> into this layer.</summary>
    public void CopyFrom(PixelLayer other)
    {
        if (ReferenceEquals(this, other)) return;
        Name = other.Name;
        Visible = other.Visible;
        Opacity = other.Opacity;
        Blend = other.Blend;
        OffsetX = other.OffsetX;
        OffsetY = other.OffsetY;
        BufWidth = other.BufWidth;
        BufHeight = other.BufHeight;
        Pixels = (uint[])other.Pixels.Clone();
    }

    /// <summary>Copies only the properties shared by the whole layer stack.</summary>
    internal void CopyPropertiesFrom(PixelLayer other)
    {
        Name = other.Name;
        Visible = other.Visible;
        Opacity = other.Opacity;
        Blend = other.Blend;
    }

    /// <summary>Bounds, in canvas coordinates, of every pixel that is not fully transparent.</summary>
    public PixelRect? UsedBounds()
    {
        int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
        for (int y = 0; y < BufHeight; y++)
            for (int x = 0; x < BufWidth; x++)
            {
                if (Pixels[y * BufWidth + x] >> 24 == 0) continue;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
        if (maxX < minX) return null;
        return new PixelRect(OffsetX + minX, OffsetY + minY, maxX - minX + 1, maxY - minY + 1);
    }

    /// <summary>Resets to a blank canvas-sized buffer at the origin.</summary>
    public void Clear(int docWidth, int docHeight)
    {
        OffsetX = 0;
        OffsetY = 0;
        BufWidth = docWidth;
        BufHeight = docHeight;
        Pixels = new uint[docWidth * docHeight];
    }

    /// <summary>
    /// Sheds fully transparent off-canvas margins. The buffer always keeps the canvas rectangle.
    /// </summary>
    public void Trim(int docWidth, int docHeight)
    {
        int minX = 0, minY = 0, maxX = docWidth - 1, maxY = docHeight - 1;
        for (int y = 0; y < BufHeight; y++)
            for (int x = 0; x < BufWidth; x++)
            {
                int cx = OffsetX + x, cy = OffsetY + y;
                if (cx >= 0 && cy >= 0 && cx < docWidth && cy < docHeight) continue;
                if (Pixels[y * BufWidth + x] == 0) continue;
                if (cx < minX) minX = cx;
                if (cx > maxX) maxX = cx;
                if (cy < minY) minY = cy;
                if (cy > maxY) maxY = cy;
            }
        Reframe(minX, minY, maxX - minX + 1, maxY - minY + 1);
    }

    /// <summary>Moves the buffer to a new canvas-coordinate rectangle, keeping the pixels inside it.</summary>
    internal void Reframe(int offsetX, int offsetY, int width, int height)
    {
        if (offsetX == OffsetX && offsetY == OffsetY && width == BufWidth && height == BufHeight) return;
        var pixels = new uint[width * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                pixels[y * width + x] = Get(offsetX + x, offsetY + y);
        OffsetX = offsetX;
        OffsetY = offsetY;
        BufWidth = width;
        BufHeight = height;
        Pixels = pixels;
    }
}
