/*
 * Turns an image into pixel art in place: it shrinks the image so each pixel summarises a block of
 * the source, adjusts contrast and brightness, maps colours onto a palette by one of four
 * strategies, then runs optional clean-up passes and can scale back up with hard edges. Pixelize
 * fixes the order of these stages, and every stage after the resize reads and writes the same
 * shrunken image, so later passes see earlier edits. The clean-up passes compare colours by exact
 * equality and count over square neighbourhoods supplied by NeighborColors and NeighborPixels.
 * PixelizeToBase64 runs the whole pipeline and encodes the result as PNG text.
 */
using System.Collections.Concurrent;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Pixelizer.Core;

/// <summary>
/// The core algorithm. It downscales an image so each output pixel stands for a
/// <c>Pixelization</c> x <c>Pixelization</c> block of the source, quantises every
/// pixel against the active palette, then runs the optional refinement passes.
/// </summary>
public class ImagePixelizer
{
    // ---- Thresholds and lookup tables ------------------------------------

    private const double DrawingDominanceThreshold = 0.7;
    /// <summary>
    /// A drawing window of radius 8 spans 17x17 cells minus the centre, 288 pixels. It is edited
    /// only when one colour fills at least 70% of it (202 pixels) and the farthest colour differs
    /// from that colour by at least 150 in summed R+G+B.
    /// </summary>
    private const int DrawingBlockRadius = 8;
    private const int DrawingColorDeltaThreshold = 150;

    /// <summary>
    /// At radius 1 a pixel has at most 8 neighbours, so "more than 6" means 7 or 8 of them. At
    /// radius 3 it has at most 48, so 44 means nearly all. Edge pixels have fewer neighbours and
    /// reach these counts less easily.
    /// </summary>
    private const int ArtifactNearDominanceCount = 6;
    private const int ArtifactFarDominanceCount = 44;
    private const int ArtifactFarRadius = 3;

    // 8x8 Bayer matrix (values 0..63) - the classic ordered-dither pattern.
    public static readonly byte[,] Bayer8 =
    {
        { 0, 32, 8, 40, 2, 34, 10, 42 },
        { 48, 16, 56, 24, 50, 18, 58, 26 },
        { 12, 44, 4, 36, 14, 46, 6, 38 },
        { 60, 28, 52, 20, 62, 30, 54, 22 },
        { 3, 35, 11, 43, 1, 33, 9, 41 },
        { 51, 19, 59, 27, 49, 17, 57, 25 },
        { 15, 47, 7, 39, 13, 45, 5, 37 },
        { 63, 31, 55, 23, 61, 29, 53, 21 },
    };

    // ---- Public API -------------------------------------------------------

    /// <summary>
    /// Pixelises <paramref name="image"/> in place and returns it.
    /// </summary>
    public Image<Rgba32> Pixelize(Image<Rgba32> image, PixelizeOptions options, IReadOnlyList<Rgba32> palette)
    {
        // The size is captured before the resize because the image is changed in place and the
        // final upscale needs the first size.
        Size originalSize = image.Size();
        // The block size is floored at 1 so a zero or negative setting cannot divide by zero. With
        // a 1000x600 source and Pixelization 8 the image becomes 125x75. Each side is also floored
        // at 1, so a source 5 pixels wide still keeps one column.
        int blockSize = Math.Max(1, options.Pixelization);

        // Downscale: every output pixel summarises a blockSize x blockSize area.
        image.Mutate(ctx => ctx.Resize(new ResizeOptions
        {
            Size = new Size(Math.Max(1, originalSize.Width / blockSize), Math.Max(1, originalSize.Height / blockSize)),
            Sampler = options.PreserveDetail ? KnownResamplers.Box : KnownResamplers.NearestNeighbor,
        }));

        // Contrast and brightness act on the small image before palette mapping, so they change
        // which palette entries pixels match.
        image.Mutate(ctx => ctx.Contrast(options.Contrast));
        image.Mutate(ctx => ctx.Brightness(options.Brightness));

        // Palette-assignment strategies:
        //  - summed per-channel rank in RGB by default
        //  - perceptual nearest match when AlternatePaletting is on
        //  - ordered-dithered perceptual match when UseAlternateGradient is on
        //  - error-diffused perceptual match when UseErrorDiffusion is on
        bool paletteOn = options.EnablePalette && palette.Count > 0;
        // Error diffusion takes precedence: when both gradient flags are set, the ordered-dither
        // branch is excluded and only diffusion runs. Both modes need EnableGradient and an
        // enabled, non-empty palette.
        bool ditherPerceptualDiffusion = paletteOn && options.EnableGradient && options.UseErrorDiffusion;
        bool ditherPerceptual = paletteOn && options.EnableGradient && options.UseAlternateGradient && !options.UseErrorDiffusion;

        // Without an enabled, non-empty palette the resized colours are kept and every later pass
        // works on them unchanged.
        if (paletteOn)
        {
            if (ditherPerceptualDiffusion)
            {
                QuantizePerceptualErrorDiffusion(image, palette);
            }
            else if (ditherPerceptual)
            {
                QuantizePerceptualDithered(image, palette, options.DitherStrength);
            }
            else if (options.AlternatePaletting)
            {
                QuantizePerceptual(image, palette);
            }
            else
            {
                Quantize(image, palette);
            }
        }

        if (options.Drawing)
        {
            SharpenEdges(image, palette);
        }

        if (options.EnableAntiArtifacts)
        {
            // Each pass reads the image as the previous pass left it, so repeated passes can keep
            // absorbing pixels that earlier passes left isolated.
            for (int pass = 0; pass < options.AntiArtifactsPasses; pass++)
            {
                RemoveArtifacts(image, options.AntiArtifactsDepth, options.Damaged);
            }
        }

        if (options.Smoothing > 0)
        {
            Smooth(image, options.Smoothing);
        }

        // This boundary pass runs only when gradient is on and neither perceptual dither mode
        // handled it. It does not check the palette, so it can also run on unmapped colours.
        if (options.EnableGradient && !options.UseAlternateGradient && !options.UseErrorDiffusion)
        {
            Dither(image, options);
        }

        // Specks is a grid spacing, and values below 2 are treated as off. It needs palette
        // entries to step through but does not check EnablePalette.
        if (options.Specks > 1 && palette.Count > 0)
        {
            ApplySpecks(image, palette, options.Specks);
        }

        if (options.ScaleToOriginalSize)
        {
            // A nearest-neighbour upscale turns each small pixel into a flat rectangle. The
            // downscale truncated, so blocks are not always exactly Pixelization wide: 1003 pixels
            // at 8 gives 125 columns stretched back over 1003.
            image.Mutate(ctx => ctx.Resize(new ResizeOptions { Size = originalSize, Sampler = KnownResamplers.NearestNeighbor }));
        }

        // The instance passed in is returned. Without ScaleToOriginalSize it stays at the reduced
        // size.
        return image;
    }

    /// <summary>
    /// Convenience: pixelises and returns the result as a base64-encoded PNG.
    /// </summary>
    public string PixelizeToBase64(Image<Rgba32> image, PixelizeOptions options, IReadOnlyList<Rgba32> palette)
    {
        // Pixelize mutates the caller's image, so after this call the argument holds the pixelised
        // result as well.
        Pixelize(image, options, palette);
        using var stream = new MemoryStream();
        image.Save(stream, new PngEncoder());
        return Convert.ToBase64String(stream.ToArray());
    }

    // ---- Quantisation -----------------------------------------------------

    private static void Quantize(Image<Rgba32> image, IReadOnlyList<Rgba32> palette)
    {
        // Rows run in parallel, each row handled by one iteration, and they share the cache.
        // GetOrAdd may run the nearest-colour search more than once for a key under contention,
        // but only one result is stored. The key is the full RGBA value, alpha included.
        var cache = new ConcurrentDictionary<Rgba32, Rgba32>();
        var paletteSet = new HashSet<Rgba32>(palette);

        Parallel.For(0, image.Height, y =>
        {
            for (int x = 0; x < image.Width; x++)
            {
                Rgba32 current = image[x, y];
                if (paletteSet.Contains(current))
                {
                    continue;
                }

                image[x, y] = cache.GetOrAdd(current, c => ColorMath.GetNearestColor(c, palette, null));
            }
        });
    }

    /// <summary>
    /// "Alternate palette" mode: nearest-colour match in perceptual space
    /// instead of a straight RGB distance. Alpha is preserved; the colour still comes
    /// from the palette (or is a palette colour as-is), so the result stays 1:1.
    /// </summary>
    private static void QuantizePerceptual(Image<Rgba32> image, IReadOnlyList<Rgba32> palette)
    {
        // Fully transparent pixels are left untouched and keep their hidden colour. Since the
        // cache key includes alpha, the same colour at two alpha levels is searched separately.
        var index = new PerceptualPaletteIndex(palette);
        var paletteSet = new HashSet<Rgba32>(palette);
        var cache = new ConcurrentDictionary<Rgba32, Rgba32>();

        Parallel.For(0, image.Height, y =>
        {
            for (int x = 0; x < image.Width; x++)
            {
                Rgba32 current = image[x, y];
                if (current.A == 0 || paletteSet.Contains(current))
                {
                    continue;
                }

                Rgba32 match = cache.GetOrAdd(current, index.FindNearest);
                image[x, y] = new Rgba32(match.R, match.G, match.B, current.A);
            }
        });
    }

    /// <summary>
    /// Perceptually-dithered ("gradient") mode: the pixel is redistributed with the 8x8
    /// Bayer matrix around its true colour before the perceptual nearest-match, so
    /// neighbouring pixels snap to different palette entries and form a dither pattern
    /// instead of speckle. <paramref name="strength"/> 0..1 picks how far the threshold
    /// spreads, in multiples of the palette's typical perceptual step.
    /// </summary>
    private static void QuantizePerceptualDithered(Image<Rgba32> image, IReadOnlyList<Rgba32> palette, float strength)
    {
        var index = new PerceptualPaletteIndex(palette);
        var paletteSet = new HashSet<Rgba32>(palette);
        var cache = new ConcurrentDictionary<Rgba32, Rgba32>();
        // The Bayer offset below ranges over about ±0.49 of this spread, so the shift is at most
        // about one typical step times strength either way. With a step of 10 and strength 0.5
        // (spread 10), pixels move between roughly -4.9 and +4.9.
        double spread = ColorMath.TypicalPaletteStep(palette) * 2 * Math.Clamp(strength, 0f, 1f);

        Parallel.For(0, image.Height, y =>
        {
            for (int x = 0; x < image.Width; x++)
            {
                Rgba32 current = image[x, y];
                if (current.A == 0 || paletteSet.Contains(current))
                {
                    continue;
                }

                // For matrix value 0 the factor is (0.5/64 - 0.5) = -0.492, and for 63 it is
                // +0.492. Masking x and y with 7 tiles the 8x8 matrix across the image.
                double threshold = ((Bayer8[y & 7, x & 7] + 0.5) / 64.0 - 0.5) * spread;
                // The same offset goes to all three channels, so it shifts lightness rather than
                // hue. Alpha is fixed at 255 so the cache key does not depend on the source alpha,
                // which is restored after matching.
                var dithered = new Rgba32(ClampToByte(current.R + threshold), ClampToByte(current.G + threshold), ClampToByte(current.B + threshold), 255);
                Rgba32 match = cache.GetOrAdd(dithered, index.FindNearest);
                image[x, y] = new Rgba32(match.R, match.G, match.B, current.A);
            }
        });
    }

    /// <summary>
    /// Floyd-Steinberg error diffusion in screen space, using the perceptual palette index.
    /// This keeps the palette limit exact while spreading colour error through the image.
    /// </summary>
    private static void QuantizePerceptualErrorDiffusion(Image<Rgba32> image, IReadOnlyList<Rgba32> palette)
    {
        // Diffusion runs serially because each pixel's input depends on error pushed from earlier
        // pixels in its row and the row above, so a plain Dictionary serves as cache. Exact
        // palette colours are not skipped here, since they can carry error from neighbours.
        var index = new PerceptualPaletteIndex(palette);
        var cache = new Dictionary<Rgba32, Rgba32>();
        int width = image.Width;
        int height = image.Height;
        // current holds the error arriving for the row being processed, and next collects error
        // for the row below, with three floats per column for R, G and B.
        float[] current = new float[width * 3];
        float[] next = new float[width * 3];

        for (int y = 0; y < height; y++)
        {
            // After the swap at the end of each row, next holds the spent buffer of the previous
            // row, so it must be cleared before it collects new error.
            Array.Clear(next);
            for (int x = 0; x < width; x++)
            {
                Rgba32 src = image[x, y];
                // A transparent pixel neither passes on error nor uses the error that reached it,
                // so that error is dropped.
                if (src.A == 0)
                {
                    continue;
                }

                float r = src.R + current[x * 3];
                float g = src.G + current[(x * 3) + 1];
                float b = src.B + current[(x * 3) + 2];
                var sampled = new Rgba32(ClampToByte(r), ClampToByte(g), ClampToByte(b), 255);

                if (!cache.TryGetValue(sampled, out Rgba32 match))
                {
                    match = index.FindNearest(sampled);
                    cache[sampled] = match;
                }

                image[x, y] = new Rgba32(match.R, match.G, match.B, src.A);

                // Error is measured from the clamped colour, so a colour the palette can't reach
                // doesn't pile up error without bound.
                float errR = sampled.R - match.R;
                float errG = sampled.G - match.G;
                float errB = sampled.B - match.B;

                // The weights 7, 3, 5 and 1 sixteenths sum to one, so all error is passed on
                // except the shares that fall past the right, left or bottom edge. Example:
                // sampled red 200 matched to 180 gives error 20, sending 8.75 right, 3.75
                // below-left, 6.25 below and 1.25 below-right.
                if (x + 1 < width)
                {
                    current[(x + 1) * 3] += errR * (7f / 16f);
                    current[((x + 1) * 3) + 1] += errG * (7f / 16f);
                    current[((x + 1) * 3) + 2] += errB * (7f / 16f);
                }

                if (y + 1 < height)
                {
                    if (x > 0)
                    {
                        next[(x - 1) * 3] += errR * (3f / 16f);
                        next[((x - 1) * 3) + 1] += errG * (3f / 16f);
                        next[((x - 1) * 3) + 2] += errB * (3f / 16f);
                    }

                    next[x * 3] += errR * (5f / 16f);
                    next[(x * 3) + 1] += errG * (5f / 16f);
                    next[(x * 3) + 2] += errB * (5f / 16f);

                    if (x + 1 < width)
                    {
                        next[(x + 1) * 3] += errR * (1f / 16f);
                        next[((x + 1) * 3) + 1] += errG * (1f / 16f);
                        next[((x + 1) * 3) + 2] += errB * (1f / 16f);
                    }
                }
            }

            (current, next) = (next, current);
        }
    }

    /// <summary>
    /// Clamping before the cast makes out-of-range values saturate instead of wrapping. Fractions
    /// are truncated, so 12.9 becomes 12.
    /// </summary>
    private static byte ClampToByte(double value) => (byte)Math.Clamp(value, 0, 255);

    // ---- Drawing (edge sharpening) ---------------------------------------

    private static void SharpenEdges(Image<Rgba32> image, IReadOnlyList<Rgba32> palette)
    {
        // The grid steps by the radius while windows span twice the radius, so neighbouring
        // windows overlap. Each window is centred on its grid point, so it stays inside the image.
        for (int x = DrawingBlockRadius; x < image.Width - DrawingBlockRadius; x += DrawingBlockRadius)
        {
            for (int y = DrawingBlockRadius; y < image.Height - DrawingBlockRadius; y += DrawingBlockRadius)
            {
                // Images smaller than 17 pixels in either direction have no grid points and are
                // left alone. The window leaves out its centre pixel, so that pixel is never
                // recoloured by this window.
                var chunk = NeighborPixels(image, x, y, DrawingBlockRadius).ToList();
                if (chunk.Count == 0)
                {
                    continue;
                }

                // OrderByDescending is stable, so when two colours tie on count, the one met first
                // in window order becomes the main colour.
                var chunkColors = chunk.GroupBy(c => c.Color).OrderByDescending(c => c.Count()).ToList();
                var chunkMainColor = chunkColors.First();
                if (chunkMainColor.Count() < chunk.Count * DrawingDominanceThreshold)
                {
                    continue;
                }

                // Distinct colours are grouped by the absolute difference of their summed channels
                // from the main colour, and the largest distance wins. Example: main (200,200,200)
                // sums to 600 and (20,20,20) sums to 60, a distance of 540, well past 150.
                var farthestColors = chunkColors.Select(c => c.Key)
                    .GroupBy(c => Math.Abs(c.R + c.G + c.B - chunkMainColor.Key.R - chunkMainColor.Key.G - chunkMainColor.Key.B))
                    .OrderByDescending(c => c.Key)
                    .First();

                if (farthestColors.Key < DrawingColorDeltaThreshold)
                {
                    continue;
                }

                // Only the first colour in the farthest group is replaced, and others at the same
                // distance stay. Windows overlap and edits are in place, so later windows count
                // the updated pixels.
                Rgba32 targetColor = farthestColors.First();
                foreach (NeighborPixel n in chunk.Where(n => n.Color == targetColor))
                {
                    image[n.Position.X, n.Position.Y] = chunkMainColor.Key;
                }
            }
        }
    }

    // ---- Anti-artifacts ---------------------------------------------------

    private static void RemoveArtifacts(Image<Rgba32> image, int depth, int damage)
    {
        if (depth <= 0)
        {
            return;
        }

        // Depth enables the tests step by step: 1 tests only the 8 nearest cells, 2 adds the
        // radius-3 majority, 3 adds the two-colour majority, and 4 or more adds an isolation check
        // at radius depth. Edits are in place, so pixels later in the scan see earlier
        // replacements.
        for (int x = 0; x < image.Width; x++)
        {
            for (int y = 0; y < image.Height; y++)
            {
                Rgba32 px = image[x, y];

                // Both lists hold only colours that differ from the pixel, grouped and sorted by
                // how many neighbours carry them, so First().First() is the most common other
                // colour.
                var nearColors = NeighborColors(image, x, y, 1).Where(n => n != px).GroupBy(n => n).OrderByDescending(n => n.Count()).ToList();
                var farColors = NeighborColors(image, x, y, ArtifactFarRadius).Where(n => n != px).GroupBy(n => n).OrderByDescending(n => n.Count()).ToList();

                // With damage 2, a pixel whose nearest cells hold one or two colours other than
                // its own takes the most common of them. This holds even when most of its
                // neighbours match it, because matching neighbours are excluded from the count.
                if (damage > 0 && nearColors.Count > 0 && nearColors.Count <= damage)
                {
                    image[x, y] = nearColors.First().First();
                }
                else if (nearColors.Count > 0 && nearColors.First().Count() > ArtifactNearDominanceCount)
                {
                    image[x, y] = nearColors.First().First();
                }
                else if (depth == 1)
                {
                    // Nothing more to try.
                }
                else if (farColors.Count > 0 && farColors.First().Count() >= ArtifactFarDominanceCount)
                {
                    image[x, y] = nearColors.First().First();
                }
                else if (depth == 2)
                {
                    // Nothing more to try.
                }
                else
                {
                    if (farColors.Count >= 2)
                    {
                        var firstFar = farColors[0];
                        var secondFar = farColors[1];
                        // The pixel is replaced when the two most common far colours together
                        // cover at least 44 of the up to 48 cells.
                        if (firstFar.First() != px && secondFar.First() != px &&
                            firstFar.Count() + secondFar.Count() >= ArtifactFarDominanceCount)
                        {
                            image[x, y] = nearColors.First().First();
                            continue;
                        }
                    }

                    if (depth == 3)
                    {
                        continue;
                    }

                    // At depth 4 or more, a pixel with no same-coloured pixel within depth cells
                    // in any direction counts as isolated. The enumeration is lazy, so Any stops
                    // at the first match.
                    var neighbors = NeighborPixels(image, x, y, depth);
                    if (nearColors.Count > 0 && !neighbors.Any(p => p.Color == px))
                    {
                        image[x, y] = nearColors.First().First();
                    }
                }
            }
        }
    }

    // ---- Smoothing --------------------------------------------------------

    private static void Smooth(Image<Rgba32> image, int radius)
    {
        // The threshold grows faster than linearly: radius 1 needs 7 of 8 cells, radius 2 needs 14
        // + 6 = 20 of 24, and radius 3 needs 21 + 18 = 39 of 48.
        int extraNeeded = Math.Max(0, (radius - 1) * 3 * radius);
        int needed = radius * 7 + extraNeeded;

        for (int x = 0; x < image.Width; x++)
        {
            for (int y = 0; y < image.Height; y++)
            {
                Rgba32 px = image[x, y];
                // A pixel whose eight nearest cells all match it is skipped before the wider
                // window is counted.
                if (!NeighborColors(image, x, y, 1).Where(n => n != px).Any())
                {
                    continue;
                }

                var colorGroups = NeighborColors(image, x, y, radius)
                    .Where(n => n != px)
                    .GroupBy(c => c)
                    .OrderByDescending(c => c.Count())
                    .ToList();

                var topGroup = colorGroups.FirstOrDefault();
                if (topGroup == null)
                {
                    continue;
                }

                if (topGroup.Count() >= needed)
                {
                    image[x, y] = topGroup.First();
                    continue;
                }

                var secondGroup = colorGroups.Skip(1).FirstOrDefault();
                // As a fallback, the top two other colours together must exceed the threshold. The
                // pixel still takes the top colour, not a blend.
                if (secondGroup != null && secondGroup.Count() + topGroup.Count() > needed)
                {
                    image[x, y] = topGroup.First();
                }
            }
        }
    }

    // ---- Dithering --------------------------------------------------------

    private static void Dither(Image<Rgba32> image, PixelizeOptions options)
    {
        // The 2-pixel margin keeps every read inside the image.
        for (int x = 2; x < image.Width - 2; x++)
        {
            for (int y = 2; y < image.Height - 2; y++)
            {
                Rgba32 px = image[x, y];
                Rgba32 up1 = image[x, y - 1];
                Rgba32 up2 = image[x, y - 2];
                Rgba32 down1 = image[x, y + 1];
                Rgba32 down2 = image[x, y + 2];
                Rgba32 left1 = image[x - 1, y];
                Rgba32 right1 = image[x + 1, y];
                Rgba32 left2 = image[x - 2, y];
                Rgba32 right2 = image[x + 2, y];

                // This matches a pixel whose row and the row above share its colour, sitting on a
                // boundary with a different colour that runs at least two rows down. Swapping it
                // with the pixel below interleaves the two colours along the edge.
                if (options.EnableHorizontalGradient &&
                    up1 == px && down1 != px && left1 == px && right1 == px &&
                    down2 == down1 && up2 == up1)
                {
                    image[x, y] = down1;
                    image[x, y + 1] = left1;
                }

                // The same pattern mirrored: the pixel sits on a boundary with a different colour
                // at least two columns to its right, and swapping it with its right neighbour
                // interleaves the colours.
                if (options.EnableVerticalGradient &&
                    left1 == px && right1 != px && right2 == right1 && up1 == px && down1 == px &&
                    left2 == left1)
                {
                    image[x, y] = right1;
                    image[x + 1, y] = left1;
                }
            }
        }
    }

    // ---- Specks -----------------------------------------------------------

    private static void ApplySpecks(Image<Rgba32> image, IReadOnlyList<Rgba32> palette, int gridSize)
    {
        // The palette is sorted by summed R+G+B, darkest first.
        var brightnessOrder = palette.OrderBy(c => c.R + c.G + c.B).ToList();

        for (int x = 0; x < image.Width; x += gridSize)
        {
            for (int y = 0; y < image.Height; y += gridSize)
            {
                Rgba32 current = image[x, y];
                // Only pixels exactly equal to a palette entry are touched, and with duplicate
                // entries the first match is used.
                int index = brightnessOrder.IndexOf(current);
                if (index < 0)
                {
                    continue;
                }

                // Each visited pixel moves one step darker, and the darkest entry stays as it is.
                // With gridSize 4, pixels (0,0), (0,4), (4,0) and so on are affected.
                if (index > 0)
                {
                    index--;
                }

                image[x, y] = brightnessOrder[index];
            }
        }
    }

    // ---- Neighbourhood iteration -----------------------------------------

    private static IEnumerable<Rgba32> NeighborColors(Image<Rgba32> image, int fromX, int fromY, int radius)
    {
        // A full window yields (2r+1)²-1 colours. Casting to uint turns negative coordinates into
        // huge values, so one comparison rejects both sides. The sequence is lazy, so each
        // enumeration reads the image as it is at that moment.
        for (int dx = -radius; dx <= radius; dx++)
        {
            for (int dy = -radius; dy <= radius; dy++)
            {
                if (dx == 0 && dy == 0)
                {
                    continue;
                }

                int x = fromX + dx;
                int y = fromY + dy;
                if ((uint)x >= image.Width || (uint)y >= image.Height)
                {
                    continue;
                }

                yield return image[x, y];
            }
        }
    }

    /// <summary>
    /// Walks the same square as NeighborColors but pairs each colour with its coordinates, so
    /// callers can write back to those pixels.
    /// </summary>
    private static IEnumerable<NeighborPixel> NeighborPixels(Image<Rgba32> image, int fromX, int fromY, int radius)
    {
        for (int dx = -radius; dx <= radius; dx++)
        {
            for (int dy = -radius; dy <= radius; dy++)
            {
                if (dx == 0 && dy == 0)
                {
                    continue;
                }

                int x = fromX + dx;
                int y = fromY + dy;
                if ((uint)x >= image.Width || (uint)y >= image.Height)
                {
                    continue;
                }

                yield return new NeighborPixel(image[x, y], new Coordinates(x, y));
            }
        }
    }
}
