/*
 * Handles everything the room editor does once a room is loaded: choosing a tool, keeping the
 * brush region and its flip flags in step with the active tileset, painting into the active tile
 * layer, undo and redo, saving and PNG export, and keyboard shortcuts. Brush state (_brushCol,
 * _brushRow, _brushW, _brushH and the three flag fields) is shared by the picker callback, the
 * pick tool, painting and the preview, and UpdateBrushUi rebuilds the preview after any of them
 * changes it. A stamp or erase stroke runs press, then any number of drags, then release, and
 * release records one history snapshot for the whole stroke. A fill records its snapshot at once,
 * and a pick records none. Undo and redo move a position through _history and copy the chosen
 * snapshot's cells back into the layers the room already owns.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Pixelizer.Core;
using Pixelizer.Core.Tiles;
using Pixelizer.Desktop.I18n;
using Pixelizer.Desktop.Theming;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;

namespace Pixelizer.Desktop.Editor;

/// <summary>
/// The room editor view: header with the loaded document + doc
/// actions, a thin palette tool rail on the left, the center canvas (empty state
/// or the <see cref="TilemapCanvas"/>), and a right column with Tileset →
/// Layers.
///
/// Wires the loaded room to the control via change events instead of
/// data bindings — the MVP doesn't need a full INotifyPropertyChanged/MVVM layer.
/// </summary>
public partial class RoomEditorView : UserControl, IFleckTabView
{
    // ─── Fleck design tokens (mirror of FleckTheme) ──────────────────────────────
    private static readonly IBrush InkBrush = FleckTheme.InkBrush;
    /// <summary>
    /// The local name says cream while the source is FleckTheme.PaperBrush, so a search for "Cream"
    /// in the theme finds nothing. This field is captured once when the type initializes, and later
    /// changes to FleckTheme.PaperBrush do not reach it.
    /// </summary>
    private static readonly IBrush CreamBrush = FleckTheme.PaperBrush;
    /// <summary>
    /// Like the two brushes above, this reads FleckTheme.MutedBrush only once, during static
    /// initialization. A theme swap at runtime would need these fields to read FleckTheme directly
    /// instead of holding onto the brush they got at startup.
    /// </summary>
    private static readonly IBrush MutedBrush = FleckTheme.MutedBrush;

    /// <summary>Palette tools — id, tooltip, hotkey, 8×8 ASCII glyph (O = outline, F = fill, T = tongue, . = nothing).</summary>
    private static readonly (Tool Tool, string Tooltip, Key Hotkey, string[] Glyph)[] ToolDefs =
    {
        (Tool.Stamp, "Stamp (B)", Key.B, new[]
        {
            "OOOOOOOO",
            "OTTOOFFO",
            "OTTOOFFO",
            "OOOOOOOO",
            "OFFOOTTO",
            "OFFOOTTO",
            "OOOOOOOO",
            "........"
        }),
        (Tool.Fill, "Fill (G)", Key.G, new[]
        {
            ".O....O.",
            ".OFOOFO.",
            ".OFFFFO.",
            "OFFFFFFO",
            ".OFFFFO.",
            "..OFFO..",
            "...OO...",
            "....FF.."
        }),
        (Tool.Erase, "Erase (E)", Key.E, new[]
        {
            "........",
            "....OOO.",
            "...OFFO.",
            "..OFFFO.",
            ".OFFFO..",
            ".OOOO...",
            "........",
            "........"
        }),
        (Tool.Pick, "Pick tile (I)", Key.I, new[]
        {
            "......OO",
            ".....OFO",
            "....OFO.",
            "...OFO..",
            "..OFO...",
            ".OFO.FF.",
            "OFO.....",
            "OO......"
        }),
    };

    /// <summary>
    /// Stamp and Erase go through the stroke path in OnCellPressed, while Fill and Pick act once
    /// per press and never start a stroke.
    /// </summary>
    private enum Tool { Stamp, Fill, Erase, Pick }

    /// <summary>Whether the current stroke started with the right button (erases along the drag).</summary>
    private bool _strokeErase;

    // ───────────────────────── Tools ─────────────────────────

    /// <summary>The tool buttons from <see cref="ToolDefs"/>; their labels already carry the key.</summary>
    private void BuildToolRail()
    {
        // The hotkey is discarded here; OnEditorKeyDown matches it against the same ToolDefs
        // entries.
        foreach ((Tool tool, string tooltip, Key _, string[] glyph) in ToolDefs)
        {
            // Turning off interpolation keeps the glyph's pixels hard-edged when it is scaled to
            // 22×22.
            var image = new Avalonia.Controls.Image { Width = 22, Height = 22, Source = FleckAssets.ToBitmap(TileMapEditorView.RenderIcon(glyph)) };
            RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.None);
            var button = new Button { Width = 40, Height = 40, Padding = new Thickness(0), Content = image, Focusable = false };
            button.Classes.Add("fleck");
            ToolTip.SetTip(button, tooltip);
            Tool captured = tool;
            button.Click += (_, _) => SetTool(captured);
            // UpdateToolUi walks these pairs to highlight the button whose tool equals _tool.
            _toolButtons.Add((button, tool));
            ToolRailPanel.Children.Add(button);
        }
    }

    private void SetTool(Tool tool)
    {
        _tool = tool;
        UpdateToolUi();
        // Keyboard focus goes back to the canvas after a tool button is clicked.
        MapCanvas.Focus();
    }

    private void UpdateToolUi()
    {
        foreach ((Button button, Tool tool) in _toolButtons)
        {
            // Accent and shadow2 together mark the selected state, so both are set and cleared as
            // a pair.
            button.Classes.Set("accent", tool == _tool);
            button.Classes.Set("shadow2", tool == _tool);
        }
        // For example, Tool.Pick shows as "PICK" in the status bar.
        ToolNameText.Text = _tool.ToString().ToUpperInvariant();
    }

    /// <summary>
    /// Passing the flag by ref lets one method toggle _brushFlip, _brushMirror or _brushRotate; the
    /// button's classes then mirror the new value and the preview is rebuilt with it.
    /// </summary>
    private void ToggleFlip(ref bool flag, Button button)
    {
        flag = !flag;
        button.Classes.Set("accent", flag);
        button.Classes.Set("shadow2", flag);
        UpdateBrushUi();
    }

    /// <summary>Autotile works with a 4×4 block brush only; says so when the brush is anything else.</summary>
    private void ToggleAutotile()
    {
        _autotile = !_autotile;
        AutotileBtn.Classes.Set("accent", _autotile);
        AutotileBtn.Classes.Set("shadow2", _autotile);
        Tileset? ts = _map?.ActiveLayer?.Tileset;
        // The status is picked in order: autotile switched off, switched on while AutotileActive
        // is false, on but with an empty isolated-cell tile, and plain on.
        if (!_autotile) StatusOk(Localizer.T("TmAutotileOff"));
        else if (!AutotileActive) StatusOk(Localizer.T("RoomAutotileHint"));
        // The isolated-cell tile (mask 0) is the block's first tile; #0 would paint empty cells.
        else if (ts is not null && Autotiler.TileForMask(ts, _brushCol, _brushRow, 0).IsEmpty) ShowError(Localizer.T("RoomAutotileZero"));
        else StatusOk(Localizer.T("TmAutotileOn"));
        UpdateBrushUi();
    }

    private void ToggleGrid()
    {
        _showGrid = !_showGrid;
        MapCanvas.ShowGrid = _showGrid;
        GridToggleBtn.Classes.Set("accent", _showGrid);
        MapCanvas.InvalidateVisual();
    }

    // ───────────────────────── Layers / brush ─────────────────────────

    private void SetActiveLayer(int index)
    {
        // With no map or no layers, the panels show dashes and the picker loses its tileset;
        // UpdateBrushUi then finds no tileset and clears the preview.
        if (_map is null || _map.Layers.Count == 0)
        {
            LayerInfoText.Text = "—";
            TilesetNameText.Text = "—";
            TilesetMetaText.Text = "";
            Picker.Tileset = null;
            UpdateBrushUi();
            return;
        }
        // An out-of-range index is clamped, for example index 5 with three layers selects layer 2;
        // the empty case above keeps the upper bound from going below zero.
        _map.ActiveLayerIndex = Math.Clamp(index, 0, _map.Layers.Count - 1);
        TileLayer layer = _map.ActiveLayer!;
        Tileset ts = layer.Tileset;
        MapCanvas.TileWidth = ts.TileWidth;
        MapCanvas.TileHeight = ts.TileHeight;
        Picker.Tileset = ts;
        // The brush is pulled back inside the new tileset. With 8 columns and _brushCol 10, the
        // column becomes 7 and a width of 4 becomes 1, because only 8 − 7 columns remain.
        _brushCol = Math.Clamp(_brushCol, 0, Math.Max(0, ts.Columns - 1));
        _brushRow = Math.Clamp(_brushRow, 0, Math.Max(0, ts.Rows - 1));
        _brushW = Math.Clamp(_brushW, 1, Math.Max(1, ts.Columns - _brushCol));
        _brushH = Math.Clamp(_brushH, 1, Math.Max(1, ts.Rows - _brushRow));
        // The picker's highlight is re-synced to the clamped region so it matches what will be
        // painted.
        Picker.SelectRegion(_brushCol, _brushRow, _brushW, _brushH);
        TilesetNameText.Text = ts.Name;
        TilesetMetaText.Text = $"{ts.TileWidth}×{ts.TileHeight}px · {ts.Count} {Localizer.T("EdTilesUnit")} · {ts.Columns} col";
        LayerInfoText.Text = layer.Name + " · " + ts.Name;
        UpdateBrushUi();
        MapCanvas.InvalidateVisual();
    }

    private void BuildLayersList()
    {
        LayersPanel.Children.Clear();
        if (_map is null) return;
        FontFamily mono = (FontFamily)Application.Current!.Resources["MonoFont"]!;
        for (int i = 0; i < _map.Layers.Count; i++)
        {
            TileLayer layer = _map.Layers[i];
            // A for-loop variable is shared by every iteration, so the lambda needs this
            // per-iteration copy of the index.
            int captured = i;
            var border = new Border
            {
                Padding = new Thickness(10, 9),
                Background = i == _map.ActiveLayerIndex ? (IBrush)Application.Current!.Resources["HalftoneGreen"]! : FleckTheme.PaperBrush,
                BorderBrush = FleckTheme.InkBrush,
                BorderThickness = new Thickness(0, 0, 0, i < _map.Layers.Count - 1 ? 1 : 0),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = layer.Name, FontSize = 12.5, FontWeight = FontWeight.SemiBold },
                        new TextBlock
                        {
                            Text = $"{layer.Tileset.Name} · {layer.Width}×{layer.Height}",
                            FontFamily = mono, FontSize = 9.5, Foreground = FleckTheme.MutedBrush,
                        },
                    },
                },
            };
            // The list is rebuilt after the switch so the highlighted background moves to the
            // newly active row.
            border.PointerPressed += (_, e) => { e.Handled = true; SetActiveLayer(captured); BuildLayersList(); };
            LayersPanel.Children.Add(border);
        }
    }

    private void OnRegionSelected(int col, int row, int cols, int rows)
    {
        // The region comes from the picker as it is and is not clamped here.
        _brushCol = col;
        _brushRow = row;
        _brushW = cols;
        _brushH = rows;
        UpdateBrushUi();
    }

    /// <summary>Brush tile at an offset inside the picked region, with the brush's flags; off the tileset → empty.</summary>
    private TileId BrushTileAt(int bx, int by, Tileset ts)
    {
        // Ids are row-major: with 8 columns, _brushCol 6 and bx 3 give col 9, which is past the
        // edge and returns empty rather than wrapping into the next row. Ids at or beyond Count,
        // in a short last row, are empty as well.
        int col = _brushCol + bx, id = (_brushRow + by) * ts.Columns + col;
        if (col >= ts.Columns || id < 0 || id >= ts.Count) return TileId.Empty;
        return TileId.FromIndex(id, _brushFlip, _brushMirror, _brushRotate);
    }

    /// <summary>Each tile of the region at its anchor; a flipped block is flipped as a whole.</summary>
    private IEnumerable<(int AnchorX, int AnchorY, TileId Tile)> BrushPlacements(Tileset ts)
    {
        // The tile is looked up at its unflipped offset, but its anchor is reversed when the flags
        // are set: with width 3 and flip on, bx 0 lands at anchor 2. Each tile also carries the
        // flag, so the block mirrors as a whole. Rotation does not move the anchors.
        for (int by = 0; by < _brushH; by++)
            for (int bx = 0; bx < _brushW; bx++)
                yield return (_brushFlip ? _brushW - 1 - bx : bx, _brushMirror ? _brushH - 1 - by : by, BrushTileAt(bx, by, ts));
    }

    private void UpdateBrushUi()
    {
        Tileset? ts = _map?.ActiveLayer?.Tileset;
        // The badge shows the autotile label, then a block size for regions larger than one tile,
        // and otherwise the tile index; row 2, column 3 in an 8-column set shows 19.
        BrushIndexText.Text = AutotileActive
            ? Localizer.T("TmAutotileBadge")
            : _brushW * _brushH > 1
                ? Localizer.T("TmBlockBadge", _brushW, _brushH)
                : Localizer.T("EdTileAt", ts is null ? 0 : _brushRow * ts.Columns + _brushCol);
        var flags = new List<string>();
        if (_brushFlip) flags.Add("flip-x");
        if (_brushMirror) flags.Add("flip-y");
        if (_brushRotate) flags.Add("rot90");
        BrushFlagsText.Text = flags.Count > 0 ? string.Join(" · ", flags) : Localizer.T("TmNoFlip");

        // Without a tileset the swatch is emptied and the canvas preview gets no pixels.
        if (ts is null)
        {
            BrushImage.Source = null;
            MapCanvas.SetPreview(null, 0, 0, 1, 1);
            return;
        }
        if (AutotileActive)
        {
            // The ghost shows the block's interior tile (all four neighbours).
            var single = new uint[ts.TileWidth * ts.TileHeight];
            ts.ComposeTile(Autotiler.TileForMask(ts, _brushCol, _brushRow, 15), single, ts.TileWidth, ts.TileHeight, 0, 0);
            BrushImage.Source = PixelBitmaps.Write(null, single, ts.TileWidth, ts.TileHeight);
            MapCanvas.SetPreview(single, ts.TileWidth, ts.TileHeight, 1, 1);
            return;
        }
        // A 2×3 brush of 16×16 tiles composes into a 32×48 buffer, and the tile anchored at (1,2)
        // is drawn at pixel (16,32).
        int width = _brushW * ts.TileWidth, height = _brushH * ts.TileHeight;
        var composed = new uint[width * height];
        foreach ((int ax, int ay, TileId tile) in BrushPlacements(ts))
            ts.ComposeTile(tile, composed, width, height, ax * ts.TileWidth, ay * ts.TileHeight);
        BrushImage.Source = PixelBitmaps.Write(null, composed, width, height);
        // The canvas receives both the pixel size and the brush size in cells.
        MapCanvas.SetPreview(composed, width, height, _brushW, _brushH);
    }

    // ───────────────────────── Painting ─────────────────────────

    private void OnCellPressed(int x, int y, PointerPressedEventArgs e)
    {
        TileLayer? layer = _map?.ActiveLayer;
        // Presses outside the layer do nothing: no stroke starts and no history is recorded.
        if (layer is null || !layer.InBounds(x, y)) return;
        // The right button turns any painting action into erasing.
        bool erase = e.GetCurrentPoint(MapCanvas).Properties.IsRightButtonPressed;
        switch (_tool)
        {
            case Tool.Fill:
                // Fill uses only the region's top-left tile, carrying the brush flags, or empty
                // for a right-click. Each fill is one history step of its own.
                layer.FloodFill(x, y, erase ? TileId.Empty : BrushTileAt(0, 0, layer.Tileset));
                PushHistory();
                MapCanvas.Refresh();
                return;
            case Tool.Pick:
                // Picking an empty cell leaves the brush unchanged.
                TileId picked = layer.Get(x, y);
                if (!picked.IsEmpty)
                {
                    // The index is split back into a grid position: index 19 with 8 columns gives
                    // column 3, row 2. The brush becomes a single tile with the picked cell's
                    // flags.
                    _brushCol = picked.Index % layer.Tileset.Columns;
                    _brushRow = picked.Index / layer.Tileset.Columns;
                    _brushW = _brushH = 1;
                    _brushFlip = picked.Flip;
                    _brushMirror = picked.Mirror;
                    _brushRotate = picked.Rotate;
                    FlipXBtn.Classes.Set("accent", _brushFlip);
                    FlipYBtn.Classes.Set("accent", _brushMirror);
                    RotateBtn.Classes.Set("accent", _brushRotate);
                    Picker.SelectRegion(_brushCol, _brushRow, 1, 1);
                    UpdateBrushUi();
                }
                return;
        }
        // Stamp and erase paint a stroke; one history step when it ends.
        _stroking = true;
        // The button state is stored at the press because the drag handler receives only cell
        // coordinates.
        _strokeErase = erase;
        // Each drag draws a line from this cell, so it must be set before the first drag arrives.
        _lastCell = (x, y);
        PlotCell(x, y, erase);
        MapCanvas.Refresh();
    }

    private void OnCellDragged(int x, int y)
    {
        // Drags that did not begin with a stamp or erase press are ignored.
        if (!_stroking || _map?.ActiveLayer is null) return;
        // A stroke started with the right button keeps erasing along the whole drag.
        PlotLine(_lastCell.x, _lastCell.y, x, y, _strokeErase);
        _lastCell = (x, y);
        MapCanvas.Refresh();
    }

    private void OnCellReleased(int x, int y)
    {
        // A release only records history when a stroke is running, so however many cells a stroke
        // touched it undoes in one step.
        if (_stroking) PushHistory();
        _stroking = false;
    }

    private void OnCellHover((int X, int Y)? cell)
    {
        // The "00" format pads to two digits, so cell (5, 12) reads "x 05 · y 12".
        CoordsText.Text = cell is { } c ? $"x {c.X:00} · y {c.Y:00}" : "x — · y —";
    }

    private void UpdateZoomUi()
    {
        ZoomText.Text = $"ZOOM {MapCanvas.ZoomPercent}%";
    }

    private void PlotCell(int x, int y, bool right)
    {
        TileLayer? layer = _map?.ActiveLayer;
        if (layer is null) return;
        // Erasing happens with the Erase tool or with a right-button stroke under any stroking
        // tool.
        bool erase = _tool == Tool.Erase || right;
        if (AutotileActive)
        {
            // Autotile ignores the region size and flags; Autotiler.Paint handles both painting
            // and erasing for the block.
            Autotiler.Paint(layer, x, y, _brushCol, _brushRow, erase);
            return;
        }
        if (erase)
        {
            // the brush clears its own footprint
            for (int dy = 0; dy < _brushH; dy++)
                for (int dx = 0; dx < _brushW; dx++)
                    layer.Set(x + dx, y + dy, TileId.Empty);
            return;
        }
        // The pressed cell is the top-left of the brush footprint, and each tile lands at its
        // anchor offset from it.
        foreach ((int dx, int dy, TileId tile) in BrushPlacements(layer.Tileset))
            layer.Set(x + dx, y + dy, tile);
    }

    /// <summary>Every cell of the Bresenham line, so a fast drag leaves no gaps.</summary>
    private void PlotLine(int x0, int y0, int x1, int y1, bool right)
    {
        // Bresenham setup: dx counts columns to cover, dy is the negated row count, and err tracks
        // the running error between them.
        int dx = Math.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1;
        int dy = -Math.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1;
        int err = dx + dy;
        while (true)
        {
            // The first cell plotted is the previous end cell, which was already painted by the
            // last drag or by the press.
            PlotCell(x0, y0, right);
            if (x0 == x1 && y0 == y1) break;
            int e2 = 2 * err;
            // Trace from (0,0) to (3,1): dx=3, dy=−1, err=2 plots (0,0), (1,0), (2,1) and (3,1). A
            // step moves in x, in y, or in both when the doubled error passes both tests.
            if (e2 >= dy) { err += dy; x0 += sx; }
            if (e2 <= dx) { err += dx; y0 += sy; }
        }
    }

    // ───────────────────────── History ─────────────────────────

    private void PushHistory()
    {
        if (_map is null) return;
        // Recording after an undo drops the redo branch: with 5 entries at position 2, entries 3
        // and 4 are removed before the new one is added at position 3.
        if (_historyPos < _history.Count - 1)
            _history.RemoveRange(_historyPos + 1, _history.Count - _historyPos - 1);
        _history.Add(_map.Snapshot());
        _historyPos = _history.Count - 1;
    }

    private void Undo()
    {
        // Position 0 is the oldest snapshot, so undo stops there.
        if (_map is null || _historyPos <= 0) return;
        _historyPos--;
        RestoreSnapshot();
    }

    private void Redo()
    {
        if (_map is null || _historyPos >= _history.Count - 1) return;
        _historyPos++;
        RestoreSnapshot();
    }

    /// <summary>
    /// The room saves the layer objects it loaded, so a snapshot's cells are copied into those
    /// layers instead of swapping in cloned ones (TileMap.Restore), which Save would never see.
    /// </summary>
    private void RestoreSnapshot()
    {
        TileMapSnapshot snap = _history[_historyPos];
        // Only the overlapping layers and cells are copied. Extra layers keep their current cells,
        // and visibility is the only property restored.
        for (int i = 0; i < snap.Layers.Length && i < _map!.Layers.Count; i++)
        {
            TileLayer from = snap.Layers[i], to = _map.Layers[i];
            Array.Copy(from.Cells, to.Cells, Math.Min(from.Cells.Length, to.Cells.Length));
            to.Visible = from.Visible;
        }
        // SetActiveLayer clamps the stored index in case there are now fewer layers.
        SetActiveLayer(snap.ActiveLayer);
        BuildLayersList();
        MapCanvas.Refresh();
    }

    // ───────────────────────── Save / export ─────────────────────────

    /// <summary>Writes the tile data back into the room .yy (GameMakerRoom.Save also writes the .bak).</summary>
    private void SaveRoom()
    {
        if (_room is null || _map is null) return;
        try
        {
            // Any exception from saving is caught below and shown in the status line instead of
            // propagating.
            _room.Save();
            StatusOk(Localizer.T("RoomSaved", Path.GetFileName(_room.RoomPath)));
            // A recent-projects thumbnail is recorded only when the canvas has a composite; the
            // image is disposed right after.
            if (MapCanvas.CompositePixels is { } px)
                using (var thumb = TileMapEditorView.ToImage(px, _map.PixelWidth, _map.PixelHeight))
                    RecentProjects.Record(_room.RoomPath, "tilemap", thumb, _map.Name);
        }
        catch (Exception ex)
        {
            ShowError(Localizer.T("RoomSaveFailed", ex.Message));
        }
    }

    /// <summary>Composite → scale dialog → nearest-neighbour upscale → save picker.</summary>
    private async Task ExportPng()
    {
        if (_map is null || MapCanvas.CompositePixels is null) return;
        // A null scale means the dialog was cancelled, and nothing is exported.
        int? scale = await _exportScale.ShowAsync(_map.PixelWidth, _map.PixelHeight);
        if (scale is not { } s) return;
        TopLevel? top = TopLevel.GetTopLevel(this);
        if (top is null) return;
        IStorageFile? file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Localizer.T("RoomExportTitle"),
            SuggestedFileName = _map.Name + ".png",
            FileTypeChoices = new[] { FilePickerFileTypes.ImagePng },
        });
        if (file is null) return;
        // The PNG is written synchronously into the stream, which is then disposed asynchronously.
        await using (Stream stream = await file.OpenWriteAsync())
            WriteScaledPng(stream, s);
        StatusOk(Localizer.T("RoomExported"));
    }

    private void WriteScaledPng(Stream stream, int scale)
    {
        using var image = TileMapEditorView.ToImage(MapCanvas.CompositePixels!, _map!.PixelWidth, _map.PixelHeight);
        // A scale of 3 turns 320×240 into 960×720 with hard pixel edges. A scale of 1 or less
        // saves at the original size.
        if (scale > 1) image.Mutate(c => c.Resize(image.Width * scale, image.Height * scale, KnownResamplers.NearestNeighbor));
        image.Save(stream, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
    }

    // ───────────────────────── Status / keys ─────────────────────────

    private void StatusOk(string message)
    {
        StatusText.Foreground = FleckTheme.AccentDeepBrush;
        StatusText.Text = message;
    }

    private void ShowError(string message)
    {
        StatusText.Foreground = FleckTheme.DangerBrush;
        StatusText.Text = message;
    }

    private void OnEditorKeyDown(object? sender, KeyEventArgs e)
    {
        // typing in the export dialog's scale box, not a shortcut
        if (e.Source is TextBox || _exportScale.IsVisible) return;
        // Space is checked before modifiers, so pan mode starts even with Ctrl held; the key-up
        // handler ends it.
        if (e.Key == Key.Space) { MapCanvas.SpacePan = true; e.Handled = true; return; }
        // With Ctrl held only Z, Y and S act; any other key returns here, so Ctrl+X never flips
        // the brush.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            switch (e.Key)
            {
                case Key.Z:
                    // Ctrl+Shift+Z is an alternative to Ctrl+Y for redo.
                    if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) Redo();
                    else Undo();
                    e.Handled = true; return;
                case Key.Y: Redo(); e.Handled = true; return;
                case Key.S: SaveRoom(); e.Handled = true; return;
            }
            return;
        }
        switch (e.Key)
        {
            case Key.Add: case Key.OemPlus: MapCanvas.ZoomIn(); e.Handled = true; return;
            case Key.Subtract: case Key.OemMinus: MapCanvas.ZoomOut(); e.Handled = true; return;
            case Key.D0: MapCanvas.FitToView(); e.Handled = true; return;
            case Key.X: ToggleFlip(ref _brushFlip, FlipXBtn); e.Handled = true; return;
            // Without Ctrl, Y flips the brush vertically instead of redoing.
            case Key.Y: ToggleFlip(ref _brushMirror, FlipYBtn); e.Handled = true; return;
            case Key.R: ToggleFlip(ref _brushRotate, RotateBtn); e.Handled = true; return;
            case Key.T: ToggleAutotile(); e.Handled = true; return;
            case Key.H: ToggleGrid(); e.Handled = true; return;
        }
        // Any key not handled above is matched against the tool hotkeys, which are B, G, E and I.
        foreach (var (tool, _, key, _) in ToolDefs)
            if (e.Key == key) { SetTool(tool); e.Handled = true; return; }
    }

    private void OnEditorKeyUp(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space) MapCanvas.SpacePan = false;
    }
}
