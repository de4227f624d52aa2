using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Core;

/// <summary>All settings of one pixelization.</summary>
public class PixelizeOptions
{
    /// <summary>When true, tuned for line art / drawings; when false, tuned for photos.</summary>
    public bool Drawing { get; set; }

    /// <summary>Grid factor of the pixelization.</summary>
    public int Pixelization { get; set; } = 3;

    /// <summary>Keep fine detail when pixelizing.</summary>
    public bool PreserveDetail { get; set; } = true;

    /// <summary>Snap image colors to a palette.</summary>
    public bool EnablePalette { get; set; } = true;

    /// <summary>Use the alternate paletting method.</summary>
    public bool AlternatePaletting { get; set; } = true;

    /// <summary>Remove stray artifact cells after pixelizing.</summary>
    public bool EnableAntiArtifacts { get; set; }

    /// <summary>Depth of the anti-artifact filter.</summary>
    public int AntiArtifactsDepth { get; set; } = 5;

    /// <summary>Number of anti-artifact passes.</summary>
    public int AntiArtifactsPasses { get; set; } = 2;

    /// <summary>Shade colors with a gradient.</summary>
    public bool EnableGradient { get; set; } = true;

    /// <summary>Use the alternate gradient method.</summary>
    public bool UseAlternateGradient { get; set; } = true;

    /// <summary>Strength of the gradient dithering (0 … 1).</summary>
    public float DitherStrength { get; set; } = 0.5f;

    /// <summary>Follow the luminance change from left to right.</summary>
    public bool EnableHorizontalGradient { get; set; } = true;

    /// <summary>Follow the luminance change from top to bottom.</summary>
    public bool EnableVerticalGradient { get; set; } = true;

    /// <summary>Dither by spreading each tone's rounding error across its neighbours.</summary>
    public bool UseErrorDiffusion { get; set; }

    /// <summary>Damage amount. 0 = off.</summary>
    public int Damaged { get; set; }

    /// <summary>Smoothing amount. 0 = off.</summary>
    public int Smoothing { get; set; }

    /// <summary>Brightness factor (1.0 = unchanged).</summary>
    public float Brightness { get; set; } = 1f;

    /// <summary>Contrast factor (1.0 = unchanged).</summary>
    public float Contrast { get; set; } = 1f;

    /// <summary>
    /// Undo the downscaling after pixelizing: each pixel becomes a
    /// constant-color block at the original size again.
    /// </summary>
    public bool ScaleToOriginalSize { get; set; } = true;

    /// <summary>Specks amount. 0 = off.</summary>
    public int Specks { get; set; }
}
