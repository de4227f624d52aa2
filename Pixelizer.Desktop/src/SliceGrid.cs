using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Pixelizer.Desktop.Theming;

namespace Pixelizer.Desktop;

/// <summary>
/// Overlays cell-boundary lines on top of the displayed image to show how
/// the canvas will be sliced. Pure layout/drawing — it has no knowledge of
/// the data model beyond the dimensions handed to it.
///
/// Expects to be placed in the same panel as the <see cref="Image"/> it
/// overlays, with matching bounds, so it can reproduce the image's own
/// aspect-fit layout when mapping pixel coordinates to screen coordinates.
/// </summary>
internal sealed class SliceGrid : Control
{
    /// <summary>Source image width in pixels. Zero disables the overlay.</summary>
    public int ImageWidth { get; init; }

    /// <summary>Source image height in pixels.</summary>
    public int ImageHeight { get; init; }

    /// <summary>Width of one slice cell, in source pixels.</summary>
    public int CellWidth { get; init; }

    /// <summary>Height of one slice cell, in source pixels.</summary>
    public int CellHeight { get; init; }

    /// <inheritdoc />
    public override void Render(DrawingContext context)
    {
        base.Render(context);

        // Also keeps the division in the loop bounds from dividing by zero.
        if (ImageWidth <= 0 || ImageHeight <= 0 || CellWidth <= 0 || CellHeight <= 0)
            return;

        // Match the image's aspect-fit layout so the grid lines up exactly
        // with the displayed pixels: scale to fit within bounds, centered.
        double scale = Math.Min(Bounds.Width / ImageWidth, Bounds.Height / ImageHeight);
        // Zero-sized bounds give a scale of zero, and there is nothing to draw.
        if (scale <= 0)
            return;

        double dispW = ImageWidth * scale;
        double dispH = ImageHeight * scale;
        double originX = (Bounds.Width - dispW) / 2;
        double originY = (Bounds.Height - dispH) / 2;

        var outer = new Pen(
            new SolidColorBrush(FleckTheme.Paper, 0.7),
            2);
        var inner = new Pen(
            new SolidColorBrush(FleckTheme.Ink, 0.9),
            1);

        // The wide translucent Paper pen is drawn first and the Ink pen over it, so each line
        // shows a light halo and stays visible on both dark and light pixels.
        foreach (var pen in new[] { outer, inner })
        {
            // Integer division counts only whole cells; a partial cell left at the right edge gets
            // no closing line. For example, a 100px width with 30px cells draws lines at 0, 30, 60
            // and 90.
            for (int gx = 0; gx <= ImageWidth / CellWidth; gx++)
            {
                // Rounding to a whole device-independent pixel and adding 0.5 centres the 1px
                // inner line on a pixel row, so it stays sharp instead of blurring across two.
                // Outer and inner pens share this position.
                double x = Math.Round(originX + gx * CellWidth * scale) + 0.5;
                context.DrawLine(pen, new Point(x, originY), new Point(x, originY + dispH));
            }

            for (int gy = 0; gy <= ImageHeight / CellHeight; gy++)
            {
                double y = Math.Round(originY + gy * CellHeight * scale) + 0.5;
                context.DrawLine(pen, new Point(originX, y), new Point(originX + dispW, y));
            }
        }
    }
}
