/*
 * Converts ImageSharp RGBA images to Avalonia bitmaps through an in-memory PNG and builds a tiled
 * gray noise brush from them. ApplyNoise uses that brush as paper grain on an overlay border. Its
 * update action reads AppSettings.ShowGrain, sets the overlay's visibility and background, then
 * rebuilds an opacity mask with the excluded visuals cut out. The action runs once, stays
 * subscribed to AppSettings.Changed until the overlay leaves the visual tree, and the mask is
 * rebuilt again after every layout pass.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using Avalonia.Controls;
using Pixelizer.Desktop.I18n;
using Point = Avalonia.Point;

namespace Pixelizer.Desktop;

/// <summary>
/// Бренд-ассеты: перевод изображений в Avalonia-битмапы и оверлей бумажного зерна.
/// </summary>
internal static class FleckAssets
{
    public static Bitmap ToBitmap(Image<Rgba32> image)
    {
        using var ms = new MemoryStream();
        image.Save(ms, new PngEncoder());
        // Save leaves the stream positioned at its end, so it must be rewound or the Bitmap would
        // read nothing.
        ms.Position = 0;
        return new Bitmap(ms);
    }

    /// <summary>
    /// Бесшовная плитка ахроматического шума.
    /// </summary>
    public static IBrush CreateNoiseBrush()
    {
        // The fixed seed makes every call produce the same tile, so rebuilding the brush on each
        // settings change does not shift the grain.
        Random rng = new(7);
        const int tileSize = 140;
        using Image<Rgba32> image = new(tileSize, tileSize);
        for (int y = 0; y < tileSize; y++)
        {
            for (int x = 0; x < tileSize; x++)
            {
                // Next(256) returns 0 through 255, so the byte cast never wraps.
                byte gray = (byte)rng.Next(256);
                image[x, y] = new Rgba32(gray, gray, gray, 255);
            }
        }

        // An absolute 140×140 destination repeats the tile at its pixel size instead of stretching
        // one copy over the overlay.
        return new ImageBrush(ToBitmap(image))
        {
            TileMode = TileMode.Tile,
            Stretch = Stretch.None,
            DestinationRect = new RelativeRect(0, 0, tileSize, tileSize, RelativeUnit.Absolute),
        };
    }

    /// <summary>
    /// Накладывает зерно на оверлей: `excludeFrom` вычитаются из OpacityMask в координатах
    /// самого оверлея. Возвращает действие, которое заново применяет настройки зерна.
    /// </summary>
    public static Action ApplyNoise(Border overlay, params Visual[] excludeFrom)
    {
        Action update = () =>
        {
            overlay.IsVisible = AppSettings.ShowGrain;
            overlay.Background = AppSettings.ShowGrain ? CreateNoiseBrush() : null;
            ApplyMask();
        };

        void ApplyMask()
        {
            // Before the first layout pass the bounds are zero, so the mask is left as it is until
            // LayoutUpdated calls again; with no exclusions the mask is never set.
            if (excludeFrom.Length == 0 || overlay.Bounds.Width <= 0 || overlay.Bounds.Height <= 0)
            {
                return;
            }

            Geometry mask = new RectangleGeometry(new Rect(overlay.Bounds.Size));
            foreach (Visual target in excludeFrom)
            {
                if (!target.IsVisible || target.Bounds.Width <= 0 || target.Bounds.Height <= 0)
                {
                    continue;
                }

                // Returns null when the target and the overlay share no visual ancestor, so that
                // target is skipped.
                Point? origin = target.TranslatePoint(new Point(0, 0), overlay);
                if (origin is null)
                {
                    continue;
                }

                Rect rect = new(origin.Value, target.Bounds.Size);
                // Each target wraps the previous geometry, so two targets give
                // Exclude(Exclude(full, r1), r2).
                mask = new CombinedGeometry(GeometryCombineMode.Exclude, mask, new RectangleGeometry(rect));
            }

            // OpacityMask принимает кисть — геометрия заворачивается в DrawingBrush.
            overlay.OpacityMask = new DrawingBrush(new GeometryDrawing { Geometry = mask, Brush = Brushes.White });
        }

        update();
        AppSettings.Changed += update;
        // Unsubscribing here stops the static event from holding a reference to the overlay after
        // it is removed.
        overlay.DetachedFromVisualTree += (_, _) => AppSettings.Changed -= update;

        // Границы исключений меняются вместе с раскладкой — маска пересчитывается
        // после каждого прохода layout.
        overlay.LayoutUpdated += (_, _) => ApplyMask();
        return update;
    }
}
