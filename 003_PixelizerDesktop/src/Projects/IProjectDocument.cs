using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Desktop.Projects;

/// <summary>An open editor of a project file: the project recolours it when its palette changes.</summary>
public interface IProjectDocument
{
    string? ProjectId { get; set; }

    /// <summary>Where the document was saved; null until its first save.</summary>
    string? SavePath { get; }

    void ApplyProjectPalette(FleckPalette palette);
    Image<Rgba32>? RenderThumbnail();
}
