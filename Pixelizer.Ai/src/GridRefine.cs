using Pixelizer.Core;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Pixelizer.Ai;

/// <summary>
/// Refines a raw, smooth generation by redrawing it on a known pixel grid: the sprite is
/// snapped and keyed onto white, fitted into a small init canvas, upscaled onto an 8px cell
/// grid and handed to the backend as an image reference at a moderate strength. The
/// post-process then snaps whatever came back onto that known grid.
/// </summary>
public static class GridRefine
{
    /// <summary>The cell size of the grid the refined generation is drawn on.</summary>
    public const int CellSize = 8;

    /// <summary>How much of the init canvas's sprite budget the drawn sprite fills, leaving
    /// a small margin around the outline.</summary>
    private const double Fill = 0.94;

    /// <summary>img2img strength for the redraw pass.</summary>
    private const float RedrawInfluence = 0.65f;

    /// <summary>The refined generation, ready for the post-process to snap and fit to the
    /// target.</summary>
    /// <param name="Raw">The generated image.</param>
    /// <param name="KnownGrid">The integer grid the redraw was drawn on, for
    /// <see cref="GeneratedPixelizeOptions.KnownGrid"/>.</param>
    public sealed record Result(Image<Rgba32> Raw, PixelGrid KnownGrid);

    /// <summary>
    /// Runs the grid refiner: builds an init canvas from <paramref name="raw"/>, upscales it
    /// by 8 and redraws it through the generator as an image reference. Null when no init
    /// canvas could be built.
    /// </summary>
    public static async Task<Result?> RunAsync(
        ISpriteGenerator generator,
        SpriteGenRequest request,
        Image<Rgba32> raw,
        GeneratedPixelizeOptions options,
        IProgress<GenerationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The init canvas is 64-128 px per side, rounded up to whole 8px cells; the sprite is
        // given a budget of an integer multiple of the target size inside it.
        int multiple = Math.Clamp(128 / Math.Max(options.TargetWidth, options.TargetHeight), 1, 4);
        // Values are rounded up to whole 8px cells and clamped to 64–128. For a 32x16 target, the
        // multiple is 4, which gives cellsW 128 and cellsH 64.
        int cellsW = Math.Clamp((Math.Max(options.TargetWidth * multiple, 64) + 7) / 8 * 8, 64, 128);
        int cellsH = Math.Clamp((Math.Max(options.TargetHeight * multiple, 64) + 7) / 8 * 8, 64, 128);
        Image<Rgba32>? init = BuildInitCanvas(raw, options, cellsW, cellsH, multiple);
        if (init is null)
        {
            return null;
        }

        Image<Rgba32> upscaled = SpritePostProcessor.IntegerUpscale(init, CellSize);
        try
        {
            SpriteGenRequest redraw = new()
            {
                Prompt = request.Prompt,
                NegativePrompt = request.NegativePrompt,
                Mode = request.Mode,
                RenderWidth = upscaled.Width,
                RenderHeight = upscaled.Height,
                Steps = request.Steps,
                Cfg = request.Cfg,
                Seed = request.Seed,
                StyleStrength = request.StyleStrength,
                ApplyLora = request.ApplyLora,
                StyleTrigger = request.StyleTrigger,
                SimplifyForTiny = request.SimplifyForTiny,
                ReferenceImage = upscaled,
                ReferenceStrength = RedrawInfluence,
            };

            // The returned grid is PixelGrid(8, 0, 0, 99), which matches the 8x upscale so that
            // the post-process can snap to it.
            return new Result(await generator.GenerateAsync(redraw, progress, cancellationToken), new PixelGrid(CellSize, 0, 0, 99));
        }
        finally
        {
            upscaled.Dispose();
            // The init and upscaled images are disposed only after the await completes, because
            // the request holds upscaled as its reference image.
            init.Dispose();
        }
    }

    /// <summary>
    /// The init canvas for the redraw: the raw sprite, snapped and keyed off its background,
    /// placed in the middle of a cellsW x cellsH canvas on pure white.
    /// </summary>
    private static Image<Rgba32>? BuildInitCanvas(
        Image<Rgba32> raw, GeneratedPixelizeOptions options, int cellsW, int cellsH, int multiple)
    {
        // AutoCrop follows TransparentBackground, so the sprite is cropped exactly when it is
        // keyed. Padding and the other fit options are left at their defaults.
        GeneratedPixelizeOptions keyOptions = new() { TransparentBackground = options.TransparentBackground, BackgroundTolerance = options.BackgroundTolerance, AutoCrop = options.TransparentBackground, SnapToGrid = options.SnapToGrid, KnownGrid = options.KnownGrid };
        (Image<Rgba32> keyed, PixelGrid? detected, _, _) = GeneratedSpritePipeline.SnapAndKey(raw, keyOptions);
        if (detected is null)
        {
            // No grid detected: fall back to a fixed 8px grid.
            keyed.Dispose();
            // The retry forces a known grid of 8, so SnapAndKey skips detection. If the first call
            // already had a KnownGrid, this branch is not reached.
            keyOptions.KnownGrid = new PixelGrid(8, 0, 0, 1);
            (keyed, detected, _, _) = GeneratedSpritePipeline.SnapAndKey(raw, keyOptions);
        }

        using (keyed)
        {
            Image<Rgba32> init = new(cellsW, cellsH, new Rgba32(255, 255, 255));
            if (options.TransparentBackground)
            {
                // Fit the sprite into its budget and copy its opaque pixels onto the centre
                // of the white canvas.
                double budgetW = Fill * Math.Min(options.TargetWidth * multiple, cellsW);
                double budgetH = Fill * Math.Min(options.TargetHeight * multiple, cellsH);
                // A single factor applies to both axes, which keeps the sprite's aspect ratio.
                double factor = Math.Min(budgetW / keyed.Width, budgetH / keyed.Height);
                int fitW = Math.Clamp((int)Math.Round(keyed.Width * factor), 1, cellsW);
                int fitH = Math.Clamp((int)Math.Round(keyed.Height * factor), 1, cellsH);

                // A factor of 2 or more is a whole upscale; otherwise a nearest resize to the
                // fitted size.
                using Image<Rgba32> fit = factor >= 2
                    ? SpritePostProcessor.IntegerUpscale(keyed, (int)factor)
                    : keyed.Clone(c => c.Resize(new ResizeOptions { Size = new Size(fitW, fitH), Sampler = KnownResamplers.NearestNeighbor }));

                int at = (cellsW - fit.Width) / 2;
                int atTop = (cellsH - fit.Height) / 2;
                for (int y = 0; y < fit.Height; y++)
                {
                    for (int x = 0; x < fit.Width; x++)
                    {
                        Rgba32 p = fit[x, y];
                        // The bounds check guards against an upscaled sprite that is larger than
                        // the canvas. Only pixels with alpha of 128 or more are copied, made
                        // opaque, onto the white canvas.
                        if (p.A >= 128 && at + x < cellsW && atTop + y < cellsH)
                        {
                            init[at + x, atTop + y] = new Rgba32(p.R, p.G, p.B);
                        }
                    }
                }
            }
            else
            {
                // Without background removal the whole image is stretched onto the canvas.
                using Image<Rgba32> fit = keyed.Clone(c => c.Resize(new ResizeOptions { Size = new Size(cellsW, cellsH), Sampler = KnownResamplers.NearestNeighbor }));

                for (int y = 0; y < cellsH; y++)
                {
                    for (int x = 0; x < cellsW; x++)
                    {
                        init[x, y] = fit[x, y];
                    }
                }
            }

            return init;
        }
    }
}
