// Stand-in for StableDiffusion.NET's parameter types (not served here): only the members
// Pixelizer.Ai's LocalSpriteGenerator sets.
using HPPH;

namespace StableDiffusion.NET;

public enum LoraApplyMode
{
    Immediately,
}

public enum Sampler
{
    Euler,
    Euler_A,
}

/// <summary>Which files a model is loaded from, and how.</summary>
public sealed class DiffusionModelParameter
{
    public static DiffusionModelParameter Create() => new();

    /// <summary>A self-contained checkpoint (SD 1.x / SDXL).</summary>
    public string ModelPath { get; set; } = string.Empty;

    /// <summary>A bare diffusion model, loaded with its own text encoder and VAE.</summary>
    public string DiffusionModelPath { get; set; } = string.Empty;

    public string LLMPath { get; set; } = string.Empty;
    public string VaePath { get; set; } = string.Empty;
    public bool OffloadParamsToCPU { get; set; }
    public bool DiffusionFlashAttention { get; set; }
    public bool FlashAttention { get; set; }
    public bool VaeTiling { get; set; }
    public bool KeepVaeOnCPU { get; set; }
    public bool KeepClipOnCPU { get; set; }
    public int ThreadCount { get; set; } = 1;
    public LoraApplyMode LoraApplyMode { get; set; }
}

public sealed class GuidanceParameter
{
    public float TxtCfg { get; set; } = 7f;
}

public sealed class SampleParameter
{
    public int SampleSteps { get; set; } = 20;
    public Sampler SampleMethod { get; set; }
    public GuidanceParameter Guidance { get; } = new();
}

public sealed class VaeTilingParameter
{
    public bool IsEnabled { get; set; }
}

public sealed class Lora
{
    public Lora(string path) => Path = path;

    public string Path { get; }
    public float Multiplier { get; set; } = 1f;
}

/// <summary>One picture to render: prompt, size, seed, sampler, LoRAs and an optional init image.</summary>
public sealed class ImageGenerationParameter
{
    public static ImageGenerationParameter TextToImage(string prompt) => new() { Prompt = prompt };

    public string Prompt { get; set; } = string.Empty;
    public string NegativePrompt { get; set; } = string.Empty;
    public int Width { get; set; } = 512;
    public int Height { get; set; } = 512;
    public long Seed { get; set; } = -1;
    public SampleParameter SampleParameter { get; } = new();
    public List<Lora> Loras { get; } = [];
    public VaeTilingParameter VaeTiling { get; } = new();

    /// <summary>img2img source; <see cref="Strength"/> says how far the render departs from it.</summary>
    public Image<ColorRGB>? InitImage { get; set; }

    public float Strength { get; set; } = 0.75f;
}
