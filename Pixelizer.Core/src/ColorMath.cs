/*
 * Maps colors to palette entries by three rules: a rank vote over per-channel orderings, a
 * weighted squared distance scaled by palette and image spreads, and plain Euclidean RGB distance.
 * Both palette-matching methods take an optional dictionary cache keyed by input color, so a
 * repeated pixel skips the sorting. GetScales produces the Scales that GetNearestColorWeighted
 * reads from both ColorMaps. TypicalPaletteStep estimates palette spacing from sampled
 * nearest-neighbor distances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Core;

public static class ColorMath
{
    public static Rgba32 GetNearestColor(Rgba32 color, IReadOnlyList<Rgba32> palette, IDictionary<Rgba32, Rgba32>? cache = null)
    {
        if (palette.Count == 0)
        {
            return color;
        }

        if (cache != null && cache.TryGetValue(color, out Rgba32 cached))
        {
            return cached;
        }

        // Each of the three orderings sorts by one channel's absolute difference first and breaks
        // ties with the other two channels in rotation, so a color's rank is its index in that
        // list.
        var redComparator = palette.OrderBy(p => Math.Abs(color.R - p.R))
            .ThenBy(p => Math.Abs(color.G - p.G))
            .ThenBy(p => Math.Abs(color.B - p.B))
            .ToList();

        var greenComparator = palette.OrderBy(p => Math.Abs(color.G - p.G))
            .ThenBy(p => Math.Abs(color.B - p.B))
            .ThenBy(p => Math.Abs(color.R - p.R))
            .ToList();

        var blueComparator = palette.OrderBy(p => Math.Abs(color.B - p.B))
            .ThenBy(p => Math.Abs(color.R - p.R))
            .ThenBy(p => Math.Abs(color.G - p.G))
            .ToList();

        // Precompute rank lookup tables for O(1) rank retrieval
        var redRank = BuildRankLookup(redComparator);
        var greenRank = BuildRankLookup(greenComparator);
        var blueRank = BuildRankLookup(blueComparator);

        // The lowest rank sum wins: ranks 0, 3 and 1 (sum 4) beat ranks 2, 0 and 3 (sum 5).
        // OrderBy is stable, so ties go to the earlier palette entry.
        var result = palette.OrderBy(c => redRank[c] + greenRank[c] + blueRank[c]).First();
        if (cache != null)
        {
            cache[color] = result;
        }

        return result;
    }

    /// <summary>
    /// Builds a dictionary mapping each color to its rank (index) in a sorted list.
    /// For duplicate colors, the first (best) rank is kept.
    /// </summary>
    private static Dictionary<Rgba32, int> BuildRankLookup(List<Rgba32> sorted)
    {
        var lookup = new Dictionary<Rgba32, int>(sorted.Count);
        for (int i = 0; i < sorted.Count; i++)
        {
            if (!lookup.ContainsKey(sorted[i]))
            {
                lookup[sorted[i]] = i;
            }
        }
        return lookup;
    }

    public static Rgba32 GetNearestColorWeighted(Rgba32 color, ColorMap paletteMap, ColorMap imageMap, IDictionary<Rgba32, Rgba32>? cache = null)
    {
        if (paletteMap.Palette.Count == 0)
        {
            return color;
        }

        if (cache != null && cache.TryGetValue(color, out Rgba32 cached))
        {
            return cached;
        }

        // Each palette color is scored by squared per-channel differences weighted 30, 59 and 11,
        // plus a difference of channel sums weighted 155. Each side is multiplied by its own map's
        // Scales, and the first lowest score wins. A map whose channel holds a single value has a
        // scale of 0 there, so its side of that term is 0.
        var nearestColor =
            paletteMap.Palette.OrderBy(c =>
                30 * Math.Pow((c.R * paletteMap.Scales.R) - (color.R * imageMap.Scales.R), 2) +
                59 * Math.Pow((c.G * paletteMap.Scales.G) - (color.G * imageMap.Scales.G), 2) +
                11 * Math.Pow((c.B * paletteMap.Scales.B) - (color.B * imageMap.Scales.B), 2) +
                155 * Math.Pow((paletteMap.Scales.RGB * (c.R + c.G + c.B)) - (imageMap.Scales.RGB * (color.R + color.G + color.B)), 2)).First();

        if (cache != null)
        {
            cache[color] = nearestColor;
        }

        return nearestColor;
    }

    public static double TypicalPaletteStep(IReadOnlyList<Rgba32> palette)
    {
        // With fewer than two colors there is no pair to measure.
        if (palette.Count < 2) return 0;

        // For very large palettes, sample rather than computing all pairs
        int sampleStep = Math.Max(1, palette.Count / 1024);
        var sampled = new List<Rgba32>(Math.Min(palette.Count, 1025));
        // Stepping by Count / 1024 bounds the quadratic pair loop below: 5000 colors give a step
        // of 4 and 1250 samples, while under 2048 colors every entry is kept.
        for (int i = 0; i < palette.Count; i += sampleStep)
        {
            sampled.Add(palette[i]);
        }

        var nearestDists = new List<double>(sampled.Count);
        for (int i = 0; i < sampled.Count; i++)
        {
            // A color repeated in the palette finds a distance of 0 to its copy.
            double nearest = double.MaxValue;
            for (int j = 0; j < sampled.Count; j++)
            {
                if (i == j) continue;
                double d = GetColorDistance(sampled[i], sampled[j]);
                if (d < nearest) nearest = d;
            }

            nearestDists.Add(nearest);
        }

        // Indexing at Count / 2 after sorting takes the upper median when the count is even.
        nearestDists.Sort();
        // Median / sqrt(3) = typical per-channel step in Euclidean RGB space
        return nearestDists[nearestDists.Count / 2] / Math.Sqrt(3);
    }

    public static Rgba32 FindClosestColor(IReadOnlyList<Rgba32> palette, Rgba32 target)
    {
        // An empty palette returns the target itself; otherwise only a strictly smaller distance
        // replaces the best, so ties keep the earlier entry.
        var bestColor = palette.Count > 0 ? palette[0] : target;
        double bestDistance = double.MaxValue;

        foreach (var p in palette)
        {
            double dist = GetColorDistance(p, target);
            if (dist < bestDistance)
            {
                bestColor = p;
                bestDistance = dist;
            }
        }

        return bestColor;
    }

    public static double GetColorDistance(Rgba32 c1, Rgba32 c2)
    {
        // The differences are ints, so squaring them cannot wrap; the largest sum is 3 × 255² =
        // 195075.
        int r = c1.R - c2.R;
        int g = c1.G - c2.G;
        int b = c1.B - c2.B;
        return Math.Sqrt(r * r + g * g + b * b);
    }

    public static Scales GetScales(IReadOnlyCollection<Rgba32> colors)
    {
        static double Spread(Func<Rgba32, int> selector, IReadOnlyCollection<Rgba32> list)
        {
            // Sorting distinct values in descending order makes First the maximum and Last the
            // minimum: red values from 20 to 220 give (220 − 20) / 100 = 2.0.
            var groups = list.GroupBy(selector).OrderByDescending(g => g.Key).ToList();
            return (groups.First().Key - groups.Last().Key) / 100.0;
        }

        // An empty collection returns all-zero Scales, because First would throw on no groups.
        if (colors.Count == 0)
        {
            return default(Scales);
        }

        // Of these, GetNearestColorWeighted reads RGB, R, G and B.
        return new Scales
        {
            RGB = Spread(c => c.R + c.G + c.B, colors),
            RG = Spread(c => c.R + c.G, colors),
            GB = Spread(c => c.G + c.B, colors),
            BR = Spread(c => c.B + c.R, colors),
            R = Spread(c => c.R, colors),
            G = Spread(c => c.G, colors),
            B = Spread(c => c.B, colors)
        };
    }
}
