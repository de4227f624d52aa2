namespace Pixelizer.Ai;

/// <summary>Everything an engine needs to load one downloaded pipeline.</summary>
/// <param name="Id">Stable catalogue key.</param>
/// <param name="Name">User-visible name.</param>
/// <param name="Architecture">Which engine family can load it.</param>
/// <param name="BaseModel">The required base weights (.bin or .safetensors).</param>
/// <param name="Vae">FLUX only: the separate VAE (.safetensors).</param>
/// <param name="TextEncoder">FLUX only: the separate LLM encoder (.gguf).</param>
/// <param name="Lora">Optional style LoRA (.safetensors).</param>
/// <param name="Trigger">Text the LoRA was trained on, or empty.</param>
/// <param name="RenderLongSide">Native generation size; keep it small so the
/// snap is a real reduction.</param>
/// <param name="Cfg">Classifier-free guidance fed to the sampler.</param>
/// <param name="StyleStrength">LoRA multiplier.</param>
/// <param name="DefaultSteps">A sensible starting step count for this family.</param>
public sealed record AiModelProfile(
    string Id,
    string Name,
    AiArchitecture Architecture,
    AiModelAsset BaseModel,
    AiModelAsset? Vae,
    AiModelAsset? TextEncoder,
    AiModelAsset? Lora,
    string Trigger,
    int RenderLongSide,
    float Cfg,
    float StyleStrength,
    int DefaultSteps)
{
    /// <summary>All assets the pipeline needs, for installation and listing.</summary>
    public IReadOnlyList<AiModelAsset> Assets
    {
        get
        {
            // BaseModel is always first; optional assets follow in a fixed order (VAE, text
            // encoder, LoRA). An SD 1.5 profile with only a LoRA therefore yields two entries, and
            // a FLUX profile with all three yields four.
            var list = new List<AiModelAsset> { BaseModel };
            // Absent assets are skipped rather than listed as null.
            if (Vae is not null)
            {
                list.Add(Vae);
            }

            if (TextEncoder is not null)
            {
                list.Add(TextEncoder);
            }

            if (Lora is not null)
            {
                list.Add(Lora);
            }

            // A fresh list is built on every read.
            return list;
        }
    }
}
