/*
 * Draws a scaled copy of the attached canvas's composite over a checkerboard, centred and
 * letterboxed in the control, and outlines the part of the document the canvas currently shows.
 * Attach subscribes to the canvas's ViewChanged so the outline repaints when the view moves, but
 * the pixels only change when Sync copies a new composite. A press captures the pointer and
 * recentres the canvas, and moves keep recentring it until release.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Pixelizer.Desktop.Theming;

namespace Pixelizer.Desktop.Editor;

/// <summary>
/// The whole document in small, with the editor canvas's visible part outlined. Clicking or
/// dragging centres the canvas on that point.
/// </summary>
public sealed class MinimapControl : Control
{
    private EditorCanvas? _canvas;
    private WriteableBitmap? _bitmap;
    private int _width, _height;
    private bool _dragging;

    public MinimapControl()
    {
        ClipToBounds = true;
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    public void Attach(EditorCanvas canvas)
    {
        // Unsubscribes from the previous canvas so it no longer repaints this control after a
        // reattach.
        if (_canvas != null) _canvas.ViewChanged -= InvalidateVisual;
        _canvas = canvas;
        canvas.ViewChanged += InvalidateVisual;
        Sync();
    }

    /// <summary>Copies the canvas's current composite.</summary>
    public void Sync()
    {
        // A missing document or composite, or a composite whose length isn't width × height, skips
        // the copy and keeps the previous bitmap.
        if (_canvas?.Document is not { } doc || _canvas.CompositePixels is not { } pixels
            || pixels.Length != doc.Width * doc.Height) return;
        bool resized = doc.Width != _width || doc.Height != _height;
        _width = doc.Width;
        _height = doc.Height;
        _bitmap = PixelBitmaps.Write(_bitmap, pixels, _width, _height);
        // Only a size change needs a new measure, since MeasureOverride's height follows the
        // document's aspect ratio.
        if (resized) InvalidateMeasure();
        InvalidateVisual();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        double w = double.IsInfinity(availableSize.Width) ? 160 : availableSize.Width;
        // Width 160 and a 64×32 document give height 80; a 32×64 document gives 320, capped to
        // 160.
        double h = _width > 0 ? Math.Min(160, w * _height / _width) : 120;
        if (!double.IsInfinity(availableSize.Height)) h = Math.Min(h, availableSize.Height);
        return new Size(w, h);
    }

    private Rect ImageRect()
    {
        if (_width <= 0 || _height <= 0) return default;
        // A 100×50 control with a 32×32 document gives scale 50/32, so a 50×50 image at x 25.
        double scale = Math.Min(Bounds.Width / _width, Bounds.Height / _height);
        double w = _width * scale, h = _height * scale;
        return new Rect((Bounds.Width - w) / 2, (Bounds.Height - h) / 2, w, h);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // A transparent fill makes the whole control hit-testable, not only the painted parts.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        if (_bitmap is null || _canvas is null) return;
        var rect = ImageRect();
        context.FillRectangle(PixelBitmaps.Checker, rect);
        // Nearest-neighbour scaling keeps enlarged pixels sharp.
        using (context.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = BitmapInterpolationMode.None }))
            context.DrawImage(_bitmap, new Rect(0, 0, _width, _height), rect);

        double scale = rect.Width / _width;
        var view = _canvas.VisibleDocRect.Intersect(new Rect(0, 0, _width, _height));
        if (view.Width > 0 && view.Height > 0)
            context.DrawRectangle(new Pen(new SolidColorBrush(FleckTheme.Danger), 1.5),
                new Rect(rect.X + view.X * scale, rect.Y + view.Y * scale, view.Width * scale, view.Height * scale));
    }

    private void CenterCanvasAt(Point p)
    {
        var rect = ImageRect();
        if (_canvas is null || rect.Width <= 0) return;
        double scale = rect.Width / _width;
        // Inverts Render's mapping to turn a control point into document coordinates.
        _canvas.CenterViewOn((p.X - rect.X) / scale, (p.Y - rect.Y) / scale);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        _dragging = true;
        // Capture keeps move events arriving while the drag leaves the control.
        e.Pointer.Capture(this);
        CenterCanvasAt(e.GetPosition(this));
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_dragging) CenterCanvasAt(e.GetPosition(this));
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _dragging = false;
        e.Pointer.Capture(null);
    }
}
