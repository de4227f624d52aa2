/*
 * Handles the sprite editor's side panels: layer buttons, palette editing, saving and loading, the
 * inline HSV color popup, tool, brush and color state, and the undo stack. Colors travel as packed
 * uints with red in the lowest byte, then green, then blue, and alpha in the top byte. Actions
 * that change pixels or layers mostly mutate _doc, call PushHistory to snapshot it, and then
 * rebuild lists and call RefreshAll. Palette edits set _palDirty through MarkPaletteDirty, and
 * saving or loading clears it. The inline picker keeps its color in _inlineH/_inlineS/_inlineV,
 * and SyncInlinePicker pushes that into the controls while _inlineSuppress stops the text handlers
 * from reacting to its own writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Pixelizer.Ai;
using Pixelizer.Core;
using Pixelizer.Desktop.I18n;
using Pixelizer.Desktop.Projects;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Desktop.Editor;

public partial class SpriteEditorView
{
    #region Layers panel

    /// <summary>
    /// Builds an 18×18 non-focusable button, so keyboard focus stays where it was. The Click
    /// handler marks the routed event handled before running onClick, which stops it bubbling on to
    /// the controls that contain the button.
    /// </summary>
    private static Button MiniLayerButton(string glyph, string tip, bool enabled, Action<Avalonia.Interactivity.RoutedEventArgs> onClick)
    {
        var btn = new Button
        {
            Width = 18,
            Height = 18,
            Padding = new Thickness(0),
            Content = glyph,
            FontSize = 8,
            Focusable = false,
            IsEnabled = enabled
        };
        btn.Classes.Add("fleck");
        ToolTip.SetTip(btn, tip);
        btn.Click += (_, e) =>
        {
            e.Handled = true;
            onClick(e);
        };
        return btn;
    }

    /// <summary>
    /// Copies the layer into a new image at full document size, one image pixel per document pixel.
    /// The layer's packed value is used directly as the Rgba32 PackedValue, which works because
    /// both put red in the low byte and alpha in the high byte.
    /// </summary>
    private SixLabors.ImageSharp.Image<Rgba32> LayerThumb(PixelLayer layer)
    {
        // Transparent — the panel's own checker pattern shows through.
        var img = new SixLabors.ImageSharp.Image<Rgba32>(_doc.Width, _doc.Height);
        for (var y = 0; y < _doc.Height; y++)
        {
            for (var x = 0; x < _doc.Width; x++)
            {
                img[x, y] = new Rgba32 { PackedValue = layer.Get(x, y) };
            }
        }

        return img;
    }

    /// <summary>Moves a layer one step up (toward front) or down.</summary>
    private void MoveLayer(int index, int delta)
    {
        // Example: with 3 layers, index 2 and delta +1 gives to = 3, which is out of range. The
        // method returns without pushing history.
        var to = index + delta;
        if (to < 0 || to >= _doc.Layers.Count)
        {
            return;
        }

        _doc.SwapLayers(index, to);
        // Keep the active selection on the same layer object.
        if (_doc.ActiveLayerIndex == index)
        {
            _doc.ActiveLayerIndex = to;
        }
        else if (_doc.ActiveLayerIndex == to)
        {
            _doc.ActiveLayerIndex = index;
        }

        PushHistory();
        BuildLayersList();
        RefreshAll();
    }

    /// <summary>
    /// The active index is shifted so it keeps pointing at the same layer object where possible.
    /// Example: with 4 layers, active 2 and index 0 deleted, active becomes 1. With active 3 and
    /// index 1 deleted, the count drops to 3 and active is clamped to 2. If the active layer itself
    /// is deleted, the index stays put and now selects the layer that followed it.
    /// </summary>
    private void DeleteLayer(int index)
    {
        if (_doc.Layers.Count <= 1)
        {
            return; // a sprite needs at least one layer
        }

        // The index is read before removal so the adjustment below can compare it against the
        // removed index.
        var active = _doc.ActiveLayerIndex;
        _doc.RemoveLayerAt(index);
        if (active >= _doc.Layers.Count)
        {
            active = _doc.Layers.Count - 1;
        }
        else if (active > index)
        {
            active--;
        }

        _doc.ActiveLayerIndex = active;
        PushHistory();
        BuildLayersList();
        RefreshAll();
    }

    /// <summary>
    /// The name counts from the current layer count, so adding to 2 layers gives "Layer 3". Names
    /// can repeat after deletions.
    /// </summary>
    private void AddLayer()
    {
        // AddLayer already makes the new layer active.
        _doc.AddLayer($"Layer {_doc.Layers.Count + 1}");
        PushHistory();
        BuildLayersList();
        RefreshAll();
    }

    #endregion

    #region Palette panel

    /// <summary>
    /// Id of the loaded user palette, taken from a saved or loaded palette. While it is null, the
    /// overwrite button is disabled and OverwritePalette does nothing.
    /// </summary>
    private string? _paletteId;
    /// <summary>
    /// Set by ToggleReplaceMode, which also lights the replace button and shows the hint. SetTool
    /// clears it.
    /// </summary>
    private bool _replaceArmed;

    /// <summary>
    /// Out-of-range indexes only flash a hint. A picked color replaces the swatch, and the
    /// secondary slot follows if it held the old color. Every pixel with the old RGB is then
    /// remapped across all layers, and the change is recorded as one history step.
    /// </summary>
    private async Task EditPaletteColor(int index)
    {
        if (index < 0 || index >= _palColors.Count)
        {
            FlashHint(Localizer.T("EdPalSwatchHint"));
            return;
        }

        var old = _palColors[index];
        var picked = await _colorPicker.ShowAsync(old);
        EdCanvas.Focus(); // keyboard shortcuts back to the canvas
        // A null picker result or an unchanged color ends here, leaving pixels and history
        // untouched.
        if (picked is not uint updated || updated == old)
        {
            return;
        }

        _palColors[index] = updated;
        if (_color2 == old)
        {
            _color2 = updated;
        }

        RemapColor(old, updated);
        MarkPaletteDirty();
        BuildPalette();
        SelectPaletteIndex(index);
        PushHistory();
        RefreshAll();
    }

    /// <summary>
    /// The picker is seeded with the current primary color. The new color is appended and selected.
    /// No pixels change, so no history step is pushed.
    /// </summary>
    private async Task AddPaletteColor()
    {
        var picked = await _colorPicker.ShowAsync(_color);
        EdCanvas.Focus();
        if (picked is not uint added)
        {
            return;
        }

        _palColors.Add(added);
        MarkPaletteDirty();
        BuildPalette();
        SelectPaletteIndex(_palColors.Count - 1);
    }

    #endregion

    #region Inline color popup

    // Which slot the inline picker writes.
    private bool _rightActive;

    /// <summary>
    /// Handles three cases. Pressing the slot the open picker targets closes it. Pressing the other
    /// slot while it is open only retargets it. Pressing any slot while it is closed seeds the
    /// picker from that slot's color and shows it.
    /// </summary>
    private void OnSlotPressed(bool right)
    {
        // Pressing the same slot again closes the picker.
        if (InlinePickerBody.IsVisible && _rightActive == right)
        {
            CloseInlinePicker();
            return;
        }

        SetActiveSlot(right);
        if (InlinePickerBody.IsVisible)
        {
            return; // already open for the other slot — just retarget
        }

        SeedInlinePicker();
        InlinePickerBody.IsVisible = true;
    }

    /// <summary>
    /// Unpacks the low three bytes of the active color into HSV. The alpha byte is ignored, since
    /// the inline picker edits only RGB.
    /// </summary>
    private void SeedInlinePicker()
    {
        var color = ActiveColor;
        (_inlineH, _inlineS, _inlineV) = RgbToHsv((byte)(color & 0xFF), (byte)((color >> 8) & 0xFF), (byte)((color >> 16) & 0xFF));
        SyncInlinePicker();
    }

    private void CloseInlinePicker()
    {
        InlinePickerBody.IsVisible = false;
        EdCanvas.Focus(); // keyboard shortcuts back to the canvas
    }

    /// <summary>
    /// Packs the HSV state back to RGB with alpha forced to 0xFF. Example: h=0, s=1, v=1 gives
    /// (255,0,0), which packs to 0xFF0000FF. For the left slot, the palette selection becomes the
    /// matching swatch index, or -1 when the color is not in the palette.
    /// </summary>
    private void CommitInlinePicker()
    {
        var (r, g, b) = HsvToRgb(_inlineH, _inlineS, _inlineV);
        var packed = r | ((uint)g << 8) | ((uint)b << 16) | 0xFF000000u;

        if (_rightActive)
        {
            AssignRightColor(packed);
        }
        else
        {
            _color = packed;
            _palSelected = _palColors.FindIndex(c => c == packed);
        }

        SyncAlphaSlider();
        UpdateColorUi();
        UpdateSwatchSelection();
        CloseInlinePicker();
    }

    /// <summary>
    /// Acts only while the left button is held. Horizontal position sets saturation, rising from
    /// left to right. Vertical position sets value, with the top at 1. Example: a point halfway
    /// across gives s=0.5. Clamping pins drags outside the square to its edges.
    /// </summary>
    private void OnInlineSvPointer(object? sender, PointerEventArgs e)
    {
        if (!e.GetCurrentPoint(InlineSvHost).Properties.IsLeftButtonPressed)
        {
            return;
        }

        var p = e.GetPosition(InlineSvHost);
        _inlineS = Math.Clamp(p.X / InlineSvHost.Bounds.Width, 0, 1);
        _inlineV = Math.Clamp(1 - p.Y / InlineSvHost.Bounds.Height, 0, 1);
        SyncInlinePicker(skipHex: false, skipRgb: false);
        e.Handled = true;
    }

    /// <summary>
    /// Hue runs from 0 at the top to 360 at the bottom, so a point halfway down gives 180. The
    /// bottom edge yields 360, which HsvToRgb turns back into red.
    /// </summary>
    private void OnInlineHuePointer(object? sender, PointerEventArgs e)
    {
        if (!e.GetCurrentPoint(InlineHueHost).Properties.IsLeftButtonPressed)
        {
            return;
        }

        var p = e.GetPosition(InlineHueHost);
        _inlineH = Math.Clamp(p.Y / InlineHueHost.Bounds.Height, 0, 1) * 360;
        SyncInlinePicker(skipHex: false, skipRgb: false);
        e.Handled = true;
    }

    /// <summary>
    /// Partial or invalid text such as "#f0" is ignored until it parses. The hex box is skipped on
    /// sync so the user's typing is not rewritten, leaving "f00" as typed rather than changing it
    /// to "#FF0000".
    /// </summary>
    private void OnInlineHexEdited()
    {
        if (_inlineSuppress)
        {
            return;
        }

        if (TryParseHexColor(InlineHexBox.Text, out var r, out var g, out var b))
        {
            (_inlineH, _inlineS, _inlineV) = RgbToHsv(r, g, b);
            SyncInlinePicker(skipHex: true, skipRgb: false);
        }
    }

    /// <summary>
    /// All three boxes must parse as bytes, so any empty box or value above 255 leaves the picker
    /// unchanged.
    /// </summary>
    private void OnInlineRgbEdited()
    {
        if (_inlineSuppress)
        {
            return;
        }

        if (byte.TryParse(InlineRBox.Text, out var r)
            && byte.TryParse(InlineGBox.Text, out var g)
            && byte.TryParse(InlineBBox.Text, out var b))
        {
            (_inlineH, _inlineS, _inlineV) = RgbToHsv(r, g, b);
            SyncInlinePicker(skipHex: false, skipRgb: true);
        }
    }

    /// <summary>
    /// Derives the RGB preview and a full-saturation, full-value color of the same hue for the SV
    /// square's background. The markers are positioned from the HSV fractions. The skip flags leave
    /// the box the user is typing in alone.
    /// </summary>
    private void SyncInlinePicker(bool skipHex = false, bool skipRgb = false)
    {
        var (r, g, b) = HsvToRgb(_inlineH, _inlineS, _inlineV);
        var (hr, hg, hb) = HsvToRgb(_inlineH, 1, 1);
        InlineSvHueLayer.Background = new SolidColorBrush(Color.FromRgb(hr, hg, hb));
        InlineSvMarker.Margin = new Thickness(_inlineS * InlineSvSize - 6, (1 - _inlineV) * InlineSvSize - 6, 0, 0);
        InlineHueMarker.Margin = new Thickness(0, _inlineH / 360 * InlineHueHeight - 1.5, 0, 0);
        InlinePreviewSwatch.Background = new SolidColorBrush(Color.FromRgb(r, g, b));

        // Writing Text raises the edit handlers, and this flag makes them return early so a
        // programmatic update cannot feed back into the HSV state.
        _inlineSuppress = true;
        if (!skipHex)
        {
            InlineHexBox.Text = $"#{r:X2}{g:X2}{b:X2}";
        }

        if (!skipRgb)
        {
            InlineRBox.Text = r.ToString();
            InlineGBox.Text = g.ToString();
            InlineBBox.Text = b.ToString();
        }

        _inlineSuppress = false;
    }

    /// <summary>
    /// Standard RGB-to-HSV conversion, giving hue in degrees from 0 to 360 and saturation and value
    /// from 0 to 1. Example: (255,128,0) gives max=1, min=0, delta=1 and h=60×0.502≈30.1, with s=1
    /// and v=1.
    /// </summary>
    private static (double h, double s, double v) RgbToHsv(byte r, byte g, byte b)
    {
        var rf = r / 255.0;
        var gf = g / 255.0;
        var bf = b / 255.0;
        var max = Math.Max(rf, Math.Max(gf, bf));
        var min = Math.Min(rf, Math.Min(gf, bf));
        var delta = max - min;
        var h = 0.0;
        // Grays (delta near zero) keep hue 0.
        if (delta > 1e-6)
        {
            if (max == rf)
            {
                // C#'s % keeps the sign of its left operand, so this can go negative. Example:
                // magenta (255,0,255) gives 60×(-1)=-60, which the check below turns into 300.
                h = 60.0 * (((gf - bf) / delta) % 6.0);
            }
            else if (max == gf)
            {
                h = 60.0 * (((bf - rf) / delta) + 2.0);
            }
            else
            {
                h = 60.0 * (((rf - gf) / delta) + 4.0);
            }
        }

        if (h < 0)
        {
            h += 360;
        }

        // Black has max 0, so saturation is set to 0 rather than dividing by zero.
        var s = max <= 1e-6 ? 0.0 : delta / max;
        return (h, s, max);
    }

    /// <summary>
    /// Picks one of six 60° sectors and adds m to lift the result to the requested value. Example:
    /// h=30, s=1, v=1 gives chroma=1, x=0.5 and m=0, which becomes (255,128,0) after rounding
    /// 127.5. Any h of 300 or more, including 360, lands in the last branch.
    /// </summary>
    private static (byte r, byte g, byte b) HsvToRgb(double h, double s, double v)
    {
        var chroma = v * s;
        var x = chroma * (1 - Math.Abs((h / 60.0 % 2) - 1));
        var m = v - chroma;
        double r1, g1, b1;
        if (h < 60)
        {
            r1 = chroma;
            g1 = x;
            b1 = 0;
        }
        else if (h < 120)
        {
            r1 = x;
            g1 = chroma;
            b1 = 0;
        }
        else if (h < 180)
        {
            r1 = 0;
            g1 = chroma;
            b1 = x;
        }
        else if (h < 240)
        {
            r1 = 0;
            g1 = x;
            b1 = chroma;
        }
        else if (h < 300)
        {
            r1 = x;
            g1 = 0;
            b1 = chroma;
        }
        else
        {
            r1 = chroma;
            g1 = 0;
            b1 = x;
        }

        return (
            (byte)Math.Clamp(Math.Round((r1 + m) * 255.0), 0, 255),
            (byte)Math.Clamp(Math.Round((g1 + m) * 255.0), 0, 255),
            (byte)Math.Clamp(Math.Round((b1 + m) * 255.0), 0, 255));
    }

    /// <summary>
    /// Trims whitespace and every leading '#'. Three-digit shorthand is doubled, so "f80" becomes
    /// "ff8800" and parses to (255,136,0). Upper and lower case are both accepted. Any other length
    /// or a non-hex character fails, with all outputs left at 0.
    /// </summary>
    private static bool TryParseHexColor(string? text, out byte r, out byte g, out byte b)
    {
        r = g = b = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var hex = text.Trim().TrimStart('#');
        if (hex.Length == 3)
        {
            hex = string.Concat(hex.Select(ch => new string(ch, 2)));
        }

        if (hex.Length != 6 || !hex.All(Uri.IsHexDigit))
        {
            return false;
        }

        r = Convert.ToByte(hex.Substring(0, 2), 16);
        g = Convert.ToByte(hex.Substring(2, 2), 16);
        b = Convert.ToByte(hex.Substring(4, 2), 16);
        return true;
    }

    #endregion

    #region Palette actions

    /// <summary>
    /// Refuses to drop below two colors. Pixels are untouched, so no history is pushed. The
    /// selection is clamped afterwards, so deleting index 4 of 5 selects the new last index, 3.
    /// </summary>
    private void DeletePaletteColor()
    {
        if (_palColors.Count <= 2)
        {
            FlashHint(Localizer.T("PalEdErrMin"));
            return;
        }

        if (_palSelected < 0 || _palSelected >= _palColors.Count)
        {
            return;
        }

        _palColors.RemoveAt(_palSelected);
        MarkPaletteDirty();
        BuildPalette();
        SelectPaletteIndex(Math.Min(_palSelected, _palColors.Count - 1));
    }

    /// <summary>
    /// Arming requires a valid swatch selection, while disarming always works. When armed, the hint
    /// shows the selected color's hex.
    /// </summary>
    private void ToggleReplaceMode()
    {
        if (!_replaceArmed)
        {
            if (_palSelected < 0 || _palSelected >= _palColors.Count)
            {
                FlashHint(Localizer.T("EdPalSwatchHint"));
                return;
            }
        }

        _replaceArmed = !_replaceArmed;
        PalReplaceBtn.Classes.Set("accent", _replaceArmed);
        if (_replaceArmed)
        {
            PalHintText.Text = Localizer.T("EdPalReplaceHint", HexOf(_palColors[_palSelected]));
        }

        PalHintText.IsVisible = _replaceArmed;
    }

    /// <summary>
    /// Retargets every non-transparent pixel on every layer that exactly matches
    /// <paramref name="from"/> to <paramref name="to"/>. Alpha is preserved.
    /// </summary>
    private void RemapColor(uint from, uint to)
    {
        foreach (var layer in _doc.AllLayers)
        {
            for (var i = 0; i < layer.Pixels.Length; i++)
            {
                var p = layer.Pixels[i];
                // The top byte is alpha, so fully transparent pixels are skipped whatever their
                // RGB.
                if ((p >> 24) == 0)
                {
                    continue;
                }

                // The XOR is zero in the low 24 bits only when the RGB matches exactly. Example:
                // from=0xFF0000FF and pixel 0x800000FF give 0x7F000000, which masks to 0, so the
                // pixel becomes 0x80 combined with to's RGB.
                if (((p ^ from) & 0x00FFFFFF) == 0)
                {
                    layer.Pixels[i] = (p & 0xFF000000) | (to & 0x00FFFFFF);
                }
            }
        }
    }

    private void MarkPaletteDirty()
    {
        _palDirty = true;
        UpdatePaletteUi();
    }

    /// <summary>
    /// A trailing ✱ on the name marks unsaved palette edits. The corner stamp repeats the palette
    /// name in upper case.
    /// </summary>
    private void UpdatePaletteUi()
    {
        PalCountText.Text = $"{Localizer.T("EdPalette")} · {_palColors.Count}";
        PalNameText.Text = _palDirty ? _palName + " ✱" : _palName;
        CornerStamp.Text = "FLECK STUDIO / SPRITE EDITOR · " + _palName.ToUpperInvariant();
        // Built-ins are immutable — only a user palette has something to
        // update into.
        PalOverwriteBtn.IsEnabled = _paletteId != null;
    }

    /// <summary>
    /// Every color is sent to the dialog with alpha forced to 255. A null result means the dialog
    /// was cancelled. Otherwise the local name, subtitle, id and colors are replaced by the stored
    /// palette's, so a later overwrite targets that saved entry.
    /// </summary>
    private async Task SavePaletteAsNew()
    {
        var draft = new FleckPalette(_palName, _palSubtitle,
            _palColors.Select(c => new Rgba32 { PackedValue = c | 0xFF000000 }).ToArray());
        var result = await _paletteDialog.ShowAsync(Localizer.T("PalEdNewTitle"), draft);
        if (result is null)
        {
            EdCanvas.Focus();
            return;
        }

        var saved = UserPalettes.Add(result.Name, result.Subtitle, result.Colors);
        _palName = saved.Name;
        _palSubtitle = saved.Subtitle;
        _paletteId = saved.Id;
        _palColors.Clear();
        _palColors.AddRange(saved.Packed());
        _palDirty = false;
        BuildPalette();
        // The stored list may differ in length from the old one, so the previous selection is
        // clamped to the new last index.
        SelectPaletteIndex(Math.Min(_palSelected, _palColors.Count - 1));
        UpdatePaletteUi();
        FlashHint(Localizer.T("EdPalSavedFlash"));
        EdCanvas.Focus();
    }

    /// <summary>
    /// A blank subtitle is replaced by a localized default that includes the color count. A null
    /// result from Update flashes a notice and leaves the palette marked dirty.
    /// </summary>
    private void OverwritePalette()
    {
        if (_paletteId is null)
        {
            return;
        }

        var sub = string.IsNullOrWhiteSpace(_palSubtitle)
            ? Localizer.T("PalEdDefaultSub", _palColors.Count)
            : _palSubtitle;
        var result = UserPalettes.Update(_paletteId, _palName, sub,
            _palColors.Select(c => new Rgba32 { PackedValue = c | 0xFF000000 }).ToArray());
        if (result is null)
        {
            FlashHint(Localizer.T("EdPalNotCustom"));
            return;
        }

        _palDirty = false;
        UpdatePaletteUi();
        FlashHint(Localizer.T("EdPalSavedFlash"));
    }

    private async Task LoadDifferentPalette()
    {
        var picked = await _loadPaletteDialog.ShowAsync();
        if (picked is not null)
        {
            ApplyPaletteToCanvas(picked);
        }

        EdCanvas.Focus();
    }

    private void ApplyPaletteToCanvas(FleckPalette palette)
    {
        // Snap every existing opaque pixel on every layer to its nearest color
        // in the new palette, keeping its alpha. Transparent stays transparent.
        var index = new PerceptualPaletteIndex(palette.Colors);
        // Caches the snapped value per distinct RGB, so FindNearest runs once per color rather
        // than once per pixel. Example: a layer using only 5 colors needs 5 lookups. The key drops
        // alpha, so pixels differing only in alpha share one entry.
        var map = new Dictionary<uint, uint>();
        foreach (var layer in _doc.AllLayers)
        {
            for (var i = 0; i < layer.Pixels.Length; i++)
            {
                var p = layer.Pixels[i];
                if ((p >> 24) == 0)
                {
                    continue;
                }

                var key = p & 0x00FFFFFF;
                if (!map.TryGetValue(key, out var snapped))
                {
                    var near = index.FindNearest(new Rgba32 { PackedValue = key | 0xFF000000 });
                    snapped = PixelDocument.Pack(near.R, near.G, near.B, 255);
                    map[key] = snapped;
                }

                // The snapped value always carries alpha 255 from Pack, so its alpha byte is
                // replaced by the pixel's original alpha.
                layer.Pixels[i] = (p & 0xFF000000) | (snapped & 0x00FFFFFF);
            }
        }

        // The palette list is swapped only after the pixels are snapped, and the whole change is
        // then recorded as one history step.
        _palColors.Clear();
        _palColors.AddRange(palette.Packed());
        _palName = palette.Name;
        _palSubtitle = palette.Subtitle;
        _paletteId = palette.Id;
        _palDirty = false;
        BuildPalette();
        SelectPaletteIndex(0);
        UpdatePaletteUi();
        PushHistory();
        RefreshAll();
        FlashHint(Localizer.T("EdPalLoadFlash"));
    }

    #endregion

    #region Tools, brush & color

    /// <summary>
    /// Switching to any tool other than Dither closes an open dither dialog without applying it.
    /// Changing tool also disarms palette replace mode and returns focus to the canvas.
    /// </summary>
    private void SetTool(Tool tool)
    {
        if (DitherOverlay.IsVisible && tool != Tool.Dither)
        {
            CloseDitherDialog(apply: false);
        }

        HideSelectionMenu();
        _tool = tool;
        _replaceArmed = false;
        PalReplaceBtn.Classes.Set("accent", false);
        PalHintText.IsVisible = false;
        UpdateToolUi();
        UpdateBrushUi();
        EdCanvas.Focus(); // keyboard shortcuts follow the canvas, not the toolbar
        if (tool == Tool.Dither)
        {
            FlashHint(Localizer.T("EdDitherToolHint"));
        }
    }

    /// <summary>
    /// Only these tools show the chosen brush size on the canvas. All others get size 1 in
    /// UpdateBrushUi.
    /// </summary>
    private static bool ToolUsesBrush(Tool tool) =>
        tool is Tool.Pencil or Tool.Eraser or Tool.Line or Tool.Blur;

    private void UpdateToolUi()
    {
        foreach (var (button, tool) in _toolButtons)
        {
            button.Classes.Set("accent", tool == _tool);
            button.Classes.Set("shadow2", tool == _tool);
        }

        // Three tools get display names, and every other tool shows its enum name in upper case.
        ToolNameText.Text = _tool switch
        {
            Tool.Bucket => "FILL",
            Tool.Rect => "RECTANGLE",
            Tool.Dropper => "EYEDROPPER",
            var other => other.ToString().ToUpperInvariant()
        };
        EdCanvas.EraseHighlight = _tool == Tool.Eraser;
        EdCanvas.InvalidateVisual();
    }

    private void SetBrushSize(int size)
    {
        // Sizes are kept between 1 and 8, so 0 becomes 1 and 9 becomes 8.
        _brushSize = Math.Clamp(size, 1, 8);
        UpdateBrushUi();
    }

    private void UpdateBrushUi()
    {
        BrushSizeText.Text = _brushSize.ToString();
        EdCanvas.BrushSize = ToolUsesBrush(_tool) ? _brushSize : 1;
        EdCanvas.BrushShape = _brushShape;
        BrushShapeBtn.Content = _brushShape == BrushShape.Round ? "●" : "■";
        EdCanvas.InvalidateVisual();
    }

    private void ToggleBrushShape()
    {
        _brushShape = _brushShape == BrushShape.Round ? BrushShape.Square : BrushShape.Round;
        UpdateBrushUi();
    }

    private void TogglePixelPerfect()
    {
        _pixelPerfect = !_pixelPerfect;
        PixelPerfectBtn.Classes.Set("accent", _pixelPerfect);
        PixelPerfectBtn.Classes.Set("shadow2", _pixelPerfect);
    }

    /// <summary>
    /// Readouts describe whichever slot is active. The alpha is shown as a rounded percentage, so
    /// 128 gives 128/2.55≈50.2, shown as 50%. The rgb text adds α only when alpha is below 255.
    /// </summary>
    private void UpdateColorUi()
    {
        CurColorSwatch.Background = SlotBrush(_color, _alpha);
        SecColorSwatch.Background = SlotBrush(_color2, _alpha2);
        CurColorSwatch.Classes.Set("active", !_rightActive);
        SecColorSwatch.Classes.Set("active", _rightActive);
        CurColorPen.IsVisible = !_rightActive;
        SecColorPen.IsVisible = _rightActive;

        var active = ActiveColor;
        byte aa = ActiveAlpha;
        byte ar = (byte)(active & 0xFF);
        byte ag = (byte)((active >> 8) & 0xFF);
        byte ab = (byte)((active >> 16) & 0xFF);
        CurColorHex.Text = $"#{ar:X2}{ag:X2}{ab:X2}";
        CurColorRgb.Text = aa == 255
            ? $"rgb {ar} {ag} {ab}"
            : $"rgb {ar} {ag} {ab} · α {aa}";
        AlphaValueText.Text = $"{(int)Math.Round(aa / 2.55)}%";
    }

    /// <summary>
    /// Takes alpha from the slot's separate alpha value, not from the packed color's top byte.
    /// </summary>
    private static SolidColorBrush SlotBrush(uint color, byte alpha)
    {
        return new SolidColorBrush(Color.FromArgb(
            alpha,
            (byte)(color & 0xFF),
            (byte)((color >> 8) & 0xFF),
            (byte)((color >> 16) & 0xFF)));
    }

    private void ToggleMirror()
    {
        _mirror = !_mirror;
        MirrorBtn.Classes.Set("accent", _mirror);
        MirrorBtn.Classes.Set("shadow2", _mirror);
    }

    private void ToggleGrid()
    {
        _showGrid = !_showGrid;
        EdCanvas.ShowGrid = _showGrid;
        GridToggleBtn.Classes.Set("accent", _showGrid);
        GridToggleBtn.Classes.Set("shadow2", _showGrid);
        EdCanvas.InvalidateVisual();
    }

    #endregion

    #region Canvas actions

    /// <summary>
    /// Closes any dither dialog unapplied and clears the selection. All layers of all frames are
    /// cleared as a single history step.
    /// </summary>
    private void ClearCanvas()
    {
        if (DitherOverlay.IsVisible)
        {
            CloseDitherDialog(apply: false);
        }

        HideSelectionMenu();
        // Clears every frame — the undo button restores them all.
        foreach (var layer in _doc.AllLayers)
        {
            layer.Clear(_doc.Width, _doc.Height);
        }

        EdCanvas.Selection = null;
        PushHistory();
        RefreshAll();
    }

    /// <summary>Shows a command-bar message, restarting its fade timer.</summary>
    internal void FlashHint(string message)
    {
        StatusHintText.Text = message;
        _hintFlash.Stop();
        _hintFlash.Start();
    }

    /// <summary>
    /// The first snapshot ever pushed does not mark the document dirty. Example: at position 3 of 6
    /// entries, a push removes entries 4 and 5, appends the new one, and sets position 4. Past 64
    /// entries, the oldest is dropped, so undo can go back at most 63 steps.
    /// </summary>
    private void PushHistory()
    {
        // The initial snapshot is the opened file — not a change.
        if (_history.Count > 0)
        {
            SetDirty(true);
        }

        // Discard the redo tail, push, and cap the stack.
        if (_historyPos < _history.Count - 1)
        {
            _history.RemoveRange(_historyPos + 1, _history.Count - _historyPos - 1);
        }

        _history.Add(_doc.Snapshot());
        if (_history.Count > 64)
        {
            _history.RemoveAt(0);
        }

        _historyPos = _history.Count - 1;
        UpdateTilesetPanel();
        RefreshActiveFrameThumb();
    }

    private void SetDirty(bool value)
    {
        // The title is touched only when the flag actually changes.
        if (_dirty == value)
        {
            return;
        }

        _dirty = value;
        // The tab strip shows the unsaved dot; this title keeps the window /
        // taskbar entry in sync with it.
        ShellWindow.SetTitle(this, value ? _docName + " ●" : _docName);
    }

    /// <summary>
    /// Position 0 is the oldest kept snapshot, so undo stops there. Redo stops at the newest.
    /// </summary>
    private void Undo()
    {
        if (DitherOverlay.IsVisible)
        {
            CloseDitherDialog(apply: false);
        }

        if (_historyPos <= 0)
        {
            return;
        }

        _historyPos--;
        RestoreSnapshot(_history[_historyPos]);
    }

    private void Redo()
    {
        if (DitherOverlay.IsVisible)
        {
            CloseDitherDialog(apply: false);
        }

        if (_historyPos >= _history.Count - 1)
        {
            return;
        }

        _historyPos++;
        RestoreSnapshot(_history[_historyPos]);
    }

    private void RestoreSnapshot(DocumentSnapshot snapshot)
    {
        // Measured before Restore overwrites the document size. The view's sizing is reapplied
        // only when the size actually differs.
        var sizeChanged = _doc.Width != snapshot.Width || _doc.Height != snapshot.Height;
        _doc.Restore(snapshot);
        BuildLayersList();
        BuildFramesBar();
        if (sizeChanged)
        {
            ApplyDocSize();
        }

        RefreshAll();
    }

    /// <summary>
    /// Example: on a 10×10 document, (-3, 12) becomes (0, 9).
    /// </summary>
    private (int x, int y) ClampToCanvas(int x, int y)
    {
        return (Math.Clamp(x, 0, _doc.Width - 1), Math.Clamp(y, 0, _doc.Height - 1));
    }

    #endregion
}
