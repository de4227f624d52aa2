/*
 * Builds the tile-map editor's side panels and holds its painting state. The layer list is
 * recreated from scratch after every layer change, while the tool rail is built from ToolDefs and
 * then only restyled or re-localized through the (button, tool) pairs in _toolButtons. The brush
 * is a rectangular tileset region (_brushCol, _brushRow, _brushW, _brushH) plus flip, mirror and
 * rotate flags and a size. SetActiveLayer ties these together: it clamps the brush to the layer's
 * tileset, pushes it into the picker and rebuilds the dependent panels and preview. Canvas pointer
 * handlers either apply fill or pick at once, or open a stroke that is plotted on press,
 * interpolated on drag and recorded in history once on release.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Pixelizer.Ai;
using Pixelizer.Core;
using Pixelizer.Core.Tiles;
using Pixelizer.Desktop.I18n;
using Pixelizer.Desktop.Projects;
using Pixelizer.Desktop.Theming;

namespace Pixelizer.Desktop.Editor;

/// <summary>
/// Tile-map editor: tilesets, tile layers, a tile picker with the brush
/// (flip + random scatter) and a flood-fill tool.
/// </summary>
public partial class TileMapEditorView : UserControl, IFleckTabView, IUnsavedChangesTab, IProjectDocument
{
    // ───────────────────────── Layers list ─────────────────────────

    private void BuildLayersList()
    {
        // Clearing first means every call rebuilds all rows from the current layer order, so no
        // row keeps an index from before a move or delete.
        LayersPanel.Children.Clear();
        // With no map the panel stays empty.
        if (_map is null)
        {
            return;
        }

        FontFamily mono = (FontFamily)Application.Current!.Resources["MonoFont"]!;
        for (int i = 0; i < _map.Layers.Count; i++)
        {
            TileLayer layer = _map.Layers[i];
            // A for-loop variable is shared across iterations, so this copy gives each row's
            // handlers their own index instead of the loop's final value.
            int captured = i;
            bool active = i == _map.ActiveLayerIndex;

            var eye = new Button
            {
                Width = 16, Height = 16, Padding = new Thickness(0),
                Content = layer.Visible ? "●" : "" , FontSize = 8, Focusable = false,
            };
            eye.Classes.Add("fleck");
            if (layer.Visible)
            {
                eye.Classes.Add("accent");
            }
            // Toggling visibility is a history step; the list is rebuilt to show the new dot and
            // accent, and the canvas is redrawn.
            eye.Click += (_, e) => { e.Handled = true; layer.Visible = !layer.Visible; PushHistory(); BuildLayersList(); MapCanvas.Refresh(); };

            Control labelPart;
            // Only the row whose index equals _renamingLayer shows an editable box; -1 means no
            // row is being renamed.
            if (_renamingLayer == captured)
            {
                var box = new TextBox { Text = layer.Name, FontSize = 12, MinHeight = 22, Padding = new Thickness(4, 2), CornerRadius = new CornerRadius(0) };
                box.KeyDown += (_, e) =>
                {
                    // Enter commits the typed name; Escape resets _renamingLayer and rebuilds,
                    // which discards the text without touching the layer.
                    if (e.Key == Key.Enter) { CommitRename(layer, box.Text); e.Handled = true; }
                    else if (e.Key == Key.Escape) { _renamingLayer = -1; BuildLayersList(); e.Handled = true; }
                };
                // The guard stops a second commit: after Enter, CommitRename sets _renamingLayer
                // to -1 and rebuilds the list, which removes this box and can raise LostFocus on
                // it.
                box.LostFocus += (_, _) => { if (_renamingLayer == captured) { CommitRename(layer, box.Text); } };
                // Focus is posted rather than set here because the box is not yet attached; it
                // only joins LayersPanel at the end of this loop pass.
                Dispatcher.UIThread.Post(() => { box.Focus(); box.SelectAll(); });
                labelPart = box;
            }
            else
            {
                labelPart = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock { Text = layer.Name, FontSize = 12.5, FontWeight = FontWeight.SemiBold },
                        new TextBlock
                        {
                            Text = $"{layer.Tileset.Name} · {layer.Width}×{layer.Height}",
                            FontFamily = mono, FontSize = 9.5,
                            Foreground = FleckTheme.MutedBrush,
                        },
                    },
                };
            }

            var miniRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
            // Up is disabled on the first row and Down on the last, so MoveLayer is only offered
            // moves that stay inside the list.
            miniRow.Children.Add(MiniLayerButton("↑", Localizer.T("TmLayerUpTip"), i > 0, () => MoveLayer(captured, -1)));
            miniRow.Children.Add(MiniLayerButton("↓", Localizer.T("TmLayerDownTip"), i < _map.Layers.Count - 1, () => MoveLayer(captured, +1)));
            // Renaming only records the index and rebuilds; the rebuild turns that row's label
            // into the text box above.
            miniRow.Children.Add(MiniLayerButton("✎", Localizer.T("TmLayerRenameTip"), true, () => { _renamingLayer = captured; BuildLayersList(); }));
            miniRow.Children.Add(MiniLayerButton("✕", Localizer.T("TmLayerDeleteTip"), true, () => DeleteLayer(captured)));

            // The eye sits in column 0 by default, column 1 is a 10-pixel gap, column 2 stretches
            // for the label and column 3 holds the mini buttons.
            var tile = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,10,*,Auto") };
            tile.Children.Add(eye);
            Grid.SetColumn(labelPart, 2);
            tile.Children.Add(labelPart);
            Grid.SetColumn(miniRow, 3);
            tile.Children.Add(miniRow);

            // The active row gets the green halftone background, and only rows above the last get
            // a bottom rule, so the list has no trailing line.
            var border = new Border
            {
                Padding = new Thickness(10, 9),
                Background = active ? (IBrush)Application.Current!.Resources["HalftoneGreen"]! : FleckTheme.PaperBrush,
                BorderBrush = FleckTheme.InkBrush,
                BorderThickness = new Thickness(0, 0, 0, i < _map.Layers.Count - 1 ? 1 : 0),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = tile,
            };
            // While this row is being renamed, presses are ignored so clicking in the text box
            // does not rebuild the list and destroy the box mid-edit.
            border.PointerPressed += (_, e) => { if (_renamingLayer == captured) { return; } e.Handled = true; SetActiveLayer(captured); BuildLayersList(); };
            LayersPanel.Children.Add(border);
        }
    }

    /// <summary>Commits a layer rename (no-op when unchanged) and restores the canvas focus that <c>BuildLayersList</c> left behind.</summary>
    private void CommitRename(TileLayer layer, string? newName)
    {
        // Cleared before rebuilding so the list shows labels again.
        _renamingLayer = -1;
        // Null or blank input keeps the old name: "  Ground " becomes "Ground", while all spaces
        // changes nothing; history is pushed only for a real change.
        string trimmed = (newName ?? "").Trim();
        if (trimmed.Length > 0 && trimmed != layer.Name)
        {
            layer.Name = trimmed;
            PushHistory();
        }
        BuildLayersList();
        // SetActiveLayer refreshes the panels for the unchanged active layer; with no map it takes
        // its empty-map branch.
        SetActiveLayer(_map?.ActiveLayerIndex ?? 0);
        MapCanvas.Focus();
    }

    /// <summary>Tiny rail button for the layer rows (reorder / rename / delete).</summary>
    private static Button MiniLayerButton(string glyph, string tip, bool enabled, Action onClick)
    {
        // Focusable false leaves keyboard focus where it was when the button is clicked.
        var b = new Button { Width = 20, Height = 20, Padding = new Thickness(0), Content = glyph, FontSize = 10, Focusable = false, IsEnabled = enabled };
        b.Classes.Add("fleck");
        ToolTip.SetTip(b, tip);
        b.Click += (_, e) => { e.Handled = true; onClick(); };
        return b;
    }

    // ───────────────────────── Tools ─────────────────────────

    private void BuildToolRail()
    {
        // Each ToolDefs entry yields one button; its tooltip is the localized name followed by the
        // shortcut key's name in parentheses.
        foreach ((Tool tool, string tooltipKey, Key shortcut, string[] icon) in ToolDefs)
        {
            var image = new Image { Width = 22, Height = 22, Source = FleckAssets.ToBitmap(RenderIcon(icon)) };
            // Nearest-neighbour scaling keeps the 8×8 icon's pixels sharp at 22 pixels.
            RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.None);
            var button = new Button { Width = 40, Height = 40, Padding = new Thickness(0), Content = image, Focusable = false };
            button.Classes.Add("fleck");
            ToolTip.SetTip(button, $"{Localizer.T(tooltipKey)} ({shortcut})");
            Tool captured = tool;
            button.Click += (_, _) => SetTool(captured);
            // Keeping the pair lets UpdateToolUi and UpdateToolTips restyle and re-label buttons
            // without rebuilding the rail.
            _toolButtons.Add((button, tool));
            ToolRailPanel.Children.Add(button);
        }
    }

    private void UpdateToolTips()
    {
        // Looks each button's tool up in ToolDefs again so tooltips follow the current language;
        // First throws if a tool has no entry.
        for (int i = 0; i < _toolButtons.Count; i++)
        {
            (Button button, Tool buttonTool) = _toolButtons[i];
            (_, string tipKey, Key shortcut, _) = ToolDefs.First(d => d.Item1 == buttonTool);
            ToolTip.SetTip(button, $"{Localizer.T(tipKey)} ({shortcut})");
        }
    }

    /// <summary>Bakes an 8×8 glyph (rows of '.','F','O','T') into a tiny PNG texture.</summary>
    internal static SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32> RenderIcon(string[] rows)
    {
        // Needs at least eight rows of at least eight characters, or indexing throws; any
        // character other than O, F or T, including '.', gives a fully transparent pixel.
        var image = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>(8, 8);
        for (int y = 0; y < 8; y++)
        {
            for (int x = 0; x < 8; x++)
            {
                // x picks the character within row y, so each string is one pixel row read left to
                // right.
                image[x, y] = rows[y][x] switch
                {
                    'O' => SixLabors.ImageSharp.PixelFormats.Rgba32.ParseHex("#1c1a17"),
                    'F' => SixLabors.ImageSharp.PixelFormats.Rgba32.ParseHex("#f2ede1"),
                    'T' => SixLabors.ImageSharp.PixelFormats.Rgba32.ParseHex("#a9e838"),
                    _ => new SixLabors.ImageSharp.PixelFormats.Rgba32(0, 0, 0, 0),
                };
            }
        }
        return image;
    }

    private void SetTool(Tool tool)
    {
        // Focus returns to the map canvas after a rail click.
        _tool = tool;
        UpdateToolUi();
        MapCanvas.Focus();
    }

    private void UpdateToolUi()
    {
        foreach ((Button button, Tool tool) in _toolButtons)
        {
            // Classes.Set adds or removes the class, so only the current tool's button carries the
            // accent and shadow styles.
            button.Classes.Set("accent", tool == _tool);
            button.Classes.Set("shadow2", tool == _tool);
        }
        (_, string nameKey, _, _) = ToolDefs.First(d => d.Item1 == _tool);
        ToolNameText.Text = Localizer.T(nameKey).ToUpperInvariant();
    }

    // ───────────────────────── Brush ─────────────────────────

    private void ClampBrush(Tileset ts)
    {
        // Math.Max keeps each upper bound at or above its lower bound for an empty tileset, since
        // Math.Clamp throws when max is below min.
        _brushCol = Math.Clamp(_brushCol, 0, Math.Max(0, ts.Columns - 1));
        _brushRow = Math.Clamp(_brushRow, 0, Math.Max(0, ts.Rows - 1));
        // Width and height are clamped after the origin so the region cannot run past the
        // tileset's edge: with 8 columns and _brushCol 6, a width of 4 becomes 2.
        _brushW = Math.Clamp(_brushW, 1, Math.Max(1, ts.Columns - _brushCol));
        _brushH = Math.Clamp(_brushH, 1, Math.Max(1, ts.Rows - _brushRow));
    }

    private void SetActiveLayer(int index)
    {
        // With no map or no layers the picker still gets the active tileset, but only when
        // _activeTileset is a valid index.
        if (_map is null || _map.Layers.Count == 0)
        {
            LayerInfoText.Text = "—";
            if (_activeTileset >= 0 && _activeTileset < _tilesets.Count)
            {
                Picker.Tileset = _tilesets[_activeTileset];
            }
            return;
        }
        // Out-of-range indices are pulled in: 5 with three layers selects layer 2, and a negative
        // index selects layer 0.
        _map.ActiveLayerIndex = Math.Clamp(index, 0, _map.Layers.Count - 1);

        TileLayer layer = _map.ActiveLayer!;
        Tileset ts = layer.Tileset;
        // Canvas cell size follows the active layer's tileset.
        MapCanvas.TileWidth = ts.TileWidth;
        MapCanvas.TileHeight = ts.TileHeight;
        // IndexOf gives -1 if the tileset is not in _tilesets; the empty-map branch above
        // range-checks before using it.
        _activeTileset = _tilesets.IndexOf(ts);
        Picker.Tileset = ts;
        // Clamping before SelectRegion keeps the picker from receiving a region outside a smaller
        // tileset after a layer switch.
        ClampBrush(ts);
        Picker.SelectRegion(_brushCol, _brushRow, _brushW, _brushH);
        TilesetMetaText.Text = $"{ts.TileWidth}×{ts.TileHeight}px · {ts.Count} {Localizer.T("EdTilesUnit")} · {ts.Columns} col";
        LayerInfoText.Text = layer.Name + " · " + ts.Name;
        UpdateBrushUi();
        BuildTilesetsList();
        BuildLayersList();
        BuildTerrainGrid();
        MapCanvas.InvalidateVisual();
    }

    /// <summary>Brush region chosen in the picker: a single tile or a rectangle
    /// of tiles.</summary>
    private void OnRegionSelected(int col, int row, int cols, int rows)
    {
        // Stored exactly as the picker reports them; clamping only happens in ClampBrush.
        _brushCol = col;
        _brushRow = row;
        _brushW = cols;
        _brushH = rows;
        UpdateBrushUi();
    }

    private void ApplyOrientation(Func<TileId, TileId> op)
    {
        // Orientation operations act on a TileId, so the brush flags are wrapped in one built from
        // index 1, the operation applied and only the resulting flags kept.
        TileId oriented = op(TileId.FromIndex(1, _brushFlip, _brushMirror, _brushRotate));
        _brushFlip = oriented.Flip;
        _brushMirror = oriented.Mirror;
        _brushRotate = oriented.Rotate;
        UpdateOrientationButtons();
        UpdateBrushUi();
    }

    private void UpdateOrientationButtons()
    {
        FlipXBtn.Classes.Set("accent", _brushFlip);
        FlipXBtn.Classes.Set("shadow2", _brushFlip);
        FlipYBtn.Classes.Set("accent", _brushMirror);
        FlipYBtn.Classes.Set("shadow2", _brushMirror);
        RotateBtn.Classes.Set("accent", _brushRotate);
        RotateBtn.Classes.Set("shadow2", _brushRotate);
    }

    private void SetBrushSize(int size)
    {
        // Size is kept between 1 and 8: 12 becomes 8 and 0 becomes 1.
        _brushSize = Math.Clamp(size, 1, 8);
        BrushSizeText.Text = _brushSize.ToString();
        UpdateBrushUi();
    }

    private void ToggleRandom()
    {
        _randomMode = !_randomMode;
        RandomBtn.Classes.Set("accent", _randomMode);
        RandomBtn.Classes.Set("shadow2", _randomMode);
        UpdateBrushUi();
    }

    private void ToggleGrid()
    {
        _showGrid = !_showGrid;
        MapCanvas.ShowGrid = _showGrid;
        GridToggleBtn.Classes.Set("accent", _showGrid);
        MapCanvas.InvalidateVisual();
    }

    /// <summary>Toggles autotile painting and reports the resulting mode in the
    /// status bar.</summary>
    private void ToggleAutotile()
    {
        _autotile = !_autotile;
        AutotileBtn.Classes.Set("accent", _autotile);
        AutotileBtn.Classes.Set("shadow2", _autotile);
        Tileset? ts = _map?.ActiveLayer?.Tileset;
        // interior is true only when autotile is on, AutotileActive holds, a tileset exists, and
        // the mask-0 tile at the brush position is empty.
        bool interior = _autotile && AutotileActive && ts is not null
            && Autotiler.TileForMask(ts, _brushCol, _brushRow, 0).IsEmpty;
        // The message is chosen in priority order: off, then a selected terrain, then missing
        // setup, then the interior case, and otherwise plain autotile on.
        StatusOk(!_autotile
            ? Localizer.T("TmPathsOff")
            : ActiveTerrain is not null
                ? Localizer.T("TmPathsOn")
                : !AutotileActive
                    ? Localizer.T("TmPathsNeedSetup")
                    : interior
                        ? Localizer.T("RoomAutotileZero")
                        : Localizer.T("TmAutotileOn"));
        UpdateBrushUi();
    }

    /// <summary>Brush tile at a 0-based offset inside the selection region,
    /// carrying the brush's flip/mirror/rotate.</summary>
    private TileId BrushTileAt(int bx, int by, Tileset ts)
    {
        int tileCol = _brushCol + bx;
        // Tiles are numbered row-major: with 10 columns, brush origin (2,1) and offset (1,0) give
        // id 13.
        int id = (_brushRow + by) * ts.Columns + tileCol;
        // The column check stops a region wider than the tileset wrapping into the next row;
        // anything outside the tileset paints empty.
        if (tileCol >= ts.Columns || id < 0 || id >= ts.Count)
        {
            return TileId.Empty;
        }
        return TileId.FromIndex(id, _brushFlip, _brushMirror, _brushRotate);
    }

    /// <summary>For a selection region, each placed tile as
    /// <c>(anchorX, anchorY, tile)</c>: the block is flipped/mirrored as a
    /// whole (like one tile), not per tile.</summary>
    private IEnumerable<(int AnchorX, int AnchorY, TileId Tile)> BrushPlacements(Tileset ts)
    {
        for (int by = 0; by < _brushH; by++)
        {
            for (int bx = 0; bx < _brushW; bx++)
            {
                // Flip and mirror reverse the anchor positions while each tile keeps its own
                // flags: width 3 flipped sends bx 0 to anchor 2, so the whole block appears
                // mirrored.
                int anchorX = _brushFlip ? _brushW - 1 - bx : bx;
                int anchorY = _brushMirror ? _brushH - 1 - by : by;
                yield return (anchorX, anchorY, BrushTileAt(bx, by, ts));
            }
        }
    }

    private void UpdateBrushUi()
    {
        Tileset? ts = CurrentTileset;
        // Row-major index of the region's top-left tile, shown only in the single-tile badge.
        int primary = ts is null ? 0 : _brushRow * ts.Columns + _brushCol;
        // Badge priority is autotile or terrain first, then random scatter, then a block of more
        // than one tile, and otherwise the tile index.
        BrushIndexText.Text = AutotileActive
            ? Localizer.T(ActiveTerrain is not null ? "TmPathsBadge" : "TmAutotileBadge")
            : _randomMode
                ? Localizer.T("TmRandomBadge")
                : _brushW * _brushH > 1
                    ? Localizer.T("TmBlockBadge", _brushW, _brushH)
                    : Localizer.T("EdTileAt", primary);
        var flags = new List<string>();
        if (_brushFlip)
        {
            flags.Add("flip-x");
        }
        if (_brushMirror)
        {
            flags.Add("flip-y");
        }
        if (_brushRotate)
        {
            flags.Add("rot90");
        }
        if (_brushSize > 1)
        {
            flags.Add(Localizer.T("TmSizeBadge", _brushSize));
        }
        // Flags are joined with a dot separator, e.g. "flip-x · rot90"; with none the localized
        // no-flip text is shown.
        BrushFlagsText.Text = flags.Count > 0 ? string.Join(" · ", flags) : Localizer.T("TmNoFlip");
        UpdateBrushPreview(ts);
    }

    private void UpdateBrushPreview(Tileset? ts)
    {
        if (ts is null)
        {
            BrushImage.Source = null;
            MapCanvas.SetPreview(null, 0, 0, 1, 1);
            return;
        }
        // In autotile mode the footprint repeats the mask-15 tile, taken from the active terrain
        // when one is set and otherwise from the block at the brush position.
        if (AutotileActive)
        {
            // Terrain mode: the brush shows the interior tile of the active
            // terrain, or of the autotile block at the brush position.
            TileId source = ActiveTerrain is { } terrain
                ? Autotiler.TileForMask(terrain, 15)
                : Autotiler.TileForMask(ts, _brushCol, _brushRow, 15);
            // A one-tile pixel buffer feeds the sidebar image; the canvas preview is the same tile
            // repeated brush-size times each way.
            uint[] single = new uint[ts.TileWidth * ts.TileHeight];
            ts.ComposeTile(source, single, ts.TileWidth, ts.TileHeight, 0, 0);
            BrushImage.Source = FleckAssets.ToBitmap(ToImage(single, ts.TileWidth, ts.TileHeight));
            MapCanvas.SetPreview(
                TiledFootprint(ts, source, _brushSize),
                ts.TileWidth * _brushSize,
                ts.TileHeight * _brushSize,
                _brushSize,
                _brushSize);
            return;
        }
        // Random scatter and a single tile at size above 1 share the tiled preview of the top-left
        // tile; a 1×1 brush at size 1 falls through to the block path, which yields the same
        // one-tile image.
        if (_randomMode || (_brushW == 1 && _brushH == 1 && _brushSize > 1))
        {
            // Single tile, or scatter: the cursor shows the top-left brush
            // tile stamped brush-size-by-brush-size.
            TileId source = BrushTileAt(0, 0, ts);
            uint[] single = new uint[ts.TileWidth * ts.TileHeight];
            ts.ComposeTile(source, single, ts.TileWidth, ts.TileHeight, 0, 0);
            BrushImage.Source = FleckAssets.ToBitmap(ToImage(single, ts.TileWidth, ts.TileHeight));
            MapCanvas.SetPreview(
                TiledFootprint(ts, source, _brushSize),
                ts.TileWidth * _brushSize,
                ts.TileHeight * _brushSize,
                _brushSize,
                _brushSize);
            return;
        }
        // Block previews ignore _brushSize: the buffer is exactly the region, with each tile
        // composed at its flip-adjusted anchor.
        int width = _brushW * ts.TileWidth;
        int height = _brushH * ts.TileHeight;
        uint[] composed = new uint[width * height];
        foreach ((int ax, int ay, TileId tile) in BrushPlacements(ts))
        {
            ts.ComposeTile(tile, composed, width, height, ax * ts.TileWidth, ay * ts.TileHeight);
        }
        BrushImage.Source = FleckAssets.ToBitmap(ToImage(composed, width, height));
        MapCanvas.SetPreview(composed, width, height, _brushW, _brushH);
    }

    /// <summary>N×N composited tiles — the exact tiled multi-tile preview.</summary>
    private static uint[] TiledFootprint(Tileset ts, TileId tile, int n)
    {
        // With 16-pixel tiles and n 3 the buffer is 48×48 and holds nine copies of the tile.
        int width = ts.TileWidth * n;
        int height = ts.TileHeight * n;
        var buffer = new uint[width * height];
        for (int by = 0; by < n; by++)
        {
            for (int bx = 0; bx < n; bx++)
            {
                ts.ComposeTile(tile, buffer, width, height, bx * ts.TileWidth, by * ts.TileHeight);
            }
        }
        return buffer;
    }

    private void OnCellPressed(int x, int y, PointerPressedEventArgs e)
    {
        TileLayer? layer = _map?.ActiveLayer;
        if (layer is null || !layer.InBounds(x, y))
        {
            return;
        }
        // A right-button press means erase for fill and for strokes; Pick ignores it.
        bool erase = e.GetCurrentPoint(MapCanvas).Properties.IsRightButtonPressed;
        switch (_tool)
        {
            case Tool.Fill:
                // Fill uses only the region's top-left tile, or empty when erasing, and is one
                // history step.
                layer.FloodFill(x, y, erase ? TileId.Empty : BrushTileAt(0, 0, layer.Tileset));
                PushHistory();
                MapCanvas.Refresh();
                return;
            case Tool.Pick:
                TileId picked = layer.Get(x, y);
                if (!picked.IsEmpty)
                {
                    // The picked index is split back into column and row: 13 with 10 columns gives
                    // column 3, row 1, and the brush shrinks to that single tile with the picked
                    // orientation.
                    _brushCol = picked.Index % layer.Tileset.Columns;
                    _brushRow = picked.Index / layer.Tileset.Columns;
                    _brushW = _brushH = 1;
                    _brushFlip = picked.Flip;
                    _brushMirror = picked.Mirror;
                    _brushRotate = picked.Rotate;
                    Picker.SelectRegion(_brushCol, _brushRow, 1, 1);
                    UpdateOrientationButtons();
                    UpdateBrushUi();
                }
                return;
        }
        // Every other tool opens a stroke, and the pressed cell is plotted at once so a click
        // without dragging still paints.
        _stroking = true;
        _strokeErase = erase;
        _lastCell = (x, y);
        PlotCell(x, y, erase);
        MapCanvas.Refresh();
    }

    private void OnCellDragged(int x, int y)
    {
        if (!_stroking || _map?.ActiveLayer is null)
        {
            return;
        }
        // Only Stamp and Erase plot while dragging; other stroking tools paint just the pressed
        // cell.
        if (_tool is Tool.Stamp or Tool.Erase)
        {
            // Interpolating from the last cell keeps fast drags from leaving gaps; a stroke started
            // with the right button keeps erasing along the drag.
            PlotLine(_lastCell.Item1, _lastCell.Item2, x, y, _strokeErase);
            _lastCell = (x, y);
            MapCanvas.Refresh();
        }
    }

    private void OnCellReleased(int x, int y)
    {
        // A stroke becomes a single history entry on release, however many cells it touched.
        if (_stroking)
        {
            PushHistory();
        }
        _stroking = false;
    }

    private void OnCellHover((int X, int Y)? cell)
    {
        // Coordinates are zero-padded to two digits, so cell (3,12) shows "x 03 · y 12"; a null
        // cell shows dashes.
        CoordsText.Text = cell is { } c ? $"x {c.X:00} · y {c.Y:00}" : "x — · y —";
    }

    private void UpdateZoomUi()
    {
        ZoomText.Text = $"ZOOM {MapCanvas.ZoomPercent}%";
    }
}
