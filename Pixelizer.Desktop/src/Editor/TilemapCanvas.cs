/*
 * The canvas composites a TileMap into a reusable pixel buffer and bitmap on Refresh, then draws
 * it under a zoom factor and a screen offset, with screen = offset + mapPixel × zoom. CellAt,
 * ZoomAround, the grid and the ghost all rely on that one mapping. A press either starts a pan
 * (middle button, or left with SpacePan) or a stroke. A stroke raises CellPressed, then
 * CellDragged once per new cell, then CellReleased, which also fires when the capture is lost.
 * Hover is tracked only over cells inside the map. Owners must call Refresh after changing map
 * contents, because drawing uses the last composite.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Pixelizer.Core.Tiles;
using Pixelizer.Desktop.Theming;

namespace Pixelizer.Desktop.Editor;

/// <summary>
/// The map stage shared by the tile-map and room editors: draws the composite of a
/// <see cref="TileMap"/> zoomed and panned, the tile grid and the brush ghost, and reports pointer
/// input in cell coordinates of the active layer's tile size.
/// </summary>
public sealed class TilemapCanvas : Control
{
    /// <summary>
    /// Ladder used by the wheel and the zoom buttons; FitToView can leave the zoom between two
    /// steps, and NextStep then moves to the nearest step in the chosen direction.
    /// </summary>
    private static readonly double[] ZoomSteps = { 0.25, 0.5, 1, 2, 3, 4, 5, 6, 8, 10, 12, 16, 20, 24, 32, 48, 64 };

    private TileMap? _map;
    private WriteableBitmap? _bitmap;
    private double _zoom = 1;
    private Vector _offset;          // screen position of the map's top-left pixel
    /// <summary>
    /// Set when FitToView runs before layout has given the control a size; OnSizeChanged then
    /// finishes the fit.
    /// </summary>
    private bool _fitPending;
    /// <summary>
    /// Non-null means a pan is in progress; holds the previous pointer position, so each move pans
    /// by the distance since the last one.
    /// </summary>
    private Point? _panFrom;
    private bool _painting;
    /// <summary>
    /// Last cell reported, so CellDragged fires only when the pointer enters a different cell, not
    /// on every move.
    /// </summary>
    private (int X, int Y) _lastCell;
    /// <summary>
    /// Null whenever the pointer is outside the map or the control.
    /// </summary>
    private (int X, int Y)? _hover;
    private WriteableBitmap? _preview;
    /// <summary>
    /// Ghost size in map pixels; Render reads these only while _preview is non-null.
    /// </summary>
    private int _previewW, _previewH;

    public event Action<int, int, PointerPressedEventArgs>? CellPressed;
    public event Action<int, int>? CellDragged;
    public event Action<int, int>? CellReleased;
    public event Action<(int X, int Y)?>? CellHover;
    public event Action? ViewChanged;

    public TilemapCanvas()
    {
        Focusable = true;
        ClipToBounds = true;
    }

    public TileMap? Map
    {
        get => _map;
        set { _map = value; Refresh(); }
    }

    /// <summary>Cell size used for hit-testing, the grid and the brush ghost.</summary>
    public int TileWidth { get; set; } = 16;
    /// <summary>
    /// Not validated; CellAt guards against zero with Math.Max(1, …).
    /// </summary>
    public int TileHeight { get; set; } = 16;

    public bool ShowGrid { get; set; } = true;

    /// <summary>While true (Space held) a left drag pans instead of painting.</summary>
    public bool SpacePan { get; set; }

    /// <summary>
    /// For example a zoom of 0.25 reads as 25 and a fit zoom of 2.94 as 294.
    /// </summary>
    public int ZoomPercent => (int)Math.Round(_zoom * 100);

    /// <summary>The last composite, PixelWidth × PixelHeight, in Rgba32 packed order.</summary>
    public uint[]? CompositePixels { get; private set; }

    /// <summary>Re-composites the map and repaints.</summary>
    public void Refresh()
    {
        // A missing or zero-sized map clears both the buffer and the bitmap, so Render draws no
        // stale image.
        if (_map is null || _map.PixelWidth <= 0 || _map.PixelHeight <= 0)
        {
            CompositePixels = null;
            _bitmap = null;
            InvalidateVisual();
            return;
        }
        int w = _map.PixelWidth, h = _map.PixelHeight;
        // The buffer is kept while the pixel count is unchanged and reallocated only on resize, so
        // callers holding CompositePixels may see it replaced.
        if (CompositePixels is null || CompositePixels.Length != w * h) CompositePixels = new uint[w * h];
        _map.Composite(CompositePixels);
        _bitmap = PixelBitmaps.Write(_bitmap, CompositePixels, w, h);
        InvalidateVisual();
    }

    /// <summary>Brush ghost drawn at the hovered cell; <paramref name="pixels"/> null clears it.</summary>
    public void SetPreview(uint[]? pixels, int width, int height, int cols, int rows)
    {
        // A null buffer or a non-positive size clears the ghost.
        _preview = pixels is null || width <= 0 || height <= 0 ? null : PixelBitmaps.Write(_preview, pixels, width, height);
        _previewW = width;
        _previewH = height;
        InvalidateVisual();
    }

    /// <summary>
    /// Both buttons zoom around the control's centre; the wheel uses the pointer position instead.
    /// </summary>
    public void ZoomIn() => ZoomAround(NextStep(+1), Center);
    public void ZoomOut() => ZoomAround(NextStep(-1), Center);

    /// <summary>Fits the whole map into the view (whole-number zoom when it is at least 1×).</summary>
    public void FitToView()
    {
        if (_map is null) return;
        // Before the first layout Bounds is empty, so the fit is deferred rather than computed
        // with zero size.
        if (Bounds.Width <= 0 || Bounds.Height <= 0) { _fitPending = true; return; }
        _fitPending = false;
        // Leaves a 48 px total margin. Example: an 800×600 view and a 256×128 map give min(752 /
        // 256 = 2.94, 552 / 128 = 4.31) = 2.94, which is floored to 2. Fits below 1× stay
        // fractional, such as 0.6.
        double z = Math.Min((Bounds.Width - 48) / _map.PixelWidth, (Bounds.Height - 48) / _map.PixelHeight);
        if (z >= 1) z = Math.Floor(z);
        // The lower limit 0.05 is below the smallest step, so very large maps can still fit.
        _zoom = Math.Clamp(z, 0.05, ZoomSteps[^1]);
        // Centres the map in both directions; the offset is negative when the map is larger than
        // the view.
        _offset = new Vector((Bounds.Width - _map.PixelWidth * _zoom) / 2, (Bounds.Height - _map.PixelHeight * _zoom) / 2);
        InvalidateVisual();
        ViewChanged?.Invoke();
    }

    public void PanBy(Vector delta)
    {
        _offset += delta;
        InvalidateVisual();
        ViewChanged?.Invoke();
    }

    private Point Center => new(Bounds.Width / 2, Bounds.Height / 2);

    /// <summary>
    /// The 1e-9 tolerance treats a zoom equal to a step as sitting on it: from 2, zooming in gives
    /// 3; from 2.94, in gives 3 and out gives 2. At either end of the ladder the zoom stays put.
    /// </summary>
    private double NextStep(int dir)
    {
        if (dir > 0)
        {
            foreach (double s in ZoomSteps) if (s > _zoom + 1e-9) return s;
            return ZoomSteps[^1];
        }
        for (int i = ZoomSteps.Length - 1; i >= 0; i--) if (ZoomSteps[i] < _zoom - 1e-9) return ZoomSteps[i];
        return ZoomSteps[0];
    }

    private void ZoomAround(double zoom, Point anchor)
    {
        // The map pixel under the anchor stays under it.
        var mapPt = (new Vector(anchor.X, anchor.Y) - _offset) / _zoom;
        _zoom = zoom;
        // Example: anchor x = 100, offset 20, zoom 2 gives map x 40; at zoom 4 the offset becomes
        // 100 − 160 = −60, so map x 40 is still drawn at 100.
        _offset = new Vector(anchor.X, anchor.Y) - mapPt * _zoom;
        InvalidateVisual();
        ViewChanged?.Invoke();
    }

    /// <summary>The cell under a point of this control, at the current zoom and pan.</summary>
    public (int X, int Y) CellAt(Point p)
    {
        // Inverts screen = offset + map × zoom to get map-pixel coordinates.
        double mx = (p.X - _offset.X) / _zoom, my = (p.Y - _offset.Y) / _zoom;
        // Floor rounds negatives down, so points left of or above the map give −1 and not 0.
        // Results can lie outside the map; InMap checks that for hover.
        return ((int)Math.Floor(mx / Math.Max(1, TileWidth)), (int)Math.Floor(my / Math.Max(1, TileHeight)));
    }

    /// <summary>
    /// A cell is inside when its top-left pixel is, so a partial cell at the right or bottom edge
    /// counts.
    /// </summary>
    private bool InMap((int X, int Y) c) =>
        _map is not null && c.X >= 0 && c.Y >= 0
        && c.X * TileWidth < _map.PixelWidth && c.Y * TileHeight < _map.PixelHeight;

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        // Completes a fit that FitToView deferred for lack of a size.
        if (_fitPending) FitToView();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        Focus();
        var props = e.GetCurrentPoint(this).Properties;
        // A pan takes priority, so a press under Space never starts a stroke.
        if (props.IsMiddleButtonPressed || (props.IsLeftButtonPressed && SpacePan))
        {
            _panFrom = e.GetPosition(this);
            e.Pointer.Capture(this);
            e.Handled = true;
            return;
        }
        // Only the left and right buttons paint; which one was used reaches the owner through the
        // event args.
        if (_map is null || (!props.IsLeftButtonPressed && !props.IsRightButtonPressed)) return;
        _painting = true;
        e.Pointer.Capture(this);
        // The pressed cell is not checked against the map bounds, so CellPressed can report cells
        // outside it.
        _lastCell = CellAt(e.GetPosition(this));
        e.Handled = true;
        CellPressed?.Invoke(_lastCell.X, _lastCell.Y, e);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var pos = e.GetPosition(this);
        if (_panFrom is { } from)
        {
            _panFrom = pos;
            PanBy(pos - from);
            return;
        }
        var cell = CellAt(pos);
        (int X, int Y)? hover = InMap(cell) ? cell : null;
        // The hover event and repaint happen only on change, not on every move within one cell.
        if (hover != _hover)
        {
            _hover = hover;
            CellHover?.Invoke(hover);
            InvalidateVisual();
        }
        // Drag cells are not bounds-checked either, so a stroke carried past the edge reports
        // outside cells.
        if (_painting && cell != _lastCell)
        {
            _lastCell = cell;
            CellDragged?.Invoke(cell.X, cell.Y);
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // A release that ends a pan raises no cell event.
        if (_panFrom is not null) { _panFrom = null; e.Pointer.Capture(null); return; }
        if (!_painting) return;
        _painting = false;
        e.Pointer.Capture(null);
        // Reports the last cell the stroke reached, not a fresh hit-test of the release point.
        CellReleased?.Invoke(_lastCell.X, _lastCell.Y);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Drops any pan in progress, since no release will arrive for it.
        _panFrom = null;
        // A stroke cut short (window lost focus) still ends, so its history step is kept.
        if (_painting) { _painting = false; CellReleased?.Invoke(_lastCell.X, _lastCell.Y); }
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        // Leaving the control clears the hover and the outline, which the move handler alone would
        // not do.
        if (_hover is null) return;
        _hover = null;
        CellHover?.Invoke(null);
        InvalidateVisual();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (_map is null) return;
        // Zooms around the pointer; a positive vertical delta steps in, and anything else steps
        // out.
        ZoomAround(NextStep(e.Delta.Y > 0 ? +1 : -1), e.GetPosition(this));
        e.Handled = true;
    }

    public override void Render(DrawingContext context)
    {
        // The transparent fill makes the whole control hit-testable.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        if (_map is null) return;
        var mapRect = new Rect(_offset.X, _offset.Y, _map.PixelWidth * _zoom, _map.PixelHeight * _zoom);
        using (context.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = BitmapInterpolationMode.None }))
        {
            context.FillRectangle(PixelBitmaps.Checker, mapRect);
            if (_bitmap is not null)
                context.DrawImage(_bitmap, new Rect(_bitmap.Size), mapRect);

            // The ghost's top-left sits on the hovered cell and spans its own pixel size, drawn at
            // 60% opacity over the map.
            if (_hover is { } h && _preview is not null)
            {
                var ghost = new Rect(_offset.X + h.X * TileWidth * _zoom, _offset.Y + h.Y * TileHeight * _zoom,
                    _previewW * _zoom, _previewH * _zoom);
                using (context.PushOpacity(0.6))
                    context.DrawImage(_preview, new Rect(_preview.Size), ghost);
            }
        }

        // The grid is hidden once cells shrink below 4 screen pixels; for example 8 px tiles at
        // 0.25× are 2 px wide, so no grid is drawn.
        if (ShowGrid && TileWidth * _zoom >= 4 && TileHeight * _zoom >= 4)
        {
            var pen = new Pen(new SolidColorBrush(Color.FromArgb(60, 0, 0, 0)), 1);
            double stepX = TileWidth * _zoom, stepY = TileHeight * _zoom;
            // Clipping to the visible part of the map keeps the loops from walking offscreen cells
            // on large zooms.
            double left = Math.Max(mapRect.Left, 0), right = Math.Min(mapRect.Right, Bounds.Width);
            double top = Math.Max(mapRect.Top, 0), bottom = Math.Min(mapRect.Bottom, Bounds.Height);
            // Skips lines left of the view and the map's own edge (at least 1). Example:
            // mapRect.Left = −100 and step 32 give ceil(100 / 32) = 4, so the first line is at
            // −100 + 128 = 28.
            int firstCol = (int)Math.Max(1, Math.Ceiling((left - mapRect.Left) / stepX));
            for (double x = mapRect.Left + firstCol * stepX; x < right; x += stepX)
                context.DrawLine(pen, new Point(Math.Round(x) + 0.5, top), new Point(Math.Round(x) + 0.5, bottom));
            int firstRow = (int)Math.Max(1, Math.Ceiling((top - mapRect.Top) / stepY));
            for (double y = mapRect.Top + firstRow * stepY; y < bottom; y += stepY)
                context.DrawLine(pen, new Point(left, Math.Round(y) + 0.5), new Point(right, Math.Round(y) + 0.5));
        }

        if (_hover is { } c)
        {
            // The outline covers whichever is larger, the cell or the ghost, so a multi-tile brush
            // is outlined whole.
            var cellRect = new Rect(_offset.X + c.X * TileWidth * _zoom, _offset.Y + c.Y * TileHeight * _zoom,
                Math.Max(TileWidth, _preview is null ? 0 : _previewW) * _zoom,
                Math.Max(TileHeight, _preview is null ? 0 : _previewH) * _zoom);
            context.DrawRectangle(null, new Pen(Brushes.White, 1), cellRect);
            // A white line inside a black one, 1 px apart, stays visible on any tile colours.
            context.DrawRectangle(null, new Pen(Brushes.Black, 1), cellRect.Inflate(1));
        }
        // The half-pixel inflate puts the 1 px border just outside the map image.
        context.DrawRectangle(null, new Pen(FleckTheme.InkBrush, 1), mapRect.Inflate(0.5));
    }
}
