using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Ai;

/// <summary>Whether the sprite is drawn isolated (background keyed out) or as a whole scene.</summary>
public enum SpriteGenMode
{
    /// <summary>A single object on a plain backdrop that post-processing keys out.</summary>
    Object,

    /// <summary>The whole picture, background kept.</summary>
    Scene,
}

/// <summary>One generation: prompt, render size, sampler settings and an optional reference image.</summary>
public sealed class SpriteGenRequest
{
    public string Prompt { get; init; } = "";
    public string NegativePrompt { get; init; } = "";
    public SpriteGenMode Mode { get; init; }

    /// <summary>Size of the render the model draws (not the sprite size).</summary>
    public int RenderWidth { get; init; }
    public int RenderHeight { get; init; }

    public int Steps { get; init; }

    /// <summary>Classifier-free guidance fed to the sampler.</summary>
    public float Cfg { get; init; }

    public long Seed { get; init; }

    /// <summary>LoRA multiplier.</summary>
    public float StyleStrength { get; init; }

    public bool ApplyLora { get; init; }

    /// <summary>The LoRA's trigger words, appended to the prompt.</summary>
    public string StyleTrigger { get; init; } = "";

    /// <summary>Ask for fewer details, for very small targets.</summary>
    public bool SimplifyForTiny { get; init; }

    /// <summary>img2img source, or <c>null</c> for text-to-image.</summary>
    public Image<Rgba32>? ReferenceImage { get; init; }

    /// <summary>How much the reference image is kept, 0..1.</summary>
    public float ReferenceStrength { get; init; }
}
