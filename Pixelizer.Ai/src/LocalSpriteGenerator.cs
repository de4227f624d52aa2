/*
 * Turns a SpriteGenRequest into an RGBA sprite on the stable-diffusion.cpp runtime. GenerateAsync
 * runs the blocking Generate on the thread pool, which picks the base model and LoRA paths and
 * takes a one-slot gate. Under the gate it hooks the runtime's process-wide progress event, loads
 * or reuses the cached model and fills generation parameters from the prompt builders and request
 * fields. It also converts an optional reference image in, and the result back out. A static lock
 * guards one-time event and backend setup shared by every instance, and Dispose takes the same
 * gate before freeing the model.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using StableDiffusion.NET;

namespace Pixelizer.Ai;

/// <summary>
/// Offline sprite generation on the stable-diffusion.cpp runtime. The diffusion model lives
/// on the GPU and is cached between runs — only the first generation (or a base-model
/// switch) pays the load cost.
/// </summary>
public sealed class LocalSpriteGenerator : ISpriteGenerator, IDisposable
{
    // Events and the backend load are process-wide one-time operations in the runtime.
    private static readonly object InitLock = new object();
    /// <summary>
    /// Both flags are read and written only inside InitLock.
    /// </summary>
    private static bool _eventsInitialized;
    private static bool _backendInitialized;

    private readonly ModelStore _store;
    private readonly string? _baseModelOverride;
    private readonly string? _vaeOverride;
    private readonly string? _loraOverride;
    private readonly string? _textEncoderOverride;
    /// <summary>
    /// The cached model and the path it was loaded from; EnsureModelLoaded compares that path to
    /// decide whether the model can be reused.
    /// </summary>
    private DiffusionModel? _model;
    private string? _loadedModelPath;
    /// <summary>
    /// Set only while a generation holds the gate, so OnProgress forwards runtime steps to the
    /// caller of the current run.
    /// </summary>
    private IProgress<GenerationProgress>? _activeProgress;
    /// <summary>
    /// Volatile so a flag set by Dispose on another thread is seen by the checks made before and
    /// after waiting on the gate.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// One permit: at most one generation, or Dispose, touches the model at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

    public LocalSpriteGenerator(ModelStore store, string? baseModelOverride = null,
        string? vaeOverride = null, string? loraOverride = null, string? textEncoderOverride = null)
    {
        _store = store;
        _baseModelOverride = baseModelOverride;
        _vaeOverride = vaeOverride;
        _loraOverride = loraOverride;
        _textEncoderOverride = textEncoderOverride;
    }

    public bool IsReady => _store.IsGenerationReady;

    public Task<Image<Rgba32>> GenerateAsync(
        SpriteGenRequest request,
        IProgress<GenerationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The token only stops the task from starting; once running, cancellation is honoured at
        // the explicit checks in Generate, not inside the diffusion call.
        return Task.Run(() => Generate(request, progress, cancellationToken), cancellationToken);
    }

    private Image<Rgba32> Generate(SpriteGenRequest request,
        IProgress<GenerationProgress>? progress, CancellationToken cancellationToken)
    {
        // The constructor's override wins; otherwise the store's preferred installed base model is
        // used; with neither, this throws before any locking.
        var modelPath = _baseModelOverride
            ?? (_store.InstalledBaseModel is { } installed ? _store.PathFor(installed) : null)
            ?? throw new InvalidOperationException("No base model installed — download models first.");

        // The LoRA path is resolved even when ApplyLora is false, but its file must exist only
        // when the LoRA will be applied.
        var loraPath = _loraOverride ?? _store.PathFor(AiModelCatalog.PixelArtLora);
        if (request.ApplyLora && !File.Exists(loraPath))
            throw new InvalidOperationException("Pixel-art LoRA is not installed — download models first.");

        // Checking before waiting avoids blocking on a disposed generator.
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Serialize: the runtime's callbacks and model are process-wide.
        _gate.Wait(cancellationToken);
        try
        {
            // Checked again because Dispose may have run while this call waited for the gate.
            ObjectDisposedException.ThrowIf(_disposed, this);
            EnsureEvents();
            _activeProgress = progress;
            cancellationToken.ThrowIfCancellationRequested();

            // Reports step 0 of the full count before the possibly slow model load.
            progress?.Report(new GenerationProgress(GenerationPhase.PreparingModel, 0, request.Steps));
            EnsureModelLoaded(modelPath);
            cancellationToken.ThrowIfCancellationRequested();

            var param = ImageGenerationParameter.TextToImage(BuildPrompt(request));
            param.NegativePrompt = BuildNegative(request);
            param.Width = request.RenderWidth;
            param.Height = request.RenderHeight;
            param.Seed = request.Seed;
            param.SampleParameter.SampleSteps = request.Steps;
            // Separate-component recipes (with their own text encoder) use plain Euler;
            // the self-contained fallback uses Euler ancestral.
            param.SampleParameter.SampleMethod = _textEncoderOverride != null ? Sampler.Euler : Sampler.Euler_A;
            param.SampleParameter.Guidance.TxtCfg = request.Cfg;

            if (request.ApplyLora)
                param.Loras.Add(new Lora(loraPath) { Multiplier = request.StyleStrength });

            if (_textEncoderOverride != null)
                param.VaeTiling.IsEnabled = true; // bounds VAE decode memory (full-weight VAE)

            if (request.ReferenceImage is not null)
            {
                param.InitImage = ToHpph(request.ReferenceImage, request.RenderWidth, request.RenderHeight);
                // Maps ReferenceStrength to denoise strength: 0 gives 1 (reference ignored), 0.5
                // gives 0.625, 1 gives 0.25; inputs outside 0..1 are clamped first.
                param.Strength = Math.Clamp(1f - 0.75f * Math.Clamp(request.ReferenceStrength, 0f, 1f), 0.25f, 1f);
            }

            // Non-null here because EnsureModelLoaded either assigned the model or threw.
            var raw = _model!.GenerateImage(param)
                ?? throw new InvalidOperationException("stable-diffusion.cpp returned no image.");
            return ToImageSharp(raw);
        }
        finally
        {
            // Cleared before releasing the gate so progress events from a later run never reach
            // this caller.
            _activeProgress = null;
            _gate.Release();
        }
    }

    internal static string BuildPrompt(SpriteGenRequest request)
    {
        // Single-subject hints: the pipeline has no segmentation yet, so compositions that
        // used to split into polyomino “variations” have to be discouraged at prompt time.
        var p = request.Prompt.Trim().TrimEnd(',');
        if (request.Mode == SpriteGenMode.Object)
            p += ", whole subject fully in frame, nothing cropped, bold dark outline, three-tone cel shading, limited harmonious color palette, 16-bit game sprite, single object, entire object visible, centered, isolated on plain flat white background";
        if (request.SimplifyForTiny)
            p += ", simple, minimal detail, flat colors, bold silhouette";
        // The style trigger always comes last, after any mode or tiny-size hints.
        return p + ", " + request.StyleTrigger;
    }

    internal static string BuildNegative(SpriteGenRequest request)
    {
        var n = request.NegativePrompt;
        if (request.Mode == SpriteGenMode.Object)
            n += ", background, scenery, landscape, gradient, border, frame, floor, wall, tiles, bricks, multiple objects";
        return n;
    }

    /// <summary>
    /// The backend the next generation will use (best available; CPU fallback).
    /// </summary>
    public static string ActiveBackend
    {
        get
        {
            EnsureBackend();
            // The highest-priority available backend wins; when none is available the null
            // PathPart maps to "CPU", and unrecognised names are returned unchanged.
            var best = Backends.ActiveBackends
                .Where(b => b.IsAvailable)
                .OrderByDescending(b => b.Priority)
                .FirstOrDefault();
            return best?.PathPart switch
            {
                "vulkan" => "Vulkan",
                "cuda" => "CUDA",
                "rocm" => "ROCm",
                null => "CPU",
                var p => p,
            };
        }
    }

    // ---- runtime wiring ----------------------------------------------------

    private static void EnsureBackend()
    {
        lock (InitLock)
        {
            // Runs once per process; later calls return at once under the lock.
            if (_backendInitialized) return;
            // Prefer the GPU: Vulkan works across vendors (AMD/NVIDIA/Intel) that share the runtime.
            if (Backends.VulkanBackend.IsAvailable)
                Backends.VulkanBackend.IsEnabled = true;
            _backendInitialized = true;
        }
    }

    private void EnsureModelLoaded(string modelPath)
    {
        // Same path means the loaded model is reused; a different path disposes the old model
        // first, freeing its memory before the new load.
        if (_model is not null && _loadedModelPath == modelPath)
            return;

        EnsureBackend();
        _model?.Dispose();
        _model = null;
        _loadedModelPath = null;

        var param = DiffusionModelParameter.Create();
        if (_textEncoderOverride != null)
        {
            // Separate-component recipe: CPU helpers + distilled DiT resident on the GPU.
            param.DiffusionModelPath = modelPath;
            param.LLMPath = _textEncoderOverride;
            if (_vaeOverride != null) param.VaePath = _vaeOverride;
            param.OffloadParamsToCPU = true;
            param.DiffusionFlashAttention = true;
            param.VaeTiling = true;
        }
        else
        {
            param.ModelPath = modelPath;
            if (_vaeOverride != null)
            {
                param.VaePath = _vaeOverride;
                // Keep fast weights off VRAM and working memory bounded on huge canvases.
                param.FlashAttention = true;
                param.DiffusionFlashAttention = true;
                param.VaeTiling = true;
                param.KeepVaeOnCPU = true;
                param.KeepClipOnCPU = true;
            }
        }
        // Half the logical processors, never below 1: 8 gives 4, 1 gives 1.
        param.ThreadCount = Math.Max(1, Environment.ProcessorCount / 2);
        param.LoraApplyMode = LoraApplyMode.Immediately;

        try
        {
            _model = new DiffusionModel(param);
        }
        catch when (Backends.VulkanBackend.IsEnabled)
        {
            // GPU backend failed to initialize — fall back to CPU for this model.
            Backends.VulkanBackend.IsEnabled = false;
            _model = new DiffusionModel(param);
        }

        _loadedModelPath = modelPath;
    }

    private void EnsureEvents()
    {
        lock (InitLock)
        {
            if (!_eventsInitialized)
            {
                StableDiffusionCpp.InitializeEvents();
                _eventsInitialized = true;
            }
            // Removing before adding keeps exactly one subscription per instance even though this
            // runs on every generation.
            StableDiffusionCpp.Progress -= OnProgress;
            StableDiffusionCpp.Progress += OnProgress;
        }
    }

    private void OnProgress(object? sender, StableDiffusionProgressEventArgs e)
    {
        // Every runtime progress callback is reported as the Diffusing phase with the runtime's
        // own step counts.
        _activeProgress?.Report(new GenerationProgress(GenerationPhase.Diffusing, e.Step, e.Steps));
    }

    // ---- pixel plumbing ------------------------------------------------------

    internal static HPPH.Image<HPPH.ColorRGB> ToHpph(Image<Rgba32> source, int width, int height)
    {
        // Crop mode fills the target size and cuts the overflow, so the reference keeps its aspect
        // ratio.
        using var resized = source.Clone(ctx => ctx.Resize(new ResizeOptions
        {
            Size = new Size(width, height),
            Mode = ResizeMode.Crop,
            Sampler = KnownResamplers.Bicubic,
        }));
        var rgb = new byte[width * height * 3];
        resized.ProcessPixelRows(accessor =>
        {
            for (int y = 0; y < height; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (int x = 0; x < width; x++)
                {
                    var p = row[x];
                    // With a = 0 a channel becomes 255 (white); with a = 255 it is unchanged; R =
                    // 0 at a = 128 gives (0 + 255·127) / 255 = 127.
                    int a = p.A; // composite over white: transparency reads as background
                    int i = (y * width + x) * 3;
                    rgb[i] = (byte)((p.R * a + 255 * (255 - a)) / 255);
                    rgb[i + 1] = (byte)((p.G * a + 255 * (255 - a)) / 255);
                    rgb[i + 2] = (byte)((p.B * a + 255 * (255 - a)) / 255);
                }
            }
        });
        // Row stride is width × 3 because pixels are tightly packed RGB bytes.
        return HPPH.Image<HPPH.ColorRGB>.Create(rgb, width, height, width * 3);
    }

    private static Image<Rgba32> ToImageSharp(HPPH.Image<HPPH.ColorRGB> raw)
    {
        var image = new Image<Rgba32>(raw.Width, raw.Height);
        for (int y = 0; y < raw.Height; y++)
        {
            for (int x = 0; x < raw.Width; x++)
            {
                var p = raw[x, y];
                // The runtime output has no alpha, so every pixel is written fully opaque.
                image[x, y] = new Rgba32(p.R, p.G, p.B, 255);
            }
        }
        return image;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before waiting so a generation that acquires the gate afterwards throws
        // ObjectDisposedException instead of using the model.
        _disposed = true;
        // Waits without a token, so disposal blocks until any running generation returns.
        _gate.Wait(); // let an in-flight generation finish (or abort on cancellation)
        try
        {
            lock (InitLock)
                StableDiffusionCpp.Progress -= OnProgress;
            _model?.Dispose();
            _model = null;
        }
        finally
        {
            _gate.Release();
            // Later Generate calls stop at the disposed-flag check before reaching the gate.
            _gate.Dispose();
        }
    }
}
