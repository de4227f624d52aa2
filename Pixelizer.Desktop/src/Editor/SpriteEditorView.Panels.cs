using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Pixelizer.Desktop.I18n;
using Pixelizer.Desktop.Projects;
using Image = Avalonia.Controls.Image;

namespace Pixelizer.Desktop.Editor;

// ---------------- Sprite editor methods (partial class SpriteEditorView) ----------
public partial class SpriteEditorView
{
    private void BuildToolRail()
    {
        foreach (var (tool, label, icon) in ToolDefs)
        {
            var image = new Image
            {
                Width = 24,
                Height = 24,
                Source = FleckAssets.ToBitmap(RenderIcon(icon))
            };
            // Nearest-neighbour scaling keeps the small glyph's pixels hard-edged at 24 px.
            RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.None);
            var button = new Button
            {
                Width = 40,
                Height = 40,
                Padding = new Thickness(0),
                Content = image,
                Focusable = false,
            };
            button.Classes.Add("fleck");
            ToolTip.SetTip(button, $"{label} ({Hotkeys.Display($"Tool{tool}")})");
            button.Click += (_, _) => SetTool(tool);
            _toolButtons.Add((button, tool));
            ToolRailPanel.Children.Add(button);
        }
        // Like the tool buttons, these are made non-focusable, so clicking them does not take
        // keyboard focus.
        RotateBtn.Focusable = false;
        MirrorBtn.Focusable = false;
        GridToggleBtn.Focusable = false;
        BrushPlusBtn.Focusable = false;
        BrushMinusBtn.Focusable = false;
        BrushShapeBtn.Focusable = false;
        PixelPerfectBtn.Focusable = false;
    }

    private void UpdateHotkeyTips()
    {
        foreach (var (button, tool) in _toolButtons)
        {
            // Every entry in `_toolButtons` was built from ToolDefs, so First always finds its
            // label.
            var label = ToolDefs.First(d => d.tool == tool).label;
            ToolTip.SetTip(button, $"{label} ({Hotkeys.Display($"Tool{tool}")})");
        }
        ToolTip.SetTip(RotateBtn, Localizer.T("EdRotateTipDyn", Hotkeys.Display("RotateCw"), Hotkeys.Display("RotateCcw")));
        ToolTip.SetTip(MirrorBtn, Localizer.T("EdMirrorTipDyn", Hotkeys.Display("MirrorX")));
        ToolTip.SetTip(GridToggleBtn, Localizer.T("EdGridTipDyn", Hotkeys.Display("GridToggle")));
        ToolTip.SetTip(BrushPlusBtn, Localizer.T("EdBrushPlusTipDyn", Hotkeys.Display("BrushBigger")));
        ToolTip.SetTip(BrushMinusBtn, Localizer.T("EdBrushMinusTipDyn", Hotkeys.Display("BrushSmaller")));
        ToolTip.SetTip(PixelPerfectBtn, Localizer.T("EdPixelPerfectTipDyn", Hotkeys.Display("PixelPerfect")));
        ToolTip.SetTip(ColorSwapBtn, Localizer.T("EdColorSwapTipDyn", Hotkeys.Display("SwapColors")));
        // Swatch tips name the cycle keys, so they are refreshed with the other hotkey tips.
        foreach (var (outer, _) in _swatches)
            ToolTip.SetTip(outer, PaletteSwatchTip());
    }

    // Tool glyphs as square palette pictures:
    // . = clear, O = ink, F = cream, T = teal.
    private static Image<Rgba32> RenderIcon(string[] rows)
    {
        // The icon is square with a side equal to the row count, so every row needs at least that
        // many characters.
        int size = rows.Length;
        var image = new Image<Rgba32>(size, size);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                image[x, y] = rows[y][x] switch
                {
                    'O' => Rgba32.ParseHex("#1c1a17"),
                    'F' => Rgba32.ParseHex("#f2ede1"),
                    'T' => Rgba32.ParseHex("#a9e838"),
                    _ => new Rgba32(0, 0, 0, 0)
                };
        return image;
    }

    private void BuildPalette()
    {
        PalettePanel.Children.Clear();
        _swatches.Clear();

        for (int i = 0; i < _palColors.Count; i++)
        {
            int index = i;
            // The outer border carries the selection frame; the inner one
            // the primary's slash, so the cell stays a flat sample.
            var inner = new Border { BorderBrush = CreamBrush, BorderThickness = new Thickness(0) };
            var outer = new Border
            {
                Width = 33,
                Height = 33,
                Background = BrushFromPacked(_palColors[i]),
                BorderBrush = InkFaintBrush,
                BorderThickness = new Thickness(1),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = inner,
            };
            ToolTip.SetTip(outer, PaletteSwatchTip());
            outer.PointerPressed += async (_, e) =>
            {
                // The press is marked handled before branching, so no mode lets it reach parent
                // handlers.
                e.Handled = true;
                // Right-click picks the swatch into the right-hand slot;
                // single LMB stays the click-to-select vocabulary.
                if (e.GetCurrentPoint(outer).Properties.IsRightButtonPressed)
                { SelectRightPaletteIndex(index); return; }
                // Double-click edits the color (Aseprite); the first click
                // of the pair also selects normally.
                if (e.ClickCount == 2) { await EditPaletteColor(index); return; }
                OnSwatchPressed(index);
            };
            _swatches.Add((outer, inner));
            PalettePanel.Children.Add(outer);
        }
        UpdateSwatchSelection();
    }

    // Plain click/arrow/cycle selection. With "replace" armed, the next
    // swatch pressed is the TARGET: every pixel of the selected color
    // becomes it, committed as one history step.
    private void OnSwatchPressed(int index)
    {
        // A left-hand slot SELECT makes the primary the active slot
        // (Aseprite: clicked palette slot = primary).
        SetActiveSlot(right: false);
        // Replace runs only when a different swatch is pressed and the current selection is a
        // valid index. Pressing the selected swatch again just reselects it and leaves replace
        // armed.
        if (_replaceArmed && index != _palSelected
            && _palSelected >= 0 && _palSelected < _palColors.Count)
        {
            uint from = _palColors[_palSelected];
            uint to = _palColors[index];
            // Replace is disarmed before the remap, so the following SelectPaletteIndex does not
            // rewrite the hint text.
            _replaceArmed = false;
            PalReplaceBtn.Classes.Set("accent", false);
            PalHintText.IsVisible = false;
            RemapColor(from, to);
            SelectPaletteIndex(index);
            // The remap and the new selection are recorded as a single history step, after both
            // are applied.
            PushHistory();
            RefreshAll();
            return;
        }
        SelectPaletteIndex(index);
    }

    private void SelectPaletteIndex(int index)
    {
        // The index is clamped to the palette bounds before it is used to read `_palColors`.
        _palSelected = Math.Clamp(index, 0, _palColors.Count - 1);
        _color = _palColors[_palSelected];
        if (_replaceArmed)
            PalHintText.Text = Localizer.T("EdPalReplaceHint", HexOf(_palColors[_palSelected]));
        UpdateColorUi();
        UpdateSwatchSelection();
    }

    // Right click sets the right-hand slot to the clicked swatch, like
    // right-clicking an Aseprite palette entry to make it the secondary
    // color. The left slot keeps its current pick.
    private void SelectRightPaletteIndex(int index)
    {
        // Out-of-range indices are ignored; cycling and right-clicks pass valid ones.
        if (index < 0 || index >= _palColors.Count) return;
        AssignRightColor(_palColors[index]);
        SetActiveSlot(right: true);
    }

    // Assigns the right-hand slot from a packed RGB; a transparent slot
    // becomes opaque.
    private void AssignRightColor(uint rgb)
    {
        _color2 = rgb;
        // Only alpha 0 is raised, to 255; any partial alpha already in the slot is kept.
        if (_alpha2 == 0) _alpha2 = 255;
    }

    // Aseprite's swap arrows: exchange BOTH slots (with their alphas) and
    // re-point the selection at the new primary.
    private void SwapColors()
    {
        (_color, _color2) = (_color2, _color);
        (_alpha, _alpha2) = (_alpha2, _alpha);
        // FindIndex gives -1 when the new primary is not a palette colour; then no swatch gets the
        // primary frame.
        _palSelected = _palColors.FindIndex(c => c == _color);
        // This re-runs the slot refresh with the unchanged active side, so the alpha strip and
        // picker pick up the swapped values.
        SetActiveSlot(_rightActive);
    }

    // Palette-cycle keys step the RELEVANT swatch: the primary normally,
    // the right-hand slot when the right one is active.
    private void CyclePalette(int delta)
    {
        if (_palColors.Count == 0) return;
        int current = _rightActive
            ? _palColors.FindIndex(c => c == _color2)
            : _palSelected;
        // A current index below zero means the slot's colour is not in the palette, or nothing is
        // selected. Stepping forward then starts at the first swatch and stepping back at the
        // last, instead of stepping from -1.
        int next = current < 0
            ? (delta > 0 ? 0 : _palColors.Count - 1)
            : ((current + delta) % _palColors.Count + _palColors.Count) % _palColors.Count;
        if (_rightActive) SelectRightPaletteIndex(next);
        else SelectPaletteIndex(next);
    }

    // Which of the two stacked slots is being edited: the inline picker,
    // palette-cycle keys and the alpha strip act on the ACTIVE one.
    // Right-clicks activate the right-hand slot; selecting from the left
    // palette activates the left.
    private void SetActiveSlot(bool right)
    {
        _rightActive = right;
        // Alpha is slot-owned: the strip reads the active slot.
        SyncAlphaSlider();
        // The open inline picker re-seeds from the slot that just became
        // active instead of editing the old.
        if (InlinePickerBody.IsVisible) SeedInlinePicker();
        UpdateColorUi();
        UpdateSwatchSelection();
    }

    // The alpha strip mirrors the ACTIVE slot without firing its
    // value-changed handler (suppressed flag).
    private void SyncAlphaSlider()
    {
        // The flag is raised only around this assignment, so the slider's own change handler does
        // not write the value back into a slot.
        _alphaSuppress = true;
        // Alpha is stored as 0–255 and the strip shows 0–100. For example, alpha 128 / 2.55 =
        // 50.2, which rounds to 50.
        AlphaSlider.Value = Math.Round(ActiveAlpha / 2.55);
        _alphaSuppress = false;
    }

    // Swatch tooltip names the live cycle keys.
    private string PaletteSwatchTip() =>
        Localizer.T("EdPalSwatchTipDyn", Hotkeys.Display("PalPrev"), Hotkeys.Display("PalNext"));

    // Primary swatch wears the thick ink frame plus inner slash; the
    // right-hand slot's swatch a medium ink frame. A transparent right
    // hand marks nothing.
    private void UpdateSwatchSelection()
    {
        // -1 never matches a row index, so a transparent right slot frames no swatch.
        int secondary = _alpha2 == 0 ? -1
            : _palColors.FindIndex(c => c == _color2);

        for (int i = 0; i < _swatches.Count; i++)
        {
            bool primary = i == _palSelected;
            // When both slots hold the same colour, the swatch shows only the primary frame.
            bool sec = !primary && i == secondary;
            _swatches[i].outer.BorderBrush = (primary || sec) ? InkBrush : InkFaintBrush;
            _swatches[i].outer.BorderThickness = new Thickness(primary ? 3 : sec ? 2 : 1);
            _swatches[i].inner.BorderThickness = new Thickness(primary ? 2 : 0);
        }
    }

    private void BuildLayersList()
    {
        LayersPanel.Children.Clear();
        // A drag cannot survive a rebuild: the source row is gone.
        _dragLayerIndex = -1;
        _isDraggingLayer = false;
        _dragMarker = null;
        // This list holds only rows, so hit-testing ignores the drag marker that is inserted into
        // LayersPanel among them.
        var rowControls = new List<Border>(); // layer-list order, for hit-testing

        for (int i = 0; i < _doc.Layers.Count; i++)
        {
            var layer = _doc.Layers[i];
            int index = i;
            bool active = i == _doc.ActiveLayerIndex;

            var eye = new Button
            {
                Width = 16,
                Height = 16,
                Padding = new Thickness(0),
                Content = layer.Visible ? "●" : "",
                FontSize = 8,
                Focusable = false,
            };
            eye.Classes.Add("fleck");
            if (layer.Visible) eye.Classes.Add("accent");
            eye.Click += (_, e) =>
            {
                e.Handled = true;
                layer.Visible = !layer.Visible;
                _doc.SyncLayerStack();
                // The eye's glyph and accent class are set at build time, so the list is rebuilt
                // to show the new state.
                BuildLayersList();
                RefreshAll();
            };

            var thumb = new Image { Stretch = Stretch.Uniform };
            RenderOptions.SetBitmapInterpolationMode(thumb, BitmapInterpolationMode.None);
            thumb.Source = FleckAssets.ToBitmap(LayerThumb(layer));
            var thumbFrame = new Border
            {
                Width = 24,
                Height = 24,
                BorderBrush = InkBrush,
                BorderThickness = new Thickness(1),
                Background = Theming.FleckTheme.SurfaceSunkenBrush,
                Child = thumb,
            };

            var metaText = new TextBlock
            {
                Text = layer.Meta,
                FontFamily = (FontFamily)Application.Current!.Resources["MonoFont"]!,
                FontSize = 9.5,
                Foreground = MutedBrush,
            };

            var nameStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            nameStack.Children.Add(BuildNameControl(layer, index));
            nameStack.Children.Add(metaText);

            var upBtn = MiniLayerButton("▲", Localizer.T("EdLayerUpTip"), i > 0, _ => MoveLayer(index, -1));
            var downBtn = MiniLayerButton("▼", Localizer.T("EdLayerDownTip"), i < _doc.Layers.Count - 1, _ => MoveLayer(index, 1));
            var renameBtn = MiniLayerButton("✎", Localizer.T("EdLayerRenameTip"), true, _ => BeginRenameLayer(index));
            var deleteBtn = MiniLayerButton("✕", Localizer.T("EdLayerDelTip"), _doc.Layers.Count > 1, _ => DeleteLayer(index));

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 3,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            actions.Children.Add(upBtn);
            actions.Children.Add(downBtn);
            actions.Children.Add(renameBtn);
            actions.Children.Add(deleteBtn);

            var headerRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto") };
            eye.Margin = new Thickness(0, 0, 10, 0);
            thumbFrame.Margin = new Thickness(0, 0, 10, 0);
            Grid.SetColumn(eye, 0); Grid.SetColumn(thumbFrame, 1);
            Grid.SetColumn(nameStack, 2); Grid.SetColumn(actions, 3);
            headerRow.Children.Add(eye);
            headerRow.Children.Add(thumbFrame);
            headerRow.Children.Add(nameStack);
            headerRow.Children.Add(actions);

            var rowStack = new StackPanel();
            rowStack.Children.Add(headerRow);

            if (active)
            {
                // Layer opacity (per-layer alpha) lives in the active
                // layer's expansion.
                var opacity = new Slider
                {
                    Minimum = 0,
                    Maximum = 100,
                    Value = Math.Round(layer.Opacity * 100f),
                    Margin = new Thickness(26, 4, 0, 0),
                };
                opacity.Classes.Add("fleck");
                opacity.PropertyChanged += (_, e) =>
                {
                    if (e.Property != RangeBase.ValueProperty) return;
                    layer.Opacity = (float)(opacity.Value / 100.0);
                    _doc.SyncLayerStack();
                    metaText.Text = layer.Meta;
                    RefreshAll();
                };
                // Drag-release commits the opacity as one undo step.
                opacity.PointerCaptureLost += (_, _) => PushHistory();
                rowStack.Children.Add(opacity);
            }

            var row = new Border
            {
                Padding = new Thickness(10, 9),
                Background = active ? (IBrush)Application.Current!.Resources["HalftoneGreen"]! : CreamBrush,
                BorderBrush = InkBrush,
                BorderThickness = new Thickness(0, 0, 0, i < _doc.Layers.Count - 1 ? 1 : 0),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = rowStack,
            };

            // Click selects; dragging a row onto another slot reorders.
            row.PointerPressed += (_, e) =>
            {
                e.Handled = true;
                if (_doc.ActiveLayerIndex != index)
                {
                    _doc.ActiveLayerIndex = index;
                    // Selecting another row cancels an inline rename that belongs to a different
                    // row.
                    if (_renamingLayer != index) _renamingLayer = -1;
                    // On a first press the row is only activated; a drag can start from a row only
                    // once it is already active.
                    BuildLayersList();
                    return;
                }

                _dragLayerIndex = index;
                // Starting with the target at the row's own slot means a release without movement
                // maps to no move.
                _dragTargetSlot = index; // own slot = drop nowhere
                _dragStartPoint = e.GetPosition(LayersPanel);
                _isDraggingLayer = false;
                // Capturing the pointer keeps move and release events on this row while the
                // pointer crosses other rows.
                e.Pointer.Capture(row);
            };
            row.PointerMoved += (_, e) =>
            {
                // Only the row that started the press reacts, and only while the left button is
                // held.
                if (_dragLayerIndex != index || !e.GetCurrentPoint(row).Properties.IsLeftButtonPressed) return;
                var pos = e.GetPosition(LayersPanel);
                if (!_isDraggingLayer)
                {
                    // Vertical motion under 4 px is not treated as a drag, so a slightly shaky
                    // click does not reorder layers.
                    if (Math.Abs(pos.Y - _dragStartPoint.Y) < 4) return; // dead zone = plain click
                    _isDraggingLayer = true;
                    row.Opacity = 0.45;
                    // Gold insertion marker above the source row.
                    _dragMarker = new Border
                    {
                        Height = 3,
                        Background = Theming.FleckTheme.GoldBrush,
                    };
                    // Inserting at the source index puts the marker directly above the source row,
                    // since the panel holds only rows at this point.
                    LayersPanel.Children.Insert(index, _dragMarker);
                }

                // Stack is top-down: the slot is the row whose mid-line the
                // pointer is above; below every mid-line means last.
                int target = rowControls.Count;
                for (int t = 0; t < rowControls.Count; t++)
                {
                    var b = rowControls[t].Bounds;
                    // The first row whose mid-line lies below the pointer gives the slot; if none
                    // does, the slot stays at Count, after the last row.
                    if (pos.Y < (b.Top + b.Bottom) / 2) { target = t; break; }
                }
                // The marker is moved only when the slot changes, not on every pointer move.
                if (target != _dragTargetSlot && _dragMarker != null)
                {
                    _dragTargetSlot = target;
                    LayersPanel.Children.Remove(_dragMarker);
                    LayersPanel.Children.Insert(target, _dragMarker);
                }
                e.Handled = true;
            };
            row.PointerReleased += (_, e) =>
            {
                if (_dragLayerIndex != index) return;
                // Capture is released before any rebuild, since the captured row may be removed by
                // it.
                e.Pointer.Capture(null);
                bool dragged = _isDraggingLayer;
                int from = _dragLayerIndex;
                int slot = _dragTargetSlot;
                _dragLayerIndex = -1;
                _isDraggingLayer = false;
                // The marker is removed even for a plain click; for a plain click it is null and
                // this is skipped.
                if (_dragMarker != null) { LayersPanel.Children.Remove(_dragMarker); _dragMarker = null; }
                row.Opacity = 1;
                if (dragged)
                {
                    // Slot s inserts above row s; moving down drops above
                    // the target, so the destination shifts back by one.
                    int to = slot > from ? slot - 1 : slot;
                    // Dropping on the own slot, or on the slot just below it, maps back to `from`.
                    // That is a no-op, so no history step or rebuild happens.
                    if (to != from)
                    {
                        _doc.MoveLayer(from, to);
                        PushHistory();
                        BuildLayersList();
                        RefreshAll();
                    }
                }
                e.Handled = true;
            };

            LayersPanel.Children.Add(row);
            rowControls.Add(row);
        }
    }

    private Control BuildNameControl(PixelLayer layer, int index)
    {
        // Double-click the name (or its rename button) to edit inline; Enter
        // commits, Esc cancels, focus loss commits.
        if (_renamingLayer != index)
        {
            var nameText = new TextBlock { Text = layer.Name, FontSize = 12.5, FontWeight = FontWeight.SemiBold };
            ToolTip.SetTip(nameText, Localizer.T("EdLayerRenameTip"));
            nameText.DoubleTapped += (_, _) => BeginRenameLayer(index);
            return nameText;
        }

        var box = new TextBox
        {
            Text = layer.Name,
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            Padding = new Thickness(4, 1),
            MinHeight = 0,
            Background = CreamBrush,
            BorderBrush = InkBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(0),
        };
        box.KeyDown += (_, e) =>
        {
            // A null text keeps the old name.
            if (e.Key == Key.Enter) FinishRenameLayer(index, box.Text ?? layer.Name, focusCanvas: true);
            else if (e.Key == Key.Escape) { _renamingLayer = -1; BuildLayersList(); }
        };
        // Focus loss also commits, but does not move focus to the canvas.
        box.LostFocus += (_, _) => FinishRenameLayer(index, box.Text ?? layer.Name, focusCanvas: false);
        // Focus and select-all run once the box is in the visual tree, so typing replaces the
        // whole name.
        box.AttachedToVisualTree += (_, _) => { box.Focus(); box.SelectAll(); };
        return box;
    }

    private void BeginRenameLayer(int index)
    {
        _doc.ActiveLayerIndex = index;
        // The rename index must be set before the rebuild, because BuildNameControl reads it to
        // choose a TextBox over a TextBlock.
        _renamingLayer = index;
        BuildLayersList();
    }
}
