/*
 * Runs a modal palette editor inside the host view. ShowAsync fills the name, subtitle and working
 * color list, makes the control visible and returns a task that resolves when Save, Cancel,
 * Escape, the close button or a press on the scrim reaches Complete. All edits go through _colors.
 * Each add, apply or remove rebuilds the swatch row from that list and then reselects by index, so
 * _swatches and _selected stay in step with it. The hex box text drives the live preview and
 * decides which action buttons are enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Pixelizer.Desktop.Theming;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Desktop;

/// <summary>
/// Modal editor for a user palette. One dialog serves both the
/// "New palette" and "Edit palette" flows, and returns a <see cref="PaletteDraft"/>
/// — never a file path.
///
/// The preview swatch beside the hex box only ever reflects what is typed there;
/// nothing is handed back until Save is pressed.
/// </summary>
public partial class PaletteEditorDialog : UserControl
{
    /// <summary>
    /// Upper bound on palette size: AddColor refuses past it and the Add button is disabled at it.
    /// </summary>
    private const int MaxColors = 32;

    private readonly List<Rgba32> _colors = new();
    private readonly List<Border> _swatches = new();
    /// <summary>
    /// Task of the open session; null while closed, and cleared by Complete before resolving so
    /// each session resolves once.
    /// </summary>
    private TaskCompletionSource<PaletteDraft?>? _pending;
    /// <summary>
    /// -1 means no swatch is selected; Apply and Remove act only on an index inside _colors.
    /// </summary>
    private int _selected = -1;

    private static readonly IBrush Ink = FleckTheme.InkBrush;
    private static readonly IBrush InkFaint = new SolidColorBrush(FleckTheme.Ink, 0.4);
    private static readonly IBrush Riso = FleckTheme.DangerBrush;

    // The new-palette flow pre-fills three starters rather than opening empty.
    private static readonly Rgba32[] StarterColors =
    {
        Rgba32.ParseHex("#1c1a17"),
        Rgba32.ParseHex("#a9e838"),
        Rgba32.ParseHex("#f2ede1"),
    };

    public PaletteEditorDialog()
    {
        InitializeComponent();
        // Hidden until ShowAsync opens it.
        IsVisible = false;

        CloseBtn.Click += (_, _) => Cancel();
        CancelBtn.Click += (_, _) => Cancel();
        SaveBtn.Click += (_, _) => TrySave();
        AddColorBtn.Click += (_, _) => AddColor();
        ApplyColorBtn.Click += (_, _) => ApplyColor();
        RemoveColorBtn.Click += (_, _) => RemoveColor();

        HexBox.TextChanged += (_, _) => OnHexChanged();
        // Enter in the hex box adds a color instead of saving; marking it handled keeps the key
        // from bubbling on to OnKeyDown.
        HexBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                AddColor();
                e.Handled = true;
            }
        };

        Scrim.PointerPressed += (_, _) => Cancel();
        // Presses inside the panel are marked handled so they do not bubble further.
        Panel.PointerPressed += (_, e) => e.Handled = true;

        KeyDown += OnKeyDown;
    }

    /// <summary>
    /// Open the dialog and resolve with the draft the user built, or <c>null</c>
    /// if they cancelled. A second call while one is pending cancels the first.
    /// </summary>
    public Task<PaletteDraft?> ShowAsync(string title, FleckPalette? seed)
    {
        // An earlier unfinished session resolves as cancelled (null) before this one takes over.
        _pending?.TrySetResult(null);

        TitleText.Text = title;
        NameBox.Text = seed?.Name ?? "";
        SubtitleBox.Text = seed?.Subtitle ?? "";

        _colors.Clear();
        // A null seed or a seed with no colors starts from the three starters; the list gets its
        // own copy of the color values, so edits leave the seed's array untouched.
        _colors.AddRange(seed is { Colors.Length: > 0 } ? seed.Colors : StarterColors);
        _selected = -1;
        HexBox.Text = "#a9e838";
        ClearError();

        BuildSwatches();
        UpdateActionState();
        IsVisible = true;

        // Focus is posted to the dispatcher so it runs after the current work, once the control
        // has been made visible.
        _pending = new TaskCompletionSource<PaletteDraft?>();
        Dispatcher.UIThread.Post(() =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        });
        return _pending.Task;
    }

    private void BuildSwatches()
    {
        SwatchHost.Children.Clear();
        _swatches.Clear();

        for (var i = 0; i < _colors.Count; i++)
        {
            // Copied per iteration because the lambda would otherwise capture the single shared
            // loop variable and see its final value.
            var index = i;
            var swatch = new Border
            {
                Width = 34,
                Height = 34,
                Margin = new Thickness(0, 0, 6, 6),
                Background = Brush(_colors[i]),
                BorderBrush = InkFaint,
                BorderThickness = new Thickness(1),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            swatch.PointerPressed += (_, e) =>
            {
                // Handled so the press stops at the swatch and does not bubble further.
                e.Handled = true;
                SelectSwatch(index);
            };
            _swatches.Add(swatch);
            SwatchHost.Children.Add(swatch);
        }

        UpdateSwatchSelection();
        ColorCountText.Text = $"{_colors.Count} {I18n.Localizer.T("ColorsUnit")}";
    }

    private void SelectSwatch(int index)
    {
        _selected = index;
        // Loads the swatch's color into the hex box, so Apply edits that color.
        HexBox.Text = Hex(_colors[index]);
        UpdateSwatchSelection();
        UpdateActionState();
    }

    private void UpdateSwatchSelection()
    {
        for (var i = 0; i < _swatches.Count; i++)
        {
            var selected = i == _selected;
            _swatches[i].BorderBrush = selected ? Ink : InkFaint;
            _swatches[i].BorderThickness = new Thickness(selected ? 3 : 1);
        }
    }

    private void AddColor()
    {
        if (!TryParseHex(HexBox.Text, out var color))
        {
            ShowError(I18n.Localizer.T("PalEdErrHex"));
            return;
        }
        // An invalid hex is reported before the size limit is checked.
        if (_colors.Count >= MaxColors)
        {
            ShowError(I18n.Localizer.T("PalEdErrMax", MaxColors));
            return;
        }

        _colors.Add(color);
        ClearError();
        BuildSwatches();
        // The new color is the last entry, so it becomes the selection.
        SelectSwatch(_colors.Count - 1);
    }

    private void ApplyColor()
    {
        if (_selected < 0 || _selected >= _colors.Count) return;
        if (!TryParseHex(HexBox.Text, out var color))
        {
            ShowError(I18n.Localizer.T("PalEdErrHex"));
            return;
        }

        _colors[_selected] = color;
        ClearError();
        var index = _selected;
        // Rebuilding and reselecting also rewrites the hex box in normalized form, e.g. "#abc"
        // becomes "#AABBCC".
        BuildSwatches();
        SelectSwatch(index);
    }

    private void RemoveColor()
    {
        if (_selected < 0 || _selected >= _colors.Count) return;
        _colors.RemoveAt(_selected);
        // Keeps the same position where possible: removing index 1 of 5 leaves index 1 selected
        // (the next color slides in), while removing index 4 of 5 moves the selection to 3.
        _selected = _colors.Count == 0 ? -1 : Math.Min(_selected, _colors.Count - 1);
        ClearError();
        BuildSwatches();
        // With no colors left nothing is selected, so only the button state needs refreshing.
        if (_selected >= 0) SelectSwatch(_selected);
        else UpdateActionState();
    }

    private void OnHexChanged()
    {
        // On invalid text the preview keeps its last valid color and only its border switches to
        // the danger brush.
        var valid = TryParseHex(HexBox.Text, out var color);
        if (valid)
        {
            PreviewSwatch.Background = Brush(color);
            PreviewSwatch.BorderBrush = Ink;
        }
        else
        {
            PreviewSwatch.BorderBrush = Riso;
        }
        UpdateActionState(valid);
    }

    private void UpdateActionState() => UpdateActionState(TryParseHex(HexBox.Text, out _));

    private void UpdateActionState(bool hexValid)
    {
        var hasSelection = _selected >= 0 && _selected < _colors.Count;
        // Add needs a valid hex and room below MaxColors, Apply needs a valid hex plus a
        // selection, and Remove needs only a selection.
        AddColorBtn.IsEnabled = hexValid && _colors.Count < MaxColors;
        ApplyColorBtn.IsEnabled = hexValid && hasSelection;
        RemoveColorBtn.IsEnabled = hasSelection;
    }

    private void TrySave()
    {
        // A palette needs at least two colors to be saved.
        if (_colors.Count < 2)
        {
            ShowError(I18n.Localizer.T("PalEdErrMin"));
            return;
        }

        // A blank name falls back to the localized watermark text, and a blank subtitle to a
        // localized default built from the color count.
        var name = string.IsNullOrWhiteSpace(NameBox.Text) ? I18n.Localizer.T("PalEdNameWatermark") : NameBox.Text.Trim();
        var subtitle = string.IsNullOrWhiteSpace(SubtitleBox.Text) ? I18n.Localizer.T("PalEdDefaultSub", _colors.Count) : SubtitleBox.Text.Trim();
        // ToArray copies the list, so the draft does not change with later edits.
        Complete(new PaletteDraft(name, subtitle, _colors.ToArray()));
    }

    private void Cancel() => Complete(null);

    private void Complete(PaletteDraft? result)
    {
        IsVisible = false;
        // The field is cleared before resolving, so a second Complete finds nothing and does
        // nothing.
        var pending = _pending;
        _pending = null;
        pending?.TrySetResult(result);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                Cancel();
                e.Handled = true;
                break;
            // Enter saves only when the hex box is not focused.
            case Key.Enter when !HexBox.IsFocused:
                TrySave();
                e.Handled = true;
                break;
        }
    }

    private void ShowError(string message) => ErrorText.Text = message;

    private void ClearError() => ErrorText.Text = "";

    /// <summary>
    /// Accepts surrounding whitespace, any number of leading '#' and either 3 or 6 hex digits;
    /// "#abc" expands to "aabbcc". Any other length, including 8 digits with alpha, is rejected,
    /// and a ParseHex exception is treated as invalid.
    /// </summary>
    private static bool TryParseHex(string? text, out Rgba32 color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(text)) return false;

        var hex = text.Trim().TrimStart('#');
        if (hex.Length == 3) hex = string.Concat(hex.Select(ch => new string(ch, 2)));
        if (hex.Length != 6 || !hex.All(Uri.IsHexDigit)) return false;

        try
        {
            color = Rgba32.ParseHex("#" + hex);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Writes only the RGB channels, in upper-case hex, and drops alpha.
    /// </summary>
    private static string Hex(Rgba32 c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>
    /// Builds an opaque brush from the RGB channels, ignoring alpha.
    /// </summary>
    private static IBrush Brush(Rgba32 c) => new SolidColorBrush(Color.FromRgb(c.R, c.G, c.B));
}
