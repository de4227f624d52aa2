namespace Pixelizer.Ai;

/// <summary>
/// Options for turning free-colour AI art into pixel art. Unlike the mathematical pipeline there
/// is no reference image to read the grid or palette from, so the target is explicit.
/// </summary>
public sealed class GeneratedPixelizeOptions
{
    /// <summary>Square shortcut for setting both target dimensions at once.</summary>
    public int TargetSize
    {
        // Setting this writes the same value to both fields. There is no getter, so a non-square
        // target has to be read back through TargetWidth and TargetHeight; for example, setting 32
        // gives a 32x32 grid.
        set => TargetWidth = TargetHeight = value;
    }

    /// <summary>Width of the output grid in pixels.</summary>
    public int TargetWidth { get; set; } = 64;

    /// <summary>Height of the output grid in pixels.</summary>
    public int TargetHeight { get; set; } = 64;

    /// <summary>Produce a true-alpha result by keying out the background.</summary>
    public bool TransparentBackground { get; set; }

    /// <summary>Background colour tolerance used when keying it out.</summary>
    public double BackgroundTolerance { get; set; } = 14;

    /// <summary>A grid already known for the source, or <c>null</c> when there is none.</summary>
    public PixelGrid? KnownGrid { get; set; }

    /// <summary>
    /// Crop to the subject before resampling. Generated sprites put the subject in the middle with
    /// margin around it; cropping it to its own bounding box gives the resolution to the subject
    /// instead of to empty space.
    /// </summary>
    public bool AutoCrop { get; set; } = true;

    /// <summary>Margin kept around the crop, as a fraction of its size.</summary>
    public double CropPadding { get; set; } = 0.06;

    /// <summary>Use k-centroid downscaling, so each output pixel comes from cells of a dominant colour.</summary>
    public bool UseKCentroid { get; set; } = true;

    /// <summary>Snap the result to the pixel grid.</summary>
    public bool SnapToGrid { get; set; } = true;

    /// <summary>
    /// Single-pixel specks swallowed into their dominant neighbour.
    /// </summary>
    public bool Despeckle { get; set; } = true;

    /// <summary>
    /// Bilateral symmetry detection and repair: mirror-image sprites are common and the effect is
    /// subtle but real.
    /// </summary>
    public bool Symmetrize { get; set; } = true;

    /// <summary>
    /// Light outline enforcement, so outlines and detail lines survive small grids.
    /// </summary>
    public bool EnforceOutline { get; set; } = true;

    /// <summary>Dither strength, 0..1.</summary>
    public float DitherStrength { get; set; } = 0.5f;

    /// <summary>Apply dithering.</summary>
    public bool Dither { get; set; } = false;
}
