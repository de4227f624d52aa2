using System.Globalization;
using StableDiffusion.NET;

namespace Pixelizer.Ai;

/// <summary>What a downloadable file is for.</summary>
public enum AiModelKind
{
    /// <summary>UNet or DiT base weights (.safetensors or .bin).</summary>
    BaseModel,

    /// <summary>Separate VAE. FLUX requires one; SD 1.5 carries its own.</summary>
    Vae,

    /// <summary>Separate text encoder, FLUX only (.gguf).</summary>
    TextEncoder,

    /// <summary>LoRA weights restyling the base model.</summary>
    Lora,

    /// <summary>ONNX segmentation network.</summary>
    OnnxModel,
}

/// <summary>One downloadable file and where to get it.</summary>
/// <param name="Id">Stable installed-asset key.</param>
/// <param name="Kind">What the file is for.</param>
/// <param name="FileName">Installed file name. Kept .bin/.safetensors so the
/// dispatcher identifies it unambiguously.</param>
/// <param name="Url">Hugging Face resolve URL.</param>
/// <param name="ApproxSizeBytes">For the download progress display.</param>
/// <param name="License">Shown next to the download control.</param>
public sealed record AiModelAsset(
    string Id,
    AiModelKind Kind,
    string FileName,
    string Url,
    long ApproxSizeBytes,
    string License)
{
    /// <summary>Human-readable size.</summary>
    public string DisplaySize =>
        ApproxSizeBytes switch
        {
            >= 1_000_000_000 => string.Create(CultureInfo.InvariantCulture, $"{ApproxSizeBytes / 1e9:0.0} GB"),
            >= 1_000_000 => string.Create(CultureInfo.InvariantCulture, $"{ApproxSizeBytes / 1e6:0} MB"),
            _ => string.Create(CultureInfo.InvariantCulture, $"{ApproxSizeBytes / 1e3:0} KB")
        };
}
