/*
 * Converts 8-bit sRGB colors to CIE L*a*b* and measures the squared Euclidean distance between Lab
 * values. ToLab linearizes each channel, applies the sRGB-to-XYZ matrix, divides by the D65
 * reference white and applies the Lab curve. Alpha is ignored.
 */
using System;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Core;

public readonly struct LabColor
{
    public LabColor(double l, double a, double b)
    {
        L = l;
        A = a;
        B = b;
    }

    public double L { get; }

    public double A { get; }

    public double B { get; }

    /// <summary>
    /// No square root is taken, which is enough for ranking which color is nearer but does not give
    /// the actual distance.
    /// </summary>
    public double SquaredDistanceTo(LabColor other)
    {
        double dl = L - other.L;
        double da = A - other.A;
        double db = B - other.B;
        return dl * dl + da * da + db * db;
    }
}

public static class ColorSpace
{
    private const double WhiteX = 0.95047;
    private const double WhiteY = 1.0;
    private const double WhiteZ = 1.08883;

    public static LabColor ToLab(Rgba32 color)
    {
        double r = InverseGamma(color.R / 255.0);
        double g = InverseGamma(color.G / 255.0);
        double b = InverseGamma(color.B / 255.0);

        double x = (r * 0.4124564) + (g * 0.3575761) + (b * 0.1804375);
        double y = (r * 0.2126729) + (g * 0.7151522) + (b * 0.0721750);
        double z = (r * 0.0193339) + (g * 0.1191920) + (b * 0.9503041);

        // Dividing by the reference white brings white close to L = 100 with a and b near 0.
        double fx = LabF(x / WhiteX);
        double fy = LabF(y / WhiteY);
        double fz = LabF(z / WhiteZ);

        return new LabColor(
            (116 * fy) - 16,
            500 * (fx - fy),
            200 * (fy - fz));
    }

    private static double InverseGamma(double channel)
    {
        // Inputs at or below 0.04045 use the linear segment. For example, 128/255 ≈ 0.502 gives
        // ((0.502 + 0.055) / 1.055)^2.4 ≈ 0.216.
        return channel <= 0.04045
            ? channel / 12.92
            : Math.Pow((channel + 0.055) / 1.055, 2.4);
    }

    private static double LabF(double t)
    {
        const double epsilon = 216.0 / 24389.0;
        const double kappa = 24389.0 / 27.0;
        // Above epsilon the cube root applies; below it, a linear segment keeps the curve
        // continuous and avoids the cube root's steep slope near zero.
        return t > epsilon
            ? Math.Cbrt(t)
            : ((kappa * t) + 16) / 116.0;
    }
}
