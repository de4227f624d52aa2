// Stand-in for the HPPH package's pixel buffer (HPPH.Image<T>, HPPH.ColorRGB), which the real
// StableDiffusion.NET returns its pictures in. Only what Pixelizer.Ai uses.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace HPPH;

/// <summary>One 24-bit pixel, laid out R, G, B.</summary>
[StructLayout(LayoutKind.Sequential)]
public readonly struct ColorRGB
{
    public byte R { get; }
    public byte G { get; }
    public byte B { get; }
}

/// <summary>A width x height buffer of pixels of type T.</summary>
public sealed class Image<T> where T : unmanaged
{
    private readonly T[] _pixels;

    private Image(T[] pixels, int width, int height)
    {
        _pixels = pixels;
        Width = width;
        Height = height;
    }

    public int Width { get; }
    public int Height { get; }

    public T this[int x, int y] => _pixels[(y * Width) + x];

    /// <summary>Copies raw rows (stride bytes apart) into a new image.</summary>
    public static Image<T> Create(ReadOnlySpan<byte> data, int width, int height, int stride)
    {
        var pixels = new T[width * height];
        int rowBytes = width * Unsafe.SizeOf<T>();
        for (int y = 0; y < height; y++)
        {
            MemoryMarshal.Cast<byte, T>(data.Slice(y * stride, rowBytes)).CopyTo(pixels.AsSpan(y * width, width));
        }

        return new Image<T>(pixels, width, height);
    }
}
