using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Ai;

/// <summary>
/// A backend that renders a sprite from a prompt (and optionally a reference image).
/// </summary>
public interface ISpriteGenerator : IDisposable
{
    /// <summary>True when the files the generator needs are present.</summary>
    bool IsReady { get; }

    Task<Image<Rgba32>> GenerateAsync(
        SpriteGenRequest request,
        IProgress<GenerationProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
