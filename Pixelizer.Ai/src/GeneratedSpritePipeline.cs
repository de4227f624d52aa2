using Pixelizer.Core;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Pixelizer.Ai;

/// <summary>
/// The post-processing for generated sprites: the generator draws the sprite at a small
/// resolution inside a larger canvas, and this crops it down, removes the background, fits it
/// to the requested size, and finally pixelizes it (palette quantization, dithering, outline
/// enforcement, cleanup). Pure image code — no generation backend involved.
/// </summary>
public static class GeneratedSpritePipeline
{
    /// <summary>
    /// The canvas resolution to request from the generator: the target's aspect ratio, with
    /// the longest side at <paramref name="longSide"/> (512 by default) and the other side
    /// snapped to a multiple of 64. Both sides are clamped to at least 256.
    /// </summary>
    public static (int Width, int Height) ComputeRenderSize(int targetWidth, int targetHeight, int longSide = 512)
    {
        // Rounds to the nearest multiple of 64, then raises anything below 256 to 256. For
        // example, 213.3 rounds to 192 and is raised to 256.
        static int Snap(double v) => Math.Max(256, (int)Math.Round(v / 64.0) * 64);

        // A zero targetHeight gives an infinite or NaN aspect, so both sizes must be positive.
        double aspect = (double)targetWidth / targetHeight;
        // For a 16x32 target, the aspect is 0.5 and the sizes are 256 x 512. For a 48x32 target,
        // the aspect is 1.5 and the sizes are 512 x 341.3, which snaps to 512 x 320.
        double w = aspect >= 1 ? longSide : longSide * aspect;
        double h = aspect >= 1 ? longSide / aspect : longSide;
        return (Snap(w), Snap(h));
    }

    /// <summary>Post-processes a generated image into a pixel sprite at the target size.</summary>
    /// <remarks>
    /// When a pixel grid is known (given in <see cref="GeneratedPixelizeOptions.KnownGrid"/> or
    /// detected), the sprite is fitted with whole-factor scaling; otherwise the legacy fit is
    /// used. Palette quantization, dithering and the cleanup passes follow.
    /// </remarks>
    public static Image<Rgba32> Process(
        Image<Rgba32> raw,
        GeneratedPixelizeOptions options,
        IReadOnlyList<Rgba32>? palette) => Process(raw, options, palette, out _);

    /// <summary>
    /// Grid snap + background removal + crop: gets the sprite onto its grid with the
    /// backdrop keyed out. Returns the working image, the grid used (if any) and the size of
    /// the image right after the snap.
    /// </summary>
    internal static (Image<Rgba32> Work, PixelGrid? KnownGrid, int RawWidth, int RawHeight) SnapAndKey(
        Image<Rgba32> raw,
        GeneratedPixelizeOptions options)
    {
        PixelGrid? grid = options.KnownGrid;
        if (grid is null && options.SnapToGrid)
        {
            // The grid box has to cover only the sprite, not the canvas margin around it.
            // Only the bounds are taken from the keyed clone; detection still reads the real
            // content.
            Rectangle? content = null;
            if (options.TransparentBackground)
            {
                using Image<Rgba32> keyed = raw.Clone();
                SpritePostProcessor.RemoveBackground(keyed, options.BackgroundTolerance);
                content = SpritePostProcessor.ContentBounds(keyed, alphaThreshold: 8);
            }

            // The grid search runs with parameters 4 and 48 on the unkeyed image. When content is
            // null, it searches the whole canvas.
            grid = PixelGridDetector.Detect(raw, content, 4, 48);
        }

        // Snap before keying: the snap's per-cell mode is the pixel's own solid colour.
        Image<Rgba32> work = grid is { } g ? PixelGridDetector.Snap(raw, g) : raw.Clone();
        // Report sizes are taken after the snap but before keying and cropping, so they describe
        // the snapped canvas, not the final sprite.
        int rawWidth = work.Width, rawHeight = work.Height;
        if (options.TransparentBackground)
        {
            LabColor? background = SpritePostProcessor.RemoveBackground(work, options.BackgroundTolerance);

            // The generator often draws a solid border ring around the sprite. After each
            // crop, a remaining ring is keyed out again, up to two times.
            if (options.AutoCrop)
            {
                for (int lines = 0; ; lines++)
                {
                    // Padding 0 crops tight. The margin is added later from CropPadding in
                    // Process.
                    Image<Rgba32> candidate = SpritePostProcessor.CropToContent(work, 0);
                    work.Dispose();
                    work = candidate;

                    // Each pass crops first, so the loop always ends with a cropped image. At most
                    // three crops run, with two extra keying passes between them.
                    if (lines >= 2 || !SpritePostProcessor.HasSolidBorderRing(work, options.BackgroundTolerance))
                    {
                        break;
                    }

                    // Best effort: if reopening the crop leaves nothing visible, undo the
                    // keying rather than ship an empty sprite.
                    Image<Rgba32> backup = work.Clone();
                    // When the extra pass finds no backdrop, the earlier colour is kept for the
                    // halo erosion.
                    background = SpritePostProcessor.RemoveBackground(work, options.BackgroundTolerance) ?? background;
                    if (SpritePostProcessor.ContentBounds(work, alphaThreshold: 8) is null)
                    {
                        work.Dispose();
                        work = backup;
                        break;
                    }

                    backup.Dispose();
                }
            }

            // Strip the near-backdrop remainder the keying leaves around the silhouette.
            if (background is { } backdrop)
            {
                // The halo erosion uses a wider tolerance, 1.6 times the keying tolerance, so it
                // reaches pixels the keying left behind.
                SpritePostProcessor.ErodeBackdropHalo(work, backdrop, options.BackgroundTolerance * 1.6);
            }
        }

        return (work, grid, rawWidth, rawHeight);
    }

    public static Image<Rgba32> Process(
        Image<Rgba32> raw,
        GeneratedPixelizeOptions options,
        IReadOnlyList<Rgba32>? palette,
        out PipelineReport report)
    {
        (Image<Rgba32> work, PixelGrid? known, int rawW, int rawH) = SnapAndKey(raw, options);
        // This stays null until a fit has produced an image. The catch block disposes whichever of
        // work and fitted still holds one.
        Image<Rgba32>? fitted = null;
        report = new PipelineReport(known, rawW, rawH);
        try
        {
            // Margin handling runs before the fit: growing the cropped sprite by the padding
            // fraction gives the fit a transparent border inside the frame. Only applies
            // where AutoCrop actually ran.
            bool cropped = options.TransparentBackground && options.AutoCrop;
            if (cropped && options.CropPadding > 0)
            {
                // Padding is a fraction of the longer side. For a 40x30 crop with CropPadding 0.1,
                // 4 px is added on every side.
                int pad = (int)Math.Round(Math.Max(work.Width, work.Height) * options.CropPadding);
                if (pad > 0)
                {
                    Image<Rgba32> expanded = SpritePostProcessor.Expand(work, pad);
                    work.Dispose();
                    work = expanded;
                }
            }

            // Both fits take ownership of work through ref and set it to null, so the catch block
            // cannot dispose it twice.
            fitted = known is not null
                ? FitNative(ref work, options, cropped)
                : FitLegacy(ref work, options, cropped);

            // Pixelizer with palette quantization, dual-grid, and dithering.
            if (palette is not null && palette.Count > 0)
            {
                PixelizeOptions pixelOptions = new()
                {
                    Pixelization = 1, // already at indexed resolution
                    PreserveDetail = true,
                    EnablePalette = true,
                    AlternatePaletting = true,
                    EnableGradient = options.Dither,
                    UseAlternateGradient = true,
                    DitherStrength = options.DitherStrength,
                    EnableAntiArtifacts = false,
                    ScaleToOriginalSize = false,
                };

                // This reassignment does not dispose the previous fitted image.
                fitted = new ImagePixelizer().Pixelize(fitted, pixelOptions, palette);
            }

            if (options.TransparentBackground)
            {
                // Alpha is hardened after quantization so that dithering and resampling leave no
                // partly transparent pixels. Despeckle, symmetrize and outline then see binary
                // alpha.
                SpritePostProcessor.ThresholdAlpha(fitted, 128);
            }

            if (options.Despeckle)
            {
                SpritePostProcessor.Despeckle(fitted);
            }

            if (options.TransparentBackground && options.Symmetrize)
            {
                // Symmetrize and outline rely on the transparent background, so they are skipped
                // when it is off.
                SpritePostProcessor.Symmetrize(fitted, 0.72);
            }

            if (options.TransparentBackground && options.EnforceOutline)
            {
                SpritePostProcessor.EnforceOutline(fitted);
            }

            return fitted;
        }
        catch
        {
            // The ?. is needed because a fit may already have nulled work.
            work?.Dispose();
            fitted?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Native fit: bring the sprite onto the target size using whole, equal factors where
    /// possible, so the hard edges survive the resize. Ownership of the working image
    /// transfers in: it is disposed (or returned) and the reference is cleared.
    /// </summary>
    private static Image<Rgba32> FitNative(
        ref Image<Rgba32> work,
        GeneratedPixelizeOptions options,
        bool cropped)
    {
        int tw = options.TargetWidth, th = options.TargetHeight;

        Image<Rgba32> canvas;
        if (cropped)
        {
            Image<Rgba32> spriteSized;
            if (work.Width <= tw && work.Height <= th)
            {
                // The sprite fits under the target size: one uniform nearest pass up.
                int k = Math.Max(1, Math.Min(tw / work.Width, th / work.Height));
                spriteSized = SpritePostProcessor.IntegerUpscale(work, k);
            }
            else
            {
                // The sprite came out larger than the target: block-reduce by one uniform
                // factor and re-centre it in the frame.
                int factor = Math.Max((work.Width + tw - 1) / tw, (work.Height + th - 1) / th);

                // Pad to a whole multiple of the factor, centring the sprite in the padding.
                if (work.Width % factor != 0 || work.Height % factor != 0)
                {
                    // The outer % keeps a side that is already a multiple at zero padding. With
                    // factor 3 and width 70, padW is 2.
                    int padW = (factor - work.Width % factor) % factor;
                    int padH = (factor - work.Height % factor) % factor;
                    Image<Rgba32> padded = new(work.Width + padW, work.Height + padH);
                    for (int y = 0; y < work.Height; y++)
                    {
                        for (int x = 0; x < work.Width; x++)
                        {
                            // Odd padding puts the extra column or row on the right or bottom.
                            padded[x + padW / 2, y + padH / 2] = work[x, y];
                        }
                    }

                    work.Dispose();
                    work = padded;
                }

                spriteSized = SpritePostProcessor.BlockReduce(work, factor);
            }

            canvas = new Image<Rgba32>(tw, th);
            // Integer division centres the sprite. Any odd leftover pixel goes to the right or
            // bottom.
            int left = (tw - spriteSized.Width) / 2, top = (th - spriteSized.Height) / 2;
            for (int y = 0; y < spriteSized.Height; y++)
            {
                for (int x = 0; x < spriteSized.Width; x++)
                {
                    canvas[left + x, top + y] = spriteSized[x, y];
                }
            }

            spriteSized.Dispose();
        }
        else if (work.Width == tw && work.Height == th)
        {
            // An exact fit is already on its grid: hand the image on unchanged.
            canvas = work;
            // The caller now owns the image, so work is cleared to stop it from being disposed.
            work = null;
            return canvas;
        }
        else if (work.Width <= tw && work.Height <= th)
        {
            // Under target size: nearest-neighbour resize keeps hard edges.
            canvas = work.Clone(c => c.Resize(new ResizeOptions { Size = new Size(tw, th), Sampler = KnownResamplers.NearestNeighbor }));
        }
        else
        {
            // Over target size: K-centroid resampling down to the target.
            canvas = SpritePostProcessor.KCentroidResize(work, tw, th, 2);
        }

        work.Dispose();
        work = null;
        return canvas;
    }

    /// <summary>The fit used when no pixel grid is known.</summary>
    private static Image<Rgba32> FitLegacy(
        ref Image<Rgba32> work,
        GeneratedPixelizeOptions options,
        bool cropped)
    {
        Image<Rgba32> fitted;
        if (cropped)
        {
            fitted = SpritePostProcessor.ResizeToFit(work, options.TargetWidth, options.TargetHeight, options.UseKCentroid);
        }
        else if (options.UseKCentroid)
        {
            fitted = SpritePostProcessor.KCentroidResize(work, options.TargetWidth, options.TargetHeight, 2);
        }
        else
        {
            // Box resampling here mutates the working image in place and returns it, so no copy is
            // made.
            work.Mutate(c => c.Resize(new ResizeOptions { Size = new Size(options.TargetWidth, options.TargetHeight), Sampler = KnownResamplers.Box }));
            fitted = work;
            work = null;
            return fitted;
        }

        work.Dispose();
        work = null;
        return fitted;
    }
}
