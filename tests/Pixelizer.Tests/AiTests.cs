/*
 * Tests the AI pieces end to end without network or GPU: the model catalogue, ModelStore downloads
 * served by the local FileServer, LocalSpriteGenerator rendering over placeholder weight files,
 * and the post-processing pipeline, grid detector and grid refinement on a synthetic sprite. Each
 * test gets a fresh temporary folder, and Dispose removes it and clears HF_ENDPOINT. Sprite and
 * Render build the known input that the pipeline and grid tests check their output against, and
 * Near compares colours with a tolerance for the noise Render adds.
 */
using ModelServer;
using Pixelizer.Ai;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel, so the variable cleared in Dispose cannot
/// change under a test of the other class.
/// </summary>
[Collection("HF_ENDPOINT")] // HF_ENDPOINT is process-wide: GenerateTests sets it too
public class AiTests : IDisposable
{
    /// <summary>
    /// Shade is Body scaled by 0.7 (200 becomes 140, 40 becomes 28), and Outline is much darker
    /// than both, so all three stay distinguishable under Near's tolerance.
    /// </summary>
    private static readonly Rgba32 White = new(255, 255, 255), Body = new(200, 40, 40), Shade = new(140, 28, 28), Outline = new(40, 20, 20);

    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder, and Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("pxai").FullName;

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HF_ENDPOINT", null);
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Reports may arrive from worker threads, so Report locks the list. The tests read Items only
    /// after the awaited call has returned.
    /// </summary>
    private sealed class Collect<T> : IProgress<T>
    {
        public readonly List<T> Items = [];

        public void Report(T value)
        {
            lock (Items) Items.Add(value);
        }
    }

    /// <summary>16x16: a round body with a shaded lower part and a dark outline, on white.</summary>
    private static Image<Rgba32> Sprite()
    {
        // A disc of radius 5 around (8, 8), tested at pixel centres. Pixel (8, 3) gives 0.25 +
        // 20.25 = 20.5 and lies inside, while (8, 2) gives 30.5 and lies outside but touches an
        // inside pixel, so it becomes outline.
        static bool Inside(int x, int y) => Math.Pow(x + 0.5 - 8, 2) + Math.Pow(y + 0.5 - 8, 2) <= 25;
        Image<Rgba32> img = new(16, 16, White);
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++)
                if (Inside(x, y)) img[x, y] = y >= 10 ? Shade : Body;
                else if (Inside(x - 1, y) || Inside(x + 1, y) || Inside(x, y - 1) || Inside(x, y + 1)) img[x, y] = Outline;
        return img;
    }

    /// <summary>The sprite upscaled x8 with a little per-pixel noise, like a pixel-art render.</summary>
    private static Image<Rgba32> Render()
    {
        using Image<Rgba32> sprite = Sprite();
        // Each of the 16x16 pixels becomes an 8x8 block, giving 128x128. This is the cell size the
        // pipeline test expects the detector to find.
        Image<Rgba32> img = SpritePostProcessor.IntegerUpscale(sprite, 8);
        // The fixed seed makes the noise, and so every test using Render, reproducible.
        var random = new Random(7);
        // Next(-3, 4) excludes its upper bound, so each channel moves by -3 to +3 and is clamped
        // to stay within a byte.
        byte Jitter(byte v) => (byte)Math.Clamp(v + random.Next(-3, 4), 0, 255);
        for (int y = 0; y < img.Height; y++)
            for (int x = 0; x < img.Width; x++)
            {
                Rgba32 p = img[x, y];
                img[x, y] = new Rgba32(Jitter(p.R), Jitter(p.G), Jitter(p.B));
            }
        return img;
    }

    /// <summary>
    /// A tolerance of 12 per channel, four times the largest jitter, so noisy or averaged colours
    /// still match their source colour.
    /// </summary>
    private static bool Near(Rgba32 a, Rgba32 b) =>
        Math.Abs(a.R - b.R) <= 12 && Math.Abs(a.G - b.G) <= 12 && Math.Abs(a.B - b.B) <= 12;

    /// <summary>
    /// Steps = 6 is what the progress assertion in the generation test counts. The fixed seed keeps
    /// renders repeatable.
    /// </summary>
    private static SpriteGenRequest Request(int w, int h) => new()
    {
        Prompt = "a red potion", Mode = SpriteGenMode.Object, RenderWidth = w, RenderHeight = h, Steps = 6,
        Cfg = 8, Seed = 42, StyleStrength = 0.6f, ApplyLora = true, StyleTrigger = AiModelCatalog.LoraTriggerWords,
    };

    /// <summary>A generator as the Generate view makes it, over a store holding the SD 1.5 files.</summary>
    private LocalSpriteGenerator InstalledGenerator()
    {
        var store = new ModelStore(Path.Combine(_dir, "models"));
        Directory.CreateDirectory(store.RootDir);
        AiModelProfile profile = AiModelCatalog.Sd15Profile;
        // The files only need to exist: the text stands in for weights, and the stub model checks
        // nothing but their presence.
        foreach (AiModelAsset asset in profile.Assets) File.WriteAllText(store.PathFor(asset), "weights");
        return new LocalSpriteGenerator(store, store.PathFor(profile.BaseModel), null, store.PathFor(profile.Lora), null);
    }

    [Theory]
    [InlineData("sd15", "sd15", 2)]
    [InlineData("sdxl", "sdxl", 3)]
    [InlineData("zimage", "zimage", 4)]
    [InlineData("removed-preset", "sd15", 2)]
    public void Catalogue_ProfileAssets_RunBaseFirstLoraLast(string id, string expected, int count)
    {
        // An unknown id such as "removed-preset" falls back to the SD 1.5 profile, as the last
        // data row expects.
        AiModelProfile profile = AiModelCatalog.ProfileById(id);
        Assert.Equal(expected, profile.Id);
        Assert.Equal(count, profile.Assets.Count);
        Assert.Equal(AiModelKind.BaseModel, profile.Assets[0].Kind);
        Assert.Equal(AiModelKind.StyleLora, profile.Assets[^1].Kind);
        // Distinct names matter because every asset of a profile lands in the same store folder
        // under its file name.
        Assert.Equal(count, profile.Assets.Select(a => a.FileName).Distinct().Count());
        Assert.All(profile.Assets, a => Assert.StartsWith("https://huggingface.co/", a.Url));
    }

    private (FileServer Server, ModelStore Store, AiModelAsset Asset, byte[] Data) Hub(bool served)
    {
        string folder = Directory.CreateDirectory(Path.Combine(_dir, "hub")).FullName;
        // Three million bytes, about three 1 MiB progress chunks, seeded so that both the server
        // copy and the stale .part prefix are the same bytes.
        byte[] data = new byte[3_000_000];
        new Random(1).NextBytes(data);
        // With served false the folder stays empty, so FileServer answers 404.
        if (served) File.WriteAllBytes(Path.Combine(folder, "weights.gguf"), data);
        FileServer server = GenerateTests.Serve(folder);
        // Only the last segment, weights.gguf, has to match: FileServer's by-name fallback maps
        // the hub-style path onto the served folder.
        var asset = new AiModelAsset("t", AiModelKind.BaseModel, "weights.gguf",
            "https://huggingface.co/org/repo/resolve/main/weights.gguf", data.Length, "MIT");
        return (server, new ModelStore(Path.Combine(_dir, "models")), asset, data);
    }

    [Theory]
    [InlineData(0)]         // fresh download
    [InlineData(2_000_000)] // a stale .part resumes from its end
    [InlineData(3_000_000)] // a .part as long as the file: the range is refused, so it starts over
    public async Task Download_ArrivesByteIdentical_WithProgress(int partLength)
    {
        var (server, store, asset, data) = Hub(served: true);
        using var _ = server;
        if (partLength > 0)
        {
            Directory.CreateDirectory(store.RootDir);
            // A full-length .part is filled with zeros rather than the real data, so the download
            // only passes the byte check if the file really starts over after FileServer's 416
            // reply to bytes=3000000-.
            File.WriteAllBytes(store.PathFor(asset) + ".part", partLength < data.Length ? data[..partLength] : new byte[partLength]);
        }

        var progress = new Collect<DownloadProgress>();
        await store.DownloadAsync(asset, progress);

        Assert.Equal(data, File.ReadAllBytes(store.PathFor(asset)));
        Assert.False(File.Exists(store.PathFor(asset) + ".part"));
        Assert.Equal(1, progress.Items[^1].Fraction);
        // A resumed download reports first past the prefix it kept (more than 2,000,000), while a
        // fresh start reports after at most 1 << 20 = 1,048,576 bytes.
        if (partLength is > 0 and < 3_000_000) Assert.True(progress.Items[0].BytesReceived > partLength);
        else Assert.True(progress.Items[0].BytesReceived <= 1 << 20);
    }

    [Fact]
    public async Task Download_ServerError_LeavesNoFile()
    {
        var (server, store, asset, _) = Hub(served: false);
        using var _ = server;
        // The 404 must surface as an exception and leave the asset uninstalled, with no empty or
        // partial file counted.
        await Assert.ThrowsAsync<HttpRequestException>(() => store.DownloadAsync(asset));
        Assert.False(store.IsInstalled(asset));
    }

    [Fact]
    public async Task Generate_InstalledProfile_RendersRequestedSize_ReportingSteps()
    {
        using LocalSpriteGenerator generator = InstalledGenerator();
        var progress = new Collect<GenerationProgress>();
        using Image<Rgba32> image = await generator.GenerateAsync(Request(512, 384), progress);

        Assert.Equal((512, 384), (image.Width, image.Height));
        // Model loading is reported before any step, then one Diffusing report per sampler step, 1
        // to 6, which come from the stub's Progress event.
        Assert.Equal(GenerationPhase.PreparingModel, progress.Items[0].Phase);
        Assert.Equal(Enumerable.Range(1, 6), progress.Items.Where(p => p.Phase == GenerationPhase.Diffusing).Select(p => p.Step));
    }

    [Fact]
    public async Task Generate_NoBaseModel_Throws()
    {
        // A store over the empty temporary folder holds no base model, so generation must fail
        // before any render.
        using var generator = new LocalSpriteGenerator(new ModelStore(_dir));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => generator.GenerateAsync(Request(64, 64)));
        Assert.StartsWith("No base model installed", error.Message);
    }

    [Fact]
    public void Pipeline_SpriteOnWhite_GivesTransparentSpriteInItsColours()
    {
        using Image<Rgba32> raw = Render();
        // The render is 128 pixels wide with 8-pixel cells, so the pipeline should recover the
        // 16x16 native sprite and then scale it to the 32-pixel target.
        var options = new GeneratedPixelizeOptions { TargetSize = 32, TransparentBackground = true };
        using Image<Rgba32> sprite = GeneratedSpritePipeline.Process(raw, options, null, out PipelineReport report);

        Assert.Equal((32, 32), (sprite.Width, sprite.Height));
        Assert.Equal(8, report.Grid!.Value.CellSize);
        Assert.Equal((16, 16), (report.NativeWidth, report.NativeHeight));
        var pixels = Enumerable.Range(0, 32 * 32).Select(i => sprite[i % 32, i / 32]).ToList();
        // The corner is white background, which TransparentBackground must clear to alpha 0.
        Assert.Equal(0, sprite[0, 0].A);
        var opaque = pixels.Where(p => p.A > 0).ToList();
        Assert.All(opaque, p => Assert.True(Near(p, Body) || Near(p, Shade) || Near(p, Outline), p.ToString()));
        Assert.Contains(opaque, p => Near(p, Body));
        Assert.Contains(opaque, p => Near(p, Outline));
    }

    [Fact]
    public void GridDetector_FindsShiftedUpscaleGrid_AndNoneOnSmoothGradient()
    {
        using Image<Rgba32> sprite = Sprite();
        using Image<Rgba32> canvas = new(99, 99, White);
        // The sprite is scaled x6 into 96x96 and shifted by 3 on a 99x99 white canvas, so the grid
        // does not start at the origin.
        for (int y = 0; y < 96; y++)
            for (int x = 0; x < 96; x++)
                canvas[x + 3, y + 3] = sprite[x / 6, y / 6];

        PixelGrid grid = PixelGridDetector.Detect(canvas, null, 4, 48)!.Value;
        Assert.Equal((6, 3, 3), (grid.CellSize, grid.OffsetX, grid.OffsetY));
        using Image<Rgba32> snapped = PixelGridDetector.Snap(canvas, grid);
        // The 3-pixel strip before the shifted grid forms one partial cell, giving 1 + 16 = 17
        // cells per side, so sprite pixel (x, y) lands at (x + 1, y + 1).
        Assert.Equal((17, 17), (snapped.Width, snapped.Height));
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++)
                Assert.Equal(sprite[x, y], snapped[x + 1, y + 1]);

        using Image<Rgba32> gradient = new(128, 128);
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
                gradient[x, y] = new Rgba32((byte)(x * 2), (byte)(y * 2), 128);
        Assert.Null(PixelGridDetector.Detect(gradient, null, 4, 48));
    }

    [Fact]
    public async Task GridRefine_RedrawsOnTheEightPixelGrid()
    {
        using LocalSpriteGenerator generator = InstalledGenerator();
        using Image<Rgba32> raw = Render();
        var options = new GeneratedPixelizeOptions { TargetSize = 16, TransparentBackground = true };

        GridRefine.Result? result = await GridRefine.RunAsync(generator, Request(512, 512), raw, options);

        Assert.NotNull(result);
        using Image<Rgba32> redrawn = result.Raw;
        // The refined render must lie on the grid GridRefine itself declares, not one found by
        // detection.
        Assert.Equal(GridRefine.CellSize, result.KnownGrid.CellSize);
        using Image<Rgba32> cells = PixelGridDetector.Snap(redrawn, result.KnownGrid);
        using Image<Rgba32> back = SpritePostProcessor.IntegerUpscale(cells, GridRefine.CellSize);
        Assert.Equal((redrawn.Width, redrawn.Height), (back.Width, back.Height));
        // Checking every third pixel in each direction samples a ninth of the image, which is
        // enough to catch any cell that is not flat.
        for (int y = 0; y < back.Height; y += 3)
            for (int x = 0; x < back.Width; x += 3)
                Assert.Equal(redrawn[x, y], back[x, y]);
    }
}
