using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Pixelizer.Desktop.I18n;
using Pixelizer.Desktop.Projects;

namespace Pixelizer.Desktop.Editor;

public partial class SpriteEditorView : UserControl, IFleckTabView, IUnsavedChangesTab, IProjectDocument
{
    private void OnCellPressed(int x, int y, PointerPressedEventArgs e)
    {
        // While the dither overlay is shown, the canvas takes no input.
        if (DitherOverlay.IsVisible) return;
        HideSelectionMenu();
        // The right button paints and picks with the secondary color slot, so this flag is read by
        // several tool branches below.
        bool right = e.GetCurrentPoint(EdCanvas).Properties.IsRightButtonPressed;

        // Right-button rotation handles: while Select or Move is active, a
        // right-press inside the selection arms a rotate drag, or opens the
        // selection menu if the button is released without dragging.
        if (right
            && _tool is Tool.Select or Tool.Move
            && EdCanvas.Selection is { } sel
            && x >= sel.X && x < sel.X + sel.Width
            && y >= sel.Y && y < sel.Y + sel.Height)
        {
            // Only the pending flag is set here. The pixels are not lifted until the pointer
            // passes the dead zone, so a plain right click leaves the layer untouched.
            _rotatePending = true;
            _rotating = false;
            _rotatePressView = e.GetPosition(EdCanvas);
            _rotateMenuPos = e.GetPosition(CanvasStage);
            // The region is fixed at press time. Later selection changes during the drag do not
            // move the pivot or the lifted area.
            _rotateRegion = sel;
            return;
        }

        switch (_tool)
        {
            case Tool.Dropper:
            {
                uint picked = _doc.GetVisiblePixel(x, y);
                // A fully transparent sample leaves both color slots and the active slot
                // unchanged.
                if (picked >> 24 != 0)
                {
                    if (right)
                    {
                        // The stored color is always forced opaque, and the sampled alpha is kept
                        // separately. For example, 0x80112233 gives color 0xFF112233 and alpha
                        // 0x80.
                        _color2 = picked | 0xFF000000u;
                        _alpha2 = (byte)(picked >> 24);
                    }
                    else
                    {
                        _color = picked | 0xFF000000u;
                        _alpha = (byte)(picked >> 24);
                        // A picked color is a fresh draw: drop the palette
                        // selection when the sampled hue isn't a palette entry,
                        // so the leftover selection can't reassert an old slot.
                        _palSelected = _palColors.FindIndex(c =>
                            ((c ^ picked) & 0x00FFFFFFu) == 0);
                    }
                    SetActiveSlot(right);
                }
                break;
            }
            case Tool.Bucket:
                // A fill outside the document adds nothing to the undo history.
                if (!_doc.InBounds(x, y)) break;
                _doc.FloodFill(_doc.ActiveLayer, x, y,
                    DrawColorFor(right), EdCanvas.Selection);
                PushHistory();
                RefreshAll();
                break;
            case Tool.Select:
                _stroking = true;
                _anchor = ClampToCanvas(x, y);
                UpdateSelection(_anchor, _anchor);
                break;
            case Tool.Move:
                BeginMove(x, y);
                break;
            case Tool.Text:
                _textAnchor = (x, y);
                TextOverlay.IsVisible = true;
                TextToolBox.Text = "";
                TextToolBox.Focus();
                break;
            case Tool.Blur:
                _stroking = true;
                _lastCell = (x, y);
                BlurStamp(x, y);
                RefreshAll();
                break;
            case Tool.Line:
            case Tool.Rect:
            case Tool.Ellipse:
            case Tool.Dither:
                _stroking = true;
                _strokeColor = DrawColorFor(right);
                _anchor = (x, y);
                // Shape tools preview by re-rasterizing the whole drag each
                // move, so they sit on top of the finished document instead
                // of growing the undo stack per mouse event.
                _layerBackup = _doc.ActiveLayer.CloneData();
                // The press itself draws the zero-length shape, so a click without a drag still
                // leaves a mark for Line, Rect and Ellipse.
                PlotShape(_anchor, _anchor);
                RefreshAll();
                break;
            default: // Pencil, Eraser
                _stroking = true;
                // Eraser paints color 0, so it goes through the same mirror and selection mask as
                // the pencil.
                _strokeColor = _tool == Tool.Eraser ? 0u : DrawColorFor(right);
                _lastCell = (x, y);

                // Pixel-perfect pencil: keep the full raw hull of this
                // stroke (snapshot taken once, before the first cell) so
                // each move can drop the elbow cells of a diagonal corner.
                if (_tool == Tool.Pencil && _pixelPerfect)
                {
                    // The snapshot must be taken before the first PlotBrush. Each replay restores
                    // it and redraws from this press cell.
                    _strokeBackup = _doc.ActiveLayer.CloneData();
                    _strokeRaw.Clear();
                    _strokeRaw.Add((x, y));
                }

                PlotBrush(x, y, _strokeColor);
                RefreshAll();
                break;
        }
    }

    private void OnCellDragged(int x, int y)
    {
        // Move keeps dragging while its buffer is live, even though BeginMove never sets
        // _stroking.
        if (!_stroking && _moveBuffer is null) return;

        switch (_tool)
        {
            case Tool.Pencil when _pixelPerfect && _strokeBackup is not null:
                // Under pixel-perfect the just-plotted elbow cell may not
                // be a keeper, so the snapshot is restored and the whole
                // raw path replayed through the offline filter instead.
                AppendStrokeCells(_lastCell, (x, y));
                _lastCell = (x, y);
                // The full redraw on every move costs time proportional to the stroke length. In
                // return, an elbow dropped late is also erased from the layer.
                ReplayPixelPerfectStroke();
                RefreshAll();
                break;
            case Tool.Pencil:
            case Tool.Eraser:
                PlotLine(_lastCell.X, _lastCell.Y, x, y, _strokeColor);
                _lastCell = (x, y);
                RefreshAll();
                break;
            case Tool.Blur:
                BlurLine(_lastCell.X, _lastCell.Y, x, y);
                _lastCell = (x, y);
                RefreshAll();
                break;
            case Tool.Line:
            case Tool.Rect:
            case Tool.Ellipse:
            case Tool.Dither:
                // Re-rasterize the shape from the drag-start snapshot.
                _doc.ActiveLayer.CopyFrom(_layerBackup!);
                PlotShape(_anchor, (x, y));
                RefreshAll();
                break;
            case Tool.Select:
                UpdateSelection(_anchor, ClampToCanvas(x, y));
                break;
            case Tool.Move:
                UpdateMove(x, y);
                break;
        }
    }

    private void OnCellReleased(int x, int y)
    {
        // A pending rotate gesture takes the release ahead of the active tool, whatever that tool
        // is.
        if (_rotatePending)
        {
            // A click without a drag (never entered _rotating) opens the
            // selection menu instead.
            bool wasRotating = _rotating;
            _rotatePending = false;
            _rotating = false;
            _rotateBase = null;
            _rotateBuffer = null;
            if (wasRotating)
            {
                PushHistory();
                // The angle is in radians, relative to the press direction, and is shown here
                // rounded to whole degrees.
                FlashHint(Localizer.T("EdRotatedBy", (int)Math.Round(_rotateLastAngle * 180d / Math.PI)));
            }
            else
            {
                ShowSelectionMenuAt(_rotateMenuPos);
            }
            return;
        }

        switch (_tool)
        {
            case Tool.Pencil:
            case Tool.Eraser:
            case Tool.Line:
            case Tool.Rect:
            case Tool.Ellipse:
            case Tool.Dither:
            case Tool.Blur:
                if (_stroking) PushHistory();
                break;
            case Tool.Select:
                // Only a 1×1 selection released on its own anchor counts as a bare click. Any drag
                // keeps the selection.
                if (_stroking
                    && EdCanvas.Selection is { Width: <= 1, Height: <= 1 } sel
                    && ClampToCanvas(x, y) == _anchor)
                {
                    EdCanvas.Selection = null; // a bare click clears it
                }
                EdCanvas.InvalidateVisual();
                break;
            case Tool.Move:
                if (_moveBuffer is not null)
                {
                    _moveBuffer = null;
                    _moveBase = null;
                    PushHistory();
                }
                break;
        }
        // These resets run for every tool, so no snapshot or raw path carries over into the next
        // press.
        _stroking = false;
        _layerBackup = null;
        _strokeBackup = null;
        _strokeRaw.Clear();
    }

    private void OnCellHover((int X, int Y)? cell)
    {
        if (cell is not { } c)
        {
            CoordsText.Text = "x — · y —";
            return;
        }

        var text = $"x {c.X:00} · y {c.Y:00}";
        // Hover can report cells outside the document, and negative coordinates would give a wrong
        // tile index. For example, with 16×16 tiles and TileCols 8, cell (35, 20) is row 1, column
        // 2, which is index 10.
        if (IsTileset && c.X >= 0 && c.Y >= 0 && c.X < _doc.Width && c.Y < _doc.Height)
        {
            int index = (c.Y / _tileH) * TileCols + (c.X / _tileW);
            text += " · " + Localizer.T("EdTileAt", index);
        }
        CoordsText.Text = text;
    }

    private void UpdateZoomUi()
    {
        ZoomText.Text = $"ZOOM {EdCanvas.ZoomPercent}%";
    }

    // --- Plotting --------------------------------------------------------

    /// <summary>
    /// The selection is a paint mask: once one is active, pixels outside it
    /// are left alone. No selection means the whole canvas is paintable.
    /// </summary>
    private bool InPaintRegion(int x, int y)
    {
        if (EdCanvas.Selection is not { } sel) return true;
        return x >= sel.X && x < sel.X + sel.Width
            && y >= sel.Y && y < sel.Y + sel.Height;
    }

    // Single destructive write point for the editing tools: every pencil,
    // line, rect, and ellipse point funnels through here so the mirror and
    // the selection mask apply uniformly.
    private void PlotPixel(int x, int y, uint color)
    {
        if (InPaintRegion(x, y))
            _doc.SetPixel(_doc.ActiveLayer, x, y, color);

        if (_mirror)
        {
            // This mirrors across the vertical center line. For width 32, x 3 maps to 28. On an
            // odd width the center column maps onto itself and is written twice.
            int mx = _doc.Width - 1 - x;
            if (InPaintRegion(mx, y))
                _doc.SetPixel(_doc.ActiveLayer, mx, y, color);
        }
    }

    // Brush tools stamp a size×size mask, not a single cell; tools that
    // don't use the brush plot single-pixel points.
    private void PlotBrush(int x, int y, uint color)
    {
        int size = ToolUsesBrush(_tool) ? _brushSize : 1;
        // For even sizes the mask extends further up and left. A size of 4 gives offset 2, which
        // covers x-2..x+1.
        int offset = size / 2;
        for (int my = 0; my < size; my++)
        for (int mx = 0; mx < size; mx++)
        {
            // Cells outside the brush shape are skipped, so round brushes leave the square's
            // corners untouched.
            if (EditorCanvas.InBrushMask(mx, my, size, _brushShape))
                PlotPixel(x - offset + mx, y - offset + my, color);
        }
    }

    // --- Pixel-perfect ----------------------------------------------------

    // Bresenham over the move span, excluding the first cell — the origin is
    // already present as _strokeRaw[0] (the press cell).
    private void AppendStrokeCells((int X, int Y) a, (int X, int Y) b)
    {
        // When a equals b, the loop does not run and nothing is appended.
        int x = a.X, y = a.Y;
        int dx = Math.Abs(b.X - x), sx = x < b.X ? 1 : -1;
        int dy = -Math.Abs(b.Y - y), sy = y < b.Y ? 1 : -1;
        int err = dx + dy;
        while (x != b.X || y != b.Y)
        {
            int e2 = 2 * err;
            if (e2 >= dy) { err += dy; x += sx; }
            if (e2 <= dx) { err += dx; y += sy; }
            _strokeRaw.Add((x, y));
        }
    }

    // A cell that shares a row or column with both its previous and next
    // cell, while those two differ on both axes, is an elbow and drops out.
    private static List<(int X, int Y)> PixelPerfectFilter(List<(int X, int Y)> raw)
    {
        // The filter works on a copy, so _strokeRaw stays complete and the next replay can decide
        // the elbows afresh.
        var keep = new List<(int X, int Y)>(raw);
        for (int i = 1; i + 1 < keep.Count; i++)
        {
            var (px, py) = keep[i - 1];
            var (cx, cy) = keep[i];
            var (nx, ny) = keep[i + 1];
            bool prevAligned = px == cx || py == cy;
            bool nextAligned = nx == cx || ny == cy;
            bool prevNextDiagonal = px != nx && py != ny;
            if (prevAligned && nextAligned && prevNextDiagonal)
            {
                keep.RemoveAt(i);
                // After a removal the same index is re-checked, because it now holds a new middle
                // cell with new neighbors. For example, (0,0),(1,0),(1,1) drops (1,0).
                i--;
            }
        }
        return keep;
    }

    // Restore the pre-drag layer snapshot then replay every raw cell through
    // the filter, so every surviving cell still stamps the full brush mask.
    private void ReplayPixelPerfectStroke()
    {
        // The restore must come first. Elbow cells plotted by earlier replays would otherwise stay
        // on the layer.
        _doc.ActiveLayer.CopyFrom(_strokeBackup!);
        foreach (var (x, y) in PixelPerfectFilter(_strokeRaw))
            PlotBrush(x, y, _strokeColor);
    }

    private void PlotLine(int x0, int y0, int x1, int y1, uint color)
    {
        int dx = Math.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1;
        int dy = -Math.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1;
        int err = dx + dy;
        while (true)
        {
            // Every step of the line stamps the full brush, so thick lines are swept along their
            // length.
            PlotBrush(x0, y0, color);
            if (x0 == x1 && y0 == y1) break;
            int e2 = 2 * err;
            if (e2 >= dy) { err += dy; x0 += sx; }
            if (e2 <= dx) { err += dx; y0 += sy; }
        }
    }

    private void PlotShape((int X, int Y) from, (int X, int Y) to)
    {
        switch (_tool)
        {
            case Tool.Line:
                PlotLine(from.X, from.Y, to.X, to.Y, _strokeColor);
                break;
            case Tool.Rect:
                // The four edges share corner cells, and those corners are written more than once.
                PlotThinLine(from.X, from.Y, to.X, from.Y);
                PlotThinLine(from.X, to.Y, to.X, to.Y);
                PlotThinLine(from.X, from.Y, from.X, to.Y);
                PlotThinLine(to.X, from.Y, to.X, to.Y);
                break;
            case Tool.Ellipse:
                PlotEllipse(from, to);
                break;
            case Tool.Dither:
                PlotDitherGradient(from, to);
                break;
        }
    }

    // Ordered dither gradient between two points across the active paint region.
    // The gradient factor at each pixel projects onto the drag axis:
    //   t = ((px - x1) * (x2 - x1) + (py - y1) * (y2 - y1)) / |P2P1|²
    //   factor = 100% ≈ t=0, 0% (transparent) ≈ t≥1
    // Each pixel gets the stroke color when Bayer8x8(px&7, py&7) is below
    // round((1 - clamp(t,0,1)) * 64).
    private void PlotDitherGradient((int X, int Y) from, (int X, int Y) to)
    {
        double vx = to.X - from.X, vy = to.Y - from.Y;
        double vv = vx * vx + vy * vy;
        // The endpoints are integers, so vv < 1 only when from equals to. This guards the
        // division, and nothing is drawn on the press itself.
        if (vv < 1)
            return;

        // With a selection, only the selected rect is filled. Pixels are written directly, so the
        // mirror does not apply to the gradient.
        var region = EdCanvas.Selection ?? new PixelRect(0, 0, _doc.Width, _doc.Height);
        for (int y = region.Y; y < region.Y + region.Height; y++)
        for (int x = region.X; x < region.X + region.Width; x++)
        {
            double t = ((x - from.X) * vx + (y - from.Y) * vy) / vv;
            // For example, t = 0.25 gives a threshold of 48, so every cell whose Bayer8 entry is
            // below 48 is painted. Points behind the start clamp to t = 0 and a threshold of 64.
            // Points past the end clamp to t = 1 and a threshold of 0, so nothing is painted
            // there.
            int threshold = (int)Math.Round((1 - Math.Clamp(t, 0, 1)) * 64);
            if (Bayer8[y & 7, x & 7] < threshold)
                _doc.SetPixel(_doc.ActiveLayer, x, y, _strokeColor);
        }
    }

    private void PlotThinLine(int x0, int y0, int x1, int y1)
    {
        int dx = Math.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1;
        int dy = -Math.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1;
        int err = dx + dy;
        while (true)
        {
            PlotPixel(x0, y0, _strokeColor);
            if (x0 == x1 && y0 == y1) break;
            int e2 = 2 * err;
            if (e2 >= dy) { err += dy; x0 += sx; }
            if (e2 <= dx) { err += dx; y0 += sy; }
        }
    }

    // Ellipse bounded by the drag rectangle from.X..to.X ×
    // from.Y..to.Y — per row, the boundary x offset is rx·√(1-((y-cy)/ry)²).
    private void PlotEllipse((int X, int Y) from, (int X, int Y) to)
    {
        int left = Math.Min(from.X, to.X), right = Math.Max(from.X, to.X);
        int top = Math.Min(from.Y, to.Y), bottom = Math.Max(from.Y, to.Y);
        double rx = (right - left) / 2.0, ry = (bottom - top) / 2.0;
        double cx = (left + right) / 2.0, cy = (top + bottom) / 2.0;

        // A drag that is flat on either axis has no usable radius and falls back to a straight
        // thin line.
        if (rx < 0.5 || ry < 0.5)
        {
            PlotThinLine(left, top, right, bottom);
            return;
        }

        // The column pass and the row pass together leave no gaps on the steep parts of the curve,
        // where one pass alone would skip cells.
        for (int px = left; px <= right; px++)
        {
            double u = (px - cx) / rx;
            double span = ry * Math.Sqrt(Math.Max(0, 1 - u * u));
            PlotPixel(px, (int)Math.Round(cy - span), _strokeColor);
            PlotPixel(px, (int)Math.Round(cy + span), _strokeColor);
        }
        for (int py = top; py <= bottom; py++)
        {
            double v = (py - cy) / ry;
            double span = rx * Math.Sqrt(Math.Max(0, 1 - v * v));
            PlotPixel((int)Math.Round(cx - span), py, _strokeColor);
            PlotPixel((int)Math.Round(cx + span), py, _strokeColor);
        }
    }

    private void BlurLine(int x0, int y0, int x1, int y1)
    {
        int dx = Math.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1;
        int dy = -Math.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1;
        int err = dx + dy;
        while (true)
        {
            BlurStamp(x0, y0);
            if (x0 == x1 && y0 == y1) break;
            int e2 = 2 * err;
            if (e2 >= dy) { err += dy; x0 += sx; }
            if (e2 <= dx) { err += dx; y0 += sy; }
        }
    }

    // 3×3 neighborhood average over the active layer,
    // snapshot-then-write so the stamp doesn't chain on itself.
    private void BlurStamp(int cx, int cy)
    {
        var layer = _doc.ActiveLayer;
        int size = _brushSize;
        int offset = size / 2;
        var writes = new List<(int X, int Y, uint Color)>(size * size);

        for (int my = 0; my < size; my++)
        for (int mx = 0; mx < size; mx++)
        {
            int x = cx - offset + mx, y = cy - offset + my;
            if (!EditorCanvas.InBrushMask(mx, my, size, _brushShape)) continue;
            // Cells outside the overdraw area or outside the selection are never blurred, but
            // their colors still feed the neighbor sums.
            if (!_doc.InOverdraw(x, y) || !InPaintRegion(x, y)) continue;

            float r = 0, g = 0, b = 0, wsum = 0;
            for (int ny = -1; ny <= 1; ny++)
            for (int nx = -1; nx <= 1; nx++)
            {
                uint p = layer.Get(x + nx, y + ny);
                // Each neighbor's color is weighted by its alpha, so transparent neighbors do not
                // pull the color toward black.
                float w = (p >> 24 & 0xFF) / 255f;
                r += (p & 0xFF) * w;
                g += (p >> 8 & 0xFF) * w;
                b += (p >> 16 & 0xFF) * w;
                wsum += w;
            }
            // A neighborhood with no coverage at all is left unchanged rather than divided by
            // zero.
            if (wsum <= 1e-3f) continue;
            writes.Add((x, y, PixelDocument.Pack(
                (byte)Math.Clamp(r / wsum, 0f, 255f),
                (byte)Math.Clamp(g / wsum, 0f, 255f),
                (byte)Math.Clamp(b / wsum, 0f, 255f),
                (byte)Math.Clamp(wsum / 9f * 255f, 0f, 255f))));
        }
        // All writes are applied only after every average is computed, so no stamp cell reads an
        // already blurred neighbor.
        foreach (var (x, y, color) in writes)
            _doc.SetPixel(layer, x, y, color);
    }

    // --- Text tool --------------------------------------------------------

    private void OnTextBoxKeyDown(object? s, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                string text = TextToolBox.Text ?? "";
                // The anchor is read before CloseTextOverlay, because that call clears
                // _textAnchor.
                var anchor = _textAnchor;
                CloseTextOverlay();
                if (!string.IsNullOrEmpty(text) && anchor is { } pos)
                {
                    StampText(pos.X, pos.Y, text);
                    PushHistory();
                    RefreshAll();
                }
                e.Handled = true;
                break;

            case Key.Escape:
                CloseTextOverlay();
                e.Handled = true;
                break;
        }
    }

    private void CloseTextOverlay()
    {
        TextOverlay.IsVisible = false;
        _textAnchor = null;
        EdCanvas.Focus(); // so B/P/E etc. work again
    }

    private void StampText(int x, int y, string text)
    {
        var layer = _doc.ActiveLayer;
        int cx = x;
        // The text is upper-cased first, so lowercase input uses the same glyphs.
        foreach (char raw in text.ToUpperInvariant())
        {
            if (!PixelFont.TryGetValue(raw, out var glyph))
            {
                cx += 4; // space / unknown glyph
                continue;
            }
            for (int gy = 0; gy < glyph.Length; gy++)
            for (int gx = 0; gx < glyph[gy].Length; gx++)
            {
                if (glyph[gy][gx] == '#' && InPaintRegion(cx + gx, y + gy))
                    _doc.SetPixel(layer, cx + gx, y + gy, DrawColor);
            }
            // The advance is the glyph width plus one blank column, measured from the first row
            // only.
            cx += glyph[0].Length + 1;
        }
    }

    // --- Move / Delete ---------------------------------------------------

    private void UpdateSelection((int X, int Y) a, (int X, int Y) b)
    {
        int l = Math.Min(a.X, b.X), t = Math.Min(a.Y, b.Y);
        int r = Math.Max(a.X, b.X), bo = Math.Max(a.Y, b.Y);
        // Both corners are inclusive. For example, (2,3) to (5,3) gives width 4 and height 1.
        EdCanvas.Selection = new PixelRect(l, t, r - l + 1, bo - t + 1);
        EdCanvas.InvalidateVisual();
    }

    private void BeginMove(int x, int y)
    {
        var layer = _doc.ActiveLayer;
        // Without a selection, the move lifts the layer's used bounds. An empty layer falls back
        // to the whole canvas.
        _moveRegion = EdCanvas.Selection
            ?? layer.UsedBounds()
            ?? new PixelRect(0, 0, _doc.Width, _doc.Height);

        _moveStart = (x, y);
        _moveBuffer = new uint[_moveRegion.Width * _moveRegion.Height];
        for (int yy = 0; yy < _moveRegion.Height; yy++)
        for (int xx = 0; xx < _moveRegion.Width; xx++)
        {
            _moveBuffer[yy * _moveRegion.Width + xx] =
                layer.Get(_moveRegion.X + xx, _moveRegion.Y + yy);
            // Clearing happens before CloneData, so the base holds the hole and each frame pastes
            // the lifted pixels over it.
            layer.Set(_moveRegion.X + xx, _moveRegion.Y + yy, 0); // perforate
        }
        _moveBase = layer.CloneData();
    }

    private void UpdateMove(int x, int y)
    {
        if (_moveBuffer is null || _moveBase is null) return;

        int dx = x - _moveStart.X, dy = y - _moveStart.Y;
        var layer = _doc.ActiveLayer;
        // Each frame starts again from the base. Only the total offset from the press cell
        // matters, not the path taken.
        layer.CopyFrom(_moveBase);
        for (int yy = 0; yy < _moveRegion.Height; yy++)
        for (int xx = 0; xx < _moveRegion.Width; xx++)
        {
            uint p = _moveBuffer[yy * _moveRegion.Width + xx];
            // Transparent lifted cells are skipped, so they never punch holes into what lies under
            // the new position.
            if (p >> 24 == 0) continue;
            _doc.SetPixel(layer, _moveRegion.X + xx + dx, _moveRegion.Y + yy + dy, p);
        }
        // The selection follows the move only when one existed. A move of the used bounds creates
        // no selection.
        if (EdCanvas.Selection is not null)
            EdCanvas.Selection = new PixelRect(
                _moveRegion.X + dx, _moveRegion.Y + dy,
                _moveRegion.Width, _moveRegion.Height);
        RefreshAll();
    }

    private void DeleteSelection()
    {
        if (EdCanvas.Selection is not { } sel) return;
        var layer = _doc.ActiveLayer;
        for (int y = sel.Y; y < sel.Y + sel.Height; y++)
        for (int x = sel.X; x < sel.X + sel.Width; x++)
            _doc.SetPixel(layer, x, y, 0);
        PushHistory();
        RefreshAll();
    }

    // --- Rotate Selection (rect-only, 90° CW / CCW) ----------------------

    /// <summary>
    /// Rotate the active layer's contents inside the rectangular
    /// <see cref="EditorCanvas.Selection"/> by ±90°. The source rect is
    /// cleared, then its pixels are written back rotated around the
    /// selection's center; width and height swap and the selection follows.
    /// </summary>
    private void RotateSelection(bool cw)
    {
        if (EdCanvas.Selection is not { } sel)
        {
            FlashHint(Localizer.T("EdRotateNoSelection"));
            return;
        }

        var layer = _doc.ActiveLayer;
        int w = sel.Width, h = sel.Height;
        var pixels = new uint[w * h];
        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            pixels[y * w + x] = layer.Get(sel.X + x, sel.Y + y);
            layer.Set(sel.X + x, sel.Y + y, 0); // perforate source
        }

        int newW = h, newH = w; // width and height swap; the center is kept
        // This keeps the center using integer halves. For example, with w = 5 and h = 3, newW is 3
        // and nx is sel.X + 2 - 1, which is sel.X + 1.
        int nx = sel.X + (w / 2) - (newW / 2);
        int ny = sel.Y + (h / 2) - (newH / 2);

        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            uint p = pixels[y * w + x];
            // Only exact zero is skipped here, so a nonzero pixel with zero alpha is still
            // written.
            if (p == 0) continue; // empty source cell – no write needed

            int dstX, dstY;
            if (cw)
            {
                dstX = nx + (h - 1 - y); // clockwise: src (x, y) → dst (h-1-y, x)
                dstY = ny + x;
            }
            else
            {
                dstX = nx + y;           // counter-clockwise: src (x, y) → dst (y, w-1-x)
                dstY = ny + (w - 1 - x);
            }
            _doc.SetPixel(layer, dstX, dstY, p);
        }

        EdCanvas.Selection = new PixelRect(nx, ny, newW, newH);
        PushHistory();
        RefreshAll();
    }

    // --- Rotate handle drag ------------------------------------------------

    private void OnCanvasRotateMoved(object? sender, PointerEventArgs e)
    {
        if (!_rotatePending)
            return;
        // The dead zone is measured in view pixels, so it does not change with zoom.
        const double rotateStartDeadPx = 4; // dead zone before the drag rotates
        var p = e.GetPosition(EdCanvas);
        if (!_rotating)
        {
            double dx = p.X - _rotatePressView.X;
            double dy = p.Y - _rotatePressView.Y;
            if (dx * dx + dy * dy < rotateStartDeadPx * rotateStartDeadPx)
                return;
            // The lift happens on the first move past the dead zone, and never for a plain click.
            BeginRotate();
        }
        var (ax, ay) = EdCanvas.DocPointAt(p);
        double dx2 = ax - _rotateCenter.X;
        double dy2 = ay - _rotateCenter.Y;
        // The angle is measured from the press direction, so the first frame rotates by about 0.
        double angle = Math.Atan2(dy2, dx2) - _rotateStartAngle;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            // Shift snaps to 15° steps.
            const double snap = Math.PI / 12d; // 15°
            angle = Math.Round(angle / snap) * snap;
        }
        _rotateLastAngle = angle;
        ApplyRotatePreview(angle);
    }

    /// <summary>
    /// Lift the selected rect's pixels off the layer and pin the rotation
    /// pivot at its center. Subsequent drag frames read the buffer,
    /// restore the layer, and write back the rotated pixels.
    /// </summary>
    private void BeginRotate()
    {
        _rotating = true;
        var layer = _doc.ActiveLayer;
        var sel = _rotateRegion;
        _rotateCenter = (sel.X + sel.Width / 2.0, sel.Y + sel.Height / 2.0);
        // The press point was captured in view coordinates; convert it to
        // document coordinates once here.
        var (ax, ay) = EdCanvas.DocPointAt(_rotatePressView);
        double dx = ax - _rotateCenter.X;
        double dy = ay - _rotateCenter.Y;
        _rotateStartAngle = Math.Atan2(dy, dx);
        _rotateLastAngle = 0d;

        // Lift pixels, perforate layer.
        _rotateBuffer = new uint[sel.Width * sel.Height];
        for (int y = 0; y < sel.Height; y++)
        for (int x = 0; x < sel.Width; x++)
        {
            _rotateBuffer[y * sel.Width + x] = layer.Get(sel.X + x, sel.Y + y);
            layer.Set(sel.X + x, sel.Y + y, 0);
        }
        // The base is cloned after the clearing, so every preview restores a layer with the hole
        // already cut.
        _rotateBase = layer.CloneData();
    }

    /// <summary>
    /// Per-frame drag preview: restore the lifted layer, then iterate the
    /// destination-space bounding box of the rotated rect at the current
    /// angle, inverse-rotating each destination pixel back into the
    /// source buffer and writing hits to the layer. The box radii
    /// (half_w * |cos| + half_h * |sin|) cover the whole rotated source rect,
    /// so the destination enumeration cannot clip.
    /// </summary>
    private void ApplyRotatePreview(double angle)
    {
        if (_rotateBase is null || _rotateBuffer is null)
            return;
        var layer = _doc.ActiveLayer;
        layer.CopyFrom(_rotateBase);

        var sel = _rotateRegion;
        double cx = _rotateCenter.X, cy = _rotateCenter.Y;
        double cosA = Math.Cos(angle), sinA = Math.Sin(angle);
        double hw = sel.Width / 2.0, hh = sel.Height / 2.0;
        // These are the half-extents of the rotated rect. For example, a 4×2 rect at 90° gives ax
        // = 1 and ay = 2.
        double ax = Math.Abs(hw * cosA) + Math.Abs(hh * sinA);
        double ay = Math.Abs(hw * sinA) + Math.Abs(hh * cosA);

        int minX = (int)Math.Floor(cx - ax);
        int maxX = (int)Math.Ceiling(cx + ax);
        int minY = (int)Math.Floor(cy - ay);
        int maxY = (int)Math.Ceiling(cy + ay);

        for (int dy = minY; dy < maxY; dy++)
        for (int dx = minX; dx < maxX; dx++)
        {
            // Inverse rotation: source offset in destination-space coords.
            double ux = dx + 0.5 - cx;
            double uy = dy + 0.5 - cy;
            // Pixel centers are sampled through the inverse rotation with floor, giving
            // nearest-neighbor output with no blending and no holes.
            int srcX = (int)Math.Floor(cx + ux * cosA + uy * sinA - sel.X);
            int srcY = (int)Math.Floor(cy - ux * sinA + uy * cosA - sel.Y);
            if (srcX < 0 || srcY < 0 || srcX >= sel.Width || srcY >= sel.Height)
                continue;
            uint p = _rotateBuffer[srcY * sel.Width + srcX];
            // Only cells with zero alpha are skipped, so the lifted area's transparency does not
            // overwrite the layer beneath.
            if (p >> 24 == 0) continue; // skip transparent source cells
            _doc.SetPixel(layer, dx, dy, p);
        }

        // The selection grows to the rotated bounding box, so it can be larger than the lifted
        // rect.
        EdCanvas.Selection = new PixelRect(minX, minY, maxX - minX, maxY - minY);
        // During the gesture the status line shows the live angle instead of
        // a flashed hint.
        _hintFlash.Stop();
        StatusHintText.Text = $"∠ {(int)Math.Round(angle * 180d / Math.PI)}°";
        RefreshAll();
    }

    // --- Select All / Deselect -------------------------------------------

    private void SelectAll()
    {
        // Switching tools first makes the new selection immediately usable by Select and Move.
        SetTool(Tool.Select);
        EdCanvas.Selection = new PixelRect(0, 0, _doc.Width, _doc.Height);
        EdCanvas.InvalidateVisual();
    }

    private void Deselect()
    {
        HideSelectionMenu();
        EdCanvas.Selection = null;
        EdCanvas.InvalidateVisual();
    }
}
