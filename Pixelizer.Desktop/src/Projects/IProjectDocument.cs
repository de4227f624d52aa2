using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Desktop.Projects;

/// <summary>An open editor of a project file: the project recolours it when its palette changes.</summary>
public interface IProjectDocument
{
    string? ProjectId { get; set; }

    /// <summary>Where the document was saved; null until its first save.</summary>
    string? SavePath { get; }

    /// <summary>Moves the art onto <paramref name="palette"/>; given the palette it replaces, slot by slot as a repaint does.</summary>
    void ApplyProjectPalette(FleckPalette palette, FleckPalette? from = null);

    /// <summary>Reads the document again from <see cref="SavePath"/> (its file was restored).</summary>
    void ReloadFromDisk();
    Image<Rgba32>? RenderThumbnail();
}
