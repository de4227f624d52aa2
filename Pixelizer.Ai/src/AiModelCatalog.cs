using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Pixelizer.Ai;

/// <summary>
/// The image architectures the bundled checkpoints are loaded as.
/// </summary>
public enum AiArchitecture
{
    /// <summary>SD 1.x / 2.x / SD 2.1 / inpainting checkpoints.</summary>
    Sd15,
    /// <summary>SDXL 1.0 base checkpoints.</summary>
    Sdxl,
    /// <summary>Z-Image Turbo: S3-DiT diffusion transformer; loaded from the component checkpoints below.</summary>
    ZImage,
}

/// <summary>
/// How an asset participates in the pipeline. The model service passes each asset along as the
/// matching stable-diffusion.cpp loading option.
/// </summary>
public enum AiModelKind
{
    /// <summary>The base checkpoint.</summary>
    BaseModel,
    /// <summary>A standalone fp16 VAE overriding the one inside the checkpoint.</summary>
    Vae,
    /// <summary>A standalone text encoder overriding the one inside the checkpoint.</summary>
    TextEncoder,
    /// <summary>A LoRA to apply on top.</summary>
    StyleLora,
}

/// <summary>
/// Everything the installer needs to fetch one download, with no dependency on UI types.
/// </summary>
public sealed class AiModelAsset
{
    /// <summary>
    /// Nothing is validated here: an asset is built once as a static catalog entry, so ids, file
    /// names and URLs are taken exactly as written in the catalog.
    /// </summary>
    public AiModelAsset(string id, AiModelKind kind, string fileName, string url,
        long approximateBytes, string license, bool requiresLicenseAcceptance = false)
    {
        Id = id;
        Kind = kind;
        FileName = fileName;
        Url = url;
        ApproximateBytes = approximateBytes;
        License = license;
        RequiresLicenseAcceptance = requiresLicenseAcceptance;
    }

    /// <summary>
    /// Ids and file names are distinct across every asset in the catalog, so either can identify a
    /// download; the file name is the one used as the cache key.
    /// </summary>
    public string Id { get; }
    public AiModelKind Kind { get; }

    /// <summary>File name in the models folder (also the cache key).</summary>
    public string FileName { get; }

    /// <summary>
    /// The URLs point at Hugging Face "resolve/main" paths, which serve the file itself rather than
    /// a page about it.
    /// </summary>
    public string Url { get; }

    /// <summary>
    /// Size to show before the server reports the real one; the installer verifies the actual byte
    /// count once the download completes.
    /// </summary>
    public long ApproximateBytes { get; }

    public string License { get; }

    /// <summary>
    /// Some repositories require accepting the license page before any URL (anonymous or signed)
    /// serves the file. The installer names the file and points at that page, while the bundled
    /// downloader can use a personal Hugging Face CLI login when one exists.
    /// </summary>
    public bool RequiresLicenseAcceptance { get; }

    /// <summary>Human-readable size.</summary>
    public string DisplaySize =>
        ApproximateBytes switch
        {
            >= 1_000_000_000 => string.Create(CultureInfo.InvariantCulture, $"{ApproximateBytes / 1e9:0.0} GB"),
            >= 1_000_000 => string.Create(CultureInfo.InvariantCulture, $"{ApproximateBytes / 1e6:0} MB"),
            _ => string.Create(CultureInfo.InvariantCulture, $"{ApproximateBytes / 1e3:0} KB")
        };
}

/// <summary>
/// One complete Base Art Engine: the checkpoint, the style LoRA that turns it into pixel art, and
/// the settings the two are designed to be used with. Selecting a profile installs everything the
/// preset needs.
/// </summary>
public sealed class AiModelProfile
{
    /// <summary>
    /// The constructor copies its arguments without checking them. A null vae or textEncoder is
    /// meaningful and changes Assets; baseModel and loraModel are non-nullable and are always set
    /// by the catalog.
    /// </summary>
    public AiModelProfile(string id, string displayName, AiArchitecture architecture,
        AiModelAsset baseModel, AiModelAsset? vae, AiModelAsset? textEncoder, AiModelAsset loraModel,
        string loraTriggerWords, int defaultResolution, float defaultStrength, float defaultFaithfulness,
        int defaultSteps = 20)
    {
        Id = id;
        DisplayName = displayName;
        Architecture = architecture;
        BaseModel = baseModel;
        Vae = vae;
        TextEncoder = textEncoder;
        Lora = loraModel;
        LoraTriggerWords = loraTriggerWords;
        DefaultResolution = defaultResolution;
        DefaultStrength = defaultStrength;
        DefaultFaithfulness = defaultFaithfulness;
        DefaultSteps = defaultSteps;
    }

    public string Id { get; }
    public string DisplayName { get; }
    public AiArchitecture Architecture { get; }
    public AiModelAsset BaseModel { get; }

    /// <summary>Standalone VAE, or <c>null</c> when the checkpoint's own VAE is used.</summary>
    public AiModelAsset? Vae { get; }

    /// <summary>Standalone text encoder, or <c>null</c> when the checkpoint's own one is used.</summary>
    public AiModelAsset? TextEncoder { get; }

    /// <summary>
    /// Every profile carries a LoRA, so the last entry of Assets is always a StyleLora asset.
    /// </summary>
    public AiModelAsset Lora { get; }

    /// <summary>
    /// Tokens that switch the LoRA's pixel-art response on; omit them and the preset renders in its
    /// untouched style.
    /// </summary>
    public string LoraTriggerWords { get; }

    /// <summary>Generation resolution: the preset's native resolution.</summary>
    public int DefaultResolution { get; }

    /// <summary>
    /// Classifier-free guidance (CFG) fed to the sampler with this preset.
    /// </summary>
    public float DefaultStrength { get; }

    /// <summary>
    /// LoRA multiplier: how strongly the pixel-art LoRA is applied.
    /// </summary>
    public float DefaultFaithfulness { get; }

    /// <summary>
    /// Sampler steps the preset's model is run at.
    /// </summary>
    public int DefaultSteps { get; }

    /// <summary>Every file this preset needs, in the order the installer fetches them.</summary>
    public IReadOnlyList<AiModelAsset> Assets =>
        Vae is null
            ? TextEncoder is null
                ? new[] { BaseModel, Lora }
                : new[] { BaseModel, TextEncoder, Lora }
            : TextEncoder is null
                ? new[] { BaseModel, Vae, Lora }
                : new[] { BaseModel, Vae, TextEncoder, Lora };
}

/// <summary>
/// The bundled model downloads and the presets built from them.
/// </summary>
public static class AiModelCatalog
{
    // SD 1.5, pruned, as GGUF. Q4_0 is the compact build; Q8_0 is the near-lossless alternative.
    public static readonly AiModelAsset BaseCompact = new(
        id: "sd15-q4", kind: AiModelKind.BaseModel,
        fileName: "stable-diffusion-v1-5-pruned-emaonly-Q4_0.gguf",
        url: "https://huggingface.co/second-state/stable-diffusion-v1-5-GGUF/resolve/main/stable-diffusion-v1-5-pruned-emaonly-Q4_0.gguf",
        approximateBytes: 1_570_000_000,
        license: "CreativeML OpenRAIL-M");

    /// <summary>
    /// The SD 1.5 preset uses this Q8_0 build. BaseCompact is offered only through BaseModels and
    /// All and is not part of any profile.
    /// </summary>
    public static readonly AiModelAsset BaseQuality = new(
        id: "sd15-q8", kind: AiModelKind.BaseModel,
        fileName: "stable-diffusion-v1-5-pruned-emaonly-Q8_0.gguf",
        url: "https://huggingface.co/second-state/stable-diffusion-v1-5-GGUF/resolve/main/stable-diffusion-v1-5-pruned-emaonly-Q8_0.gguf",
        approximateBytes: 1_760_000_000,
        license: "CreativeML OpenRAIL-M");

    // PixelArtRedmond 1.5 V5 (PixArFK): a pixel-art LoRA for SD 1.5, the same base as the two
    // checkpoints above. Not vendored: the installer fetches it.
    public static readonly AiModelAsset PixelArtLora = new(
        id: "pixelart-redmond-15v", kind: AiModelKind.StyleLora,
        fileName: "PixelArtRedmond15V-PixelArt-PIXARFK.safetensors",
        url: "https://huggingface.co/artificialguybr/pixelartredmond-1-5v-pixel-art-loras-for-sd-1-5/resolve/main/PixelArtRedmond15V-PixelArt-PIXARFK.safetensors",
        approximateBytes: 27_200_000,
        license: "bespoke-lora-trained-license");

    /// <summary>
    /// This preset passes the LoraTriggerWords constant declared at the bottom of the class. A
    /// const is inlined at compile time, so it is already set here even though static readonly
    /// fields initialize in textual order.
    /// </summary>
    public static readonly AiModelProfile Sd15Profile = new(
        id: "sd15", displayName: "SD 1.5",
        architecture: AiArchitecture.Sd15,
        baseModel: BaseQuality, vae: null, textEncoder: null, loraModel: PixelArtLora,
        loraTriggerWords: LoraTriggerWords,
        // SD 1.x's native side: 512px, 8, 0.6.
        defaultResolution: 512,
        defaultStrength: 8f,
        defaultFaithfulness: 0.6f,
        defaultSteps: 22);

    // SDXL: the PixelWave checkpoint, with the fp16-fix VAE and a pixel-art LoRA on top.
    public static readonly AiModelAsset SdxlBase = new(
        id: "sdxl-pixelwave-11", kind: AiModelKind.BaseModel,
        fileName: "pixelwave_11.safetensors",
        url: "https://huggingface.co/Acly/SD-Checkpoints/resolve/main/pixelwave_11.safetensors",
        approximateBytes: 6_940_000_000,
        license: "CreativeML OpenRAIL-M");

    /// <summary>
    /// This asset has Kind Vae, so the model service loads it in place of the checkpoint's own VAE.
    /// ZImageVae is also a Vae asset, but it is stored under a different file name, so the two
    /// never share a cache entry.
    /// </summary>
    public static readonly AiModelAsset SdxlVae = new(
        id: "sdxl-vae-fp16-fix", kind: AiModelKind.Vae,
        fileName: "sdxl.vae.safetensors",
        url: "https://huggingface.co/madebyollin/sdxl-vae-fp16-fix/resolve/main/sdxl.vae.safetensors",
        approximateBytes: 335_000_000,
        license: "MIT");

    /// <summary>
    /// The trigger words "pixel art" given in SdxlProfile belong to this LoRA. They are separate
    /// from the PixArFK tokens used by the SD 1.5 LoRA.
    /// </summary>
    public static readonly AiModelAsset SdxlLora = new(
        id: "sdxl-pixel-art-xl", kind: AiModelKind.StyleLora,
        fileName: "pixel-art-xl.safetensors",
        url: "https://huggingface.co/nerijs/pixel-art-xl/resolve/main/pixel-art-xl.safetensors",
        approximateBytes: 171_000_000,
        license: "CreativeML OpenRAIL-M");

    /// <summary>
    /// SDXL's native side is 1024px, double SD 1.5's 512. That is four times the pixels, so each
    /// step costs more than it does for SD 1.5.
    /// </summary>
    public static readonly AiModelProfile SdxlProfile = new(
        id: "sdxl", displayName: "SDXL PixelWave",
        architecture: AiArchitecture.Sdxl,
        baseModel: SdxlBase, vae: SdxlVae, textEncoder: null, loraModel: SdxlLora,
        loraTriggerWords: "pixel art",
        defaultResolution: 1024,
        defaultStrength: 7f,
        defaultFaithfulness: 1f,
        defaultSteps: 22);

    // Z-Image Turbo, loaded from its component checkpoints: the single-file transformer,
    // Qwen3-4B Instruct as its text encoder, and ae.safetensors as its VAE.
    public static readonly AiModelAsset ZImageBase = new(
        id: "zimage-turbo-q8", kind: AiModelKind.BaseModel,
        fileName: "z_image_turbo-Q8_0.gguf",
        url: "https://huggingface.co/leejet/Z-Image-Turbo-GGUF/resolve/main/z_image_turbo-Q8_0.gguf",
        approximateBytes: 6_577_440_704,
        license: "Apache-2.0");

    /// <summary>
    /// This asset has Kind TextEncoder, so it replaces the text encoder. It is the only such asset,
    /// which makes ZImageProfile the only profile whose Assets holds four entries: base, VAE, text
    /// encoder, LoRA.
    /// </summary>
    public static readonly AiModelAsset ZImageTextEncoder = new(
        id: "zimage-qwen3-4b-q4", kind: AiModelKind.TextEncoder,
        fileName: "Qwen3-4B-Instruct-2507-Q4_K_M.gguf",
        url: "https://huggingface.co/unsloth/Qwen3-4B-Instruct-2507-GGUF/resolve/main/Qwen3-4B-Instruct-2507-Q4_K_M.gguf",
        approximateBytes: 2_497_281_120,
        license: "Apache-2.0");

    // Z-Image's VAE (ae.safetensors), stored under a file name of its own.
    public static readonly AiModelAsset ZImageVae = new(
        id: "zimage-ae", kind: AiModelKind.Vae,
        fileName: "zimage.ae.safetensors",
        url: "https://huggingface.co/Comfy-Org/z_image_turbo/resolve/main/split_files/vae/ae.safetensors",
        approximateBytes: 335_304_388,
        license: "Apache-2.0");

    /// <summary>
    /// The trigger phrase for this LoRA is a full sentence, "Pixel art style.", with the capital
    /// and the full stop.
    /// </summary>
    public static readonly AiModelAsset ZImagePixelLora = new(
        id: "zimage-pixel-art-style", kind: AiModelKind.StyleLora,
        fileName: "pixel_art_style_z_image_turbo.safetensors",
        url: "https://huggingface.co/tarn59/pixel_art_style_lora_z_image_turbo/resolve/main/pixel_art_style_z_image_turbo.safetensors",
        approximateBytes: 170_128_328,
        license: "Apache-2.0");

    /// <summary>
    /// Z-Image Turbo runs at 8 steps, against 22 for the other presets. Strength 1 and faithfulness
    /// 1 are the values this preset is designed to use.
    /// </summary>
    public static readonly AiModelProfile ZImageProfile = new(
        id: "zimage", displayName: "Z-IMAGE TURBO",
        architecture: AiArchitecture.ZImage,
        baseModel: ZImageBase, vae: ZImageVae, textEncoder: ZImageTextEncoder,
        loraModel: ZImagePixelLora,
        loraTriggerWords: "Pixel art style.",
        defaultResolution: 1024,
        defaultStrength: 1f,
        defaultFaithfulness: 1f,
        defaultSteps: 8);

    /// <summary>The presets, with SD 1.5 first -- the app's default.</summary>
    public static readonly IReadOnlyList<AiModelProfile> Profiles =
        [Sd15Profile, SdxlProfile, ZImageProfile];

    /// <summary>Finds a profile by id, falling back to the default rather than leaving nothing running.</summary>
    public static AiModelProfile ProfileById(string id) =>
        Profiles.FirstOrDefault(p => p.Id == id) ?? Sd15Profile;

    /// <summary>
    /// Base models the user can pick between.
    ///
    /// The compact/quality distinction is the quantization, not the model.
    /// </summary>
    public static readonly IReadOnlyList<AiModelAsset> BaseModels =
        [BaseCompact, BaseQuality];

    /// <summary>
    /// Every bundled SD 1.5 model in install order: the base models first, then the LoRA.
    /// </summary>
    public static readonly IReadOnlyList<AiModelAsset> All =
        [BaseCompact, BaseQuality, PixelArtLora];

    /// <summary>
    /// Tokens that switch PixelArtRedmond 1.5's pixel-art response on.
    /// </summary>
    public const string LoraTriggerWords =
        "pixel art, PixArFK";
}
