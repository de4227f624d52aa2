using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing.Processors.Quantization;

namespace Pixelizer.Core;

/// <summary>
/// Colour palettes taken from images: the exact colours of a swatch image, or a palette
/// extracted from any picture.
/// </summary>
public static class Palette
{
    /// <summary>
    /// The distinct visible colours of a swatch image in row-major, first-seen order, made opaque.
    /// Transparent pixels are skipped, so an image with nothing visible gives an empty list.
    /// </summary>
    public static IReadOnlyList<Rgba32> FromImage(Image<Rgba32> image)
    {
        var seen = new HashSet<Rgba32>();
        var colors = new List<Rgba32>();
        for (int y = 0; y < image.Height; y++)
        {
            for (int x = 0; x < image.Width; x++)
            {
                Rgba32 p = image[x, y];
                if (p.A == 0)
                    continue;
                p.A = 255;
                if (seen.Add(p))
                    colors.Add(p);
            }
        }
        return colors;
    }

    public static IEnumerable<Rgba32> DistinctColors(Image<Rgba32> image) => FromImage(image);

    /// <summary>
    /// At most <paramref name="count"/> opaque colours that stand for the image: its exact colours
    /// when it has no more than that, else a palette extracted by <paramref name="algorithm"/>.
    /// <paramref name="seed"/> drives k-means only. Colours closer than <paramref name="minDeltaE"/>
    /// in CIELAB are merged. The same inputs always give the same palette.
    /// </summary>
    public static IReadOnlyList<Rgba32> Extract(Image<Rgba32> image, int count,
        PaletteExtractionAlgorithm algorithm = PaletteExtractionAlgorithm.MedianCut, int seed = 1, double minDeltaE = 0)
    {
        count = Math.Max(1, count);
        // Colours are binned to 5 bits a channel first, so a large photo costs one pass over its
        // pixels and the algorithms work on at most 32768 weighted bins.
        var exact = new Dictionary<Rgba32, int>();
        var bins = new Dictionary<int, Bin>();
        bool fewColors = true;
        image.ProcessPixelRows(rows =>
        {
            for (int y = 0; y < rows.Height; y++)
            {
                foreach (Rgba32 pixel in rows.GetRowSpan(y))
                {
                    if (pixel.A == 0)
                        continue;
                    Rgba32 p = pixel;
                    p.A = 255;
                    if (fewColors)
                    {
                        exact[p] = exact.TryGetValue(p, out int n) ? n + 1 : 1;
                        fewColors = exact.Count <= count;
                    }
                    int key = (p.R >> 3) << 10 | (p.G >> 3) << 5 | p.B >> 3;
                    if (!bins.TryGetValue(key, out Bin? bin))
                        bins[key] = bin = new Bin();
                    bin.Add(p);
                }
            }
        });

        List<Bin> weighted;
        if (fewColors)
        {
            weighted = exact.Select(kv => { var b = new Bin(); b.Add(kv.Key, kv.Value); return b; }).ToList();
        }
        else
        {
            var binList = bins.OrderBy(kv => kv.Key).Select(kv => kv.Value).ToList();
            weighted = algorithm switch
            {
                PaletteExtractionAlgorithm.KMeans => KMeans(binList, count, seed),
                PaletteExtractionAlgorithm.Octree => Octree(binList, count),
                _ => MedianCut(binList, count),
            };
        }
        return MergeSimilar(weighted, minDeltaE);
    }

    private sealed class Bin
    {
        public long R, G, B, N;

        /// <summary>The sum of the squared channels of every pixel, for the colour error.</summary>
        public double Q;

        public void Add(Rgba32 c, long n = 1)
        {
            R += c.R * n;
            G += c.G * n;
            B += c.B * n;
            N += n;
            Q += ((double)c.R * c.R + (double)c.G * c.G + (double)c.B * c.B) * n;
        }

        public void Add(Bin other, int sign = 1)
        {
            R += sign * other.R;
            G += sign * other.G;
            B += sign * other.B;
            N += sign * other.N;
            Q += sign * other.Q;
        }

        /// <summary>The summed squared distance of the pixels from their mean colour.</summary>
        public double Error => N == 0 ? 0 : Q - ((double)R * R + (double)G * G + (double)B * B) / N;

        public double Channel(int axis) => (axis == 0 ? R : axis == 1 ? G : B) / (double)N;

        public Rgba32 Color => new((byte)((R + N / 2) / N), (byte)((G + N / 2) / N), (byte)((B + N / 2) / N), 255);
    }

    private static List<Bin> MedianCut(List<Bin> bins, int count)
    {
        var boxes = new List<List<Bin>> { bins };
        while (boxes.Count < count)
        {
            // The box with the largest colour error is cut in two, along the channel and at the
            // place that leave the least error on both sides (a variance-weighted median).
            int best = -1;
            double bestError = 0;
            for (int i = 0; i < boxes.Count; i++)
            {
                double error = boxes[i].Count < 2 ? 0 : Sum(boxes[i]).Error;
                if (error > bestError)
                {
                    bestError = error;
                    best = i;
                }
            }
            if (best < 0)
                break;
            List<Bin>? sortedBest = null;
            int bestCut = 0;
            double leastError = double.MaxValue;
            for (int axis = 0; axis < 3; axis++)
            {
                var sorted = boxes[best].OrderBy(b => b.Channel(axis)).ToList();
                var before = new Bin();
                var after = Sum(sorted);
                for (int cut = 1; cut < sorted.Count; cut++)
                {
                    before.Add(sorted[cut - 1]);
                    after.Add(sorted[cut - 1], -1);
                    double error = before.Error + after.Error;
                    if (error < leastError)
                    {
                        leastError = error;
                        sortedBest = sorted;
                        bestCut = cut;
                    }
                }
            }
            boxes[best] = sortedBest!.GetRange(0, bestCut);
            boxes.Add(sortedBest.GetRange(bestCut, sortedBest.Count - bestCut));
        }
        return boxes.Select(Sum).ToList();
    }

    private static Bin Sum(List<Bin> box)
    {
        var sum = new Bin();
        foreach (Bin b in box)
            sum.Add(b);
        return sum;
    }

    private static List<Bin> KMeans(List<Bin> bins, int count, int seed)
    {
        var random = new Random(seed);
        int k = Math.Min(count, bins.Count);
        var means = bins.Select(Mean).ToArray();
        // k-means++ seeding: each next centre is drawn with weight N · distance².
        var centres = new List<(double R, double G, double B)> { means[random.Next(bins.Count)] };
        var dist = Enumerable.Repeat(double.MaxValue, bins.Count).ToArray();
        while (centres.Count < k)
        {
            double total = 0;
            for (int i = 0; i < bins.Count; i++)
            {
                dist[i] = Math.Min(dist[i], bins[i].N * Distance(means[i], centres[^1]));
                total += dist[i];
            }
            double pick = random.NextDouble() * total;
            int chosen = 0;
            for (; chosen < bins.Count - 1 && pick > dist[chosen]; chosen++)
                pick -= dist[chosen];
            centres.Add(means[chosen]);
        }

        var assignment = new int[bins.Count];
        List<Bin> clusters = new();
        for (int iteration = 0; iteration < 16; iteration++)
        {
            bool moved = false;
            for (int i = 0; i < bins.Count; i++)
            {
                var m = means[i];
                int nearest = 0;
                for (int c = 1; c < centres.Count; c++)
                    if (Distance(m, centres[c]) < Distance(m, centres[nearest]))
                        nearest = c;
                moved |= iteration == 0 || assignment[i] != nearest;
                assignment[i] = nearest;
            }
            clusters = centres.Select(_ => new Bin()).ToList();
            for (int i = 0; i < bins.Count; i++)
                clusters[assignment[i]].Add(bins[i]);
            for (int c = 0; c < centres.Count; c++)
                if (clusters[c].N > 0)
                    centres[c] = Mean(clusters[c]);
            if (!moved)
                break;
        }
        return clusters.Where(c => c.N > 0).ToList();
    }

    private static List<Bin> Octree(List<Bin> bins, int count)
    {
        // ImageSharp's octree quantizer reads an image: the bin colours are laid out as one
        // row, each bin once, and every pixel mapped to its palette entry weighs the result.
        using var strip = new Image<Rgba32>(bins.Count, 1);
        for (int i = 0; i < bins.Count; i++)
            strip[i, 0] = bins[i].Color;
        var quantizer = new OctreeQuantizer(new QuantizerOptions { MaxColors = Math.Min(count, 256), Dither = null });
        using var frameQuantizer = quantizer.CreatePixelSpecificQuantizer<Rgba32>(Configuration.Default);
        using var result = frameQuantizer.BuildPaletteAndQuantizeFrame(strip.Frames.RootFrame, strip.Bounds());
        var palette = result.Palette.Span;
        var clusters = new Bin[palette.Length];
        for (int i = 0; i < bins.Count; i++)
        {
            int index = result.DangerousGetRowSpan(0)[i];
            (clusters[index] ??= new Bin()).Add(bins[i]);
        }
        return clusters.Where(c => c != null).ToList();
    }

    private static (double R, double G, double B) Mean(Bin b) => (b.Channel(0), b.Channel(1), b.Channel(2));

    private static double Distance((double R, double G, double B) a, (double R, double G, double B) b)
        => (a.R - b.R) * (a.R - b.R) + (a.G - b.G) * (a.G - b.G) + (a.B - b.B) * (a.B - b.B);

    private static IReadOnlyList<Rgba32> MergeSimilar(List<Bin> clusters, double minDeltaE)
    {
        if (minDeltaE <= 0)
            return clusters.Select(c => c.Color).Distinct().ToList();
        // Heavier colours are kept first; a lighter one within ΔE of a kept colour is merged into it.
        var kept = new List<Bin>();
        double limit = minDeltaE * minDeltaE;
        foreach (Bin c in clusters.OrderByDescending(c => c.N))
        {
            LabColor lab = ColorSpace.ToLab(c.Color);
            Bin? near = kept.FirstOrDefault(k => ColorSpace.ToLab(k.Color).SquaredDistanceTo(lab) < limit);
            if (near != null)
                near.Add(c);
            else
                kept.Add(c);
        }
        return kept.Select(c => c.Color).Distinct().ToList();
    }
}
