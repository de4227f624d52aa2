/*
 * The picker draws a tileset atlas at a width-derived scale, with a faint grid and a two-tone
 * outline around the selected block of tiles. Setting Tileset copies the atlas into a bitmap and
 * remeasures. A left press anchors a tile and captures the pointer, moves stretch the selection
 * between the anchor and the tile under the pointer, and release reports the final block. The _sel
 * field is shared by the pointer handlers, SelectRegion and Render. Outside code can call
 * SelectRegion to mirror a selection without raising RegionSelected.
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
/// Shows a tileset atlas scaled to the available width with its tile grid; a click selects one
/// tile and a drag selects a rectangle of tiles. Serves the tile-map editor, the room editor and
/// the sprite editor's tile strip.
/// </summary>
public sealed class TilePicker : Control
{
    private Tileset? _tileset;
    private Bitmap? _bitmap;
    /// <summary>
    /// Counts are always at least 1, because SelectRegion clamps them; column and row are not
    /// clamped.
    /// </summary>
    private (int Col, int Row, int Cols, int Rows) _sel = (0, 0, 1, 1);
    /// <summary>
    /// Non-null only between a press and its release or capture loss; it holds the tile where the
    /// drag began.
    /// </summary>
    private (int Col, int Row)? _anchor;

    /// <summary>(col, row, cols, rows) of the picked region, on click and at the end of a drag.</summary>
    public event Action<int, int, int, int>? RegionSelected;

    public TilePicker()
    {
        ClipToBounds = true;
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    /// <summary>Setting it (even to the same tileset) re-reads the atlas pixels.</summary>
    public Tileset? Tileset
    {
        get => _tileset;
        set
        {
            _tileset = value;
            // The bitmap is a one-off copy of the atlas, so later in-place pixel edits show only
            // after the property is set again.
            _bitmap = value is null ? null : FleckAssets.ToBitmap(value.Atlas);
            // Desired size depends on the atlas dimensions, so a new tileset needs a new measure
            // as well as a repaint.
            InvalidateMeasure();
            InvalidateVisual();
        }
    }

    public void SelectRegion(int col, int row, int cols, int rows)
    {
        _sel = (col, row, Math.Max(1, cols), Math.Max(1, rows));
        InvalidateVisual();
    }

    /// <summary>
    /// Scale fits the atlas to the width, capped at 6; for example a 128 px atlas in 400 px gives
    /// 3.125, and in 1000 px gives 6. An unbounded or zero width gives 2, and no tileset gives 1.
    /// </summary>
    private double ScaleFor(double width) =>
        _tileset is null ? 1 : double.IsInfinity(width) || width <= 0 ? 2 : Math.Min(6, width / _tileset.Atlas.Width);

    protected override Size MeasureOverride(Size availableSize)
    {
        // Without a tileset the control asks for zero width and a 24 px placeholder height.
        if (_tileset is null) return new Size(0, 24);
        double scale = ScaleFor(availableSize.Width);
        return new Size(_tileset.Atlas.Width * scale, _tileset.Atlas.Height * scale);
    }

    /// <summary>
    /// Uses the arranged width, while measuring used the available width, so hit-testing and
    /// drawing follow the final layout.
    /// </summary>
    private double Scale => ScaleFor(Bounds.Width);

    /// <summary>The tile under a point of this control, clamped to the tileset's grid.</summary>
    public (int Col, int Row) TileAt(Point p)
    {
        // Needs a non-null tileset; both pointer callers check for one first.
        var ts = _tileset!;
        double s = Scale;
        // Example: scale 2, offset 0, 16 px tiles with 1 px separation; x = 70 gives 35 / 17 =
        // 2.06, so column 2. A point in a separation gap counts as the tile before it.
        int col = (int)Math.Floor((p.X / s - ts.OffsetX) / (ts.TileWidth + ts.SeparationX));
        int row = (int)Math.Floor((p.Y / s - ts.OffsetY) / (ts.TileHeight + ts.SeparationY));
        // Clamping maps captured points outside the control to edge tiles; Math.Max(0, …) keeps
        // the range valid when the grid has no columns or rows.
        return (Math.Clamp(col, 0, Math.Max(0, ts.Columns - 1)), Math.Clamp(row, 0, Math.Max(0, ts.Rows - 1)));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (_tileset is null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        var t = TileAt(e.GetPosition(this));
        _anchor = t;
        // Capture keeps moves and the release coming here even after the pointer leaves the
        // control.
        e.Pointer.Capture(this);
        e.Handled = true;
        SelectRegion(t.Col, t.Row, 1, 1);
        // A plain click therefore raises RegionSelected twice, once here with 1×1 and once on
        // release.
        RegionSelected?.Invoke(t.Col, t.Row, 1, 1);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_anchor is not { } a || _tileset is null) return;
        var t = TileAt(e.GetPosition(this));
        // Normalises the drag to a top-left corner plus a size: anchor (5,2) and pointer (3,4)
        // give column 3, row 2, 3×3 tiles. Moves repaint but raise no event.
        SelectRegion(Math.Min(a.Col, t.Col), Math.Min(a.Row, t.Row),
            Math.Abs(t.Col - a.Col) + 1, Math.Abs(t.Row - a.Row) + 1);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_anchor is null) return;
        _anchor = null;
        e.Pointer.Capture(null);
        RegionSelected?.Invoke(_sel.Col, _sel.Row, _sel.Cols, _sel.Rows);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // A lost capture ends the drag silently; the selection already drawn stays, but no final
        // RegionSelected is raised.
        _anchor = null;
    }

    public override void Render(DrawingContext context)
    {
        // The transparent fill makes the whole bounds hit-testable, not only the drawn atlas.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        if (_tileset is not { } ts || _bitmap is null) return;
        double s = Scale;
        var dest = new Rect(0, 0, ts.Atlas.Width * s, ts.Atlas.Height * s);
        // Nearest-neighbour sampling keeps the atlas pixels hard-edged at any scale.
        using (context.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = BitmapInterpolationMode.None }))
        {
            context.FillRectangle(PixelBitmaps.Checker, dest);
            context.DrawImage(_bitmap, new Rect(_bitmap.Size), dest);
        }

        var gridPen = new Pen(new SolidColorBrush(Color.FromArgb(50, 0, 0, 0)), 1);
        // Only interior lines are drawn, from 1; the + 0.5 centres a 1 px line on a device pixel
        // so it stays crisp.
        for (int c = 1; c < ts.Columns; c++)
        {
            double x = Math.Round((ts.OffsetX + c * (ts.TileWidth + ts.SeparationX)) * s) + 0.5;
            context.DrawLine(gridPen, new Point(x, 0), new Point(x, dest.Height));
        }
        for (int r = 1; r < ts.Rows; r++)
        {
            double y = Math.Round((ts.OffsetY + r * (ts.TileHeight + ts.SeparationY)) * s) + 0.5;
            context.DrawLine(gridPen, new Point(0, y), new Point(dest.Width, y));
        }

        // Position of the selection's top-left tile, from its linear index row × Columns + column.
        var (x0, y0, _, _) = ts.SourceRect(_sel.Row * ts.Columns + _sel.Col);
        // The size spans the tiles plus the gaps between them, without a trailing gap: 3 tiles of
        // 16 px with 1 px separation give 3 × 17 − 1 = 50.
        var sel = new Rect(x0 * s, y0 * s,
            (_sel.Cols * (ts.TileWidth + ts.SeparationX) - ts.SeparationX) * s,
            (_sel.Rows * (ts.TileHeight + ts.SeparationY) - ts.SeparationY) * s);
        // A thick ink stroke under a thin white one on the same rectangle keeps the outline
        // visible on both light and dark tiles.
        context.DrawRectangle(null, new Pen(FleckTheme.InkBrush, 3), sel.Deflate(1.5));
        context.DrawRectangle(null, new Pen(Brushes.White, 1), sel.Deflate(1.5));
    }
}
