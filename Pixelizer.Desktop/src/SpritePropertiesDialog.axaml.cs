/*
 * Collects a sprite's name, size and palette choice and hands them back through a
 * TaskCompletionSource. ShowAsync fills the fields, builds a leading keep-current row plus one row
 * per palette, and returns the pending task. Apply (button or Enter) validates the fields and
 * completes the task with a result; Close, Cancel, a scrim press and Escape complete it with null.
 * Complete hides the overlay and clears the pending source before resolving it, so any later
 * completion finds nothing left to resolve.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Pixelizer.Desktop.I18n;
using Pixelizer.Desktop.Theming;

namespace Pixelizer.Desktop;

/// <summary>
/// Sprite properties overlay: rename, resize (1…1024) and optionally switch the palette.
/// `ShowAsync` resolves with the result, whose Palette is null for "keep current", or null when
/// cancelled.
/// </summary>
public partial class SpritePropertiesDialog : UserControl
{
    private const int MaxSize = 1024;

    /// <summary>
    /// Null whenever no ShowAsync call is waiting for an answer.
    /// </summary>
    private TaskCompletionSource<SpritePropertiesResult?>? _pending;
    private IReadOnlyList<FleckPalette> _palettes = [];
    /// <summary>
    /// Row 0 is the keep-current row; row i + 1 shows palette i, one more than its palette index.
    /// </summary>
    private readonly List<Border> _rows = [];
    /// <summary>-1 keeps the current palette; otherwise an index into <see cref="_palettes"/>.</summary>
    private int _paletteIndex = -1;

    public SpritePropertiesDialog()
    {
        InitializeComponent();
        IsVisible = false;

        CloseBtn.Click += (_, _) => Complete(null);
        CancelBtn.Click += (_, _) => Complete(null);
        ApplyBtn.Click += (_, _) => TryApply();
        Scrim.PointerPressed += (_, _) => Complete(null);
        // Panel clicks must not reach the scrim's dismiss handler.
        Panel.PointerPressed += (_, e) => e.Handled = true;
        NameBox.TextChanged += (_, _) => ErrorText.Text = "";
        WidthBox.TextChanged += (_, _) => ErrorText.Text = "";
        HeightBox.TextChanged += (_, _) => ErrorText.Text = "";
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { TryApply(); e.Handled = true; }
            else if (e.Key == Key.Escape) { Complete(null); e.Handled = true; }
        };
    }

    public Task<SpritePropertiesResult?> ShowAsync(string name, int width, int height, string paletteName)
    {
        // A call still open from an earlier ShowAsync is resolved as cancelled, so its awaiter
        // does not wait forever.
        _pending?.TrySetResult(null);
        _pending = new TaskCompletionSource<SpritePropertiesResult?>();

        NameBox.Text = name;
        WidthBox.Text = width.ToString();
        HeightBox.Text = height.ToString();
        ErrorText.Text = "";
        _palettes = FleckPalettes.All;
        BuildPaletteList(paletteName);
        // Index -1 highlights row 0, so every opening starts on keep-current.
        SelectPalette(-1);

        IsVisible = true;
        // Posted so the focus and selection run after the current dispatch, once the overlay has
        // been made visible.
        Dispatcher.UIThread.Post(() =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        });
        return _pending.Task;
    }

    private void BuildPaletteList(string currentName)
    {
        PaletteList.Children.Clear();
        _rows.Clear();
        // The keep-current row carries index -1 and no palette, so it gets no colour strip.
        AddRow(-1, Localizer.T("SpKeepPalette") + " · " + currentName, null);
        for (int i = 0; i < _palettes.Count; i++)
            AddRow(i, _palettes[i].Name, _palettes[i]);
    }

    private void AddRow(int index, string label, FleckPalette? palette)
    {
        var strip = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Each palette colour becomes an 8-pixel swatch; only R, G and B are drawn, and alpha is
        // dropped.
        if (palette != null)
            foreach (var c in palette.Colors)
                strip.Children.Add(new Border { Width = 8, Height = 14, Background = new SolidColorBrush(Color.FromRgb(c.R, c.G, c.B)) });
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.Add(new TextBlock
        {
            Text = label,
            FontFamily = (FontFamily)Application.Current!.Resources["MonoFont"]!,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
        });
        Grid.SetColumn(strip, 1);
        grid.Children.Add(strip);
        var row = new Border
        {
            Padding = new Thickness(10, 6),
            BorderBrush = FleckTheme.InkBrush,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = grid,
        };
        // The press is marked handled so it does not bubble up towards the panel and the scrim.
        row.PointerPressed += (_, e) => { e.Handled = true; SelectPalette(index); };
        _rows.Add(row);
        PaletteList.Children.Add(row);
    }

    private void SelectPalette(int index)
    {
        _paletteIndex = index;
        // Row i is highlighted when it stands for palette i - 1: index 2 lights row 3, index -1
        // lights row 0.
        for (int i = 0; i < _rows.Count; i++)
            _rows[i].Background = i - 1 == index
                ? (IBrush)Application.Current!.Resources["HalftoneGreen"]!
                : Brushes.Transparent;
    }

    private void TryApply()
    {
        string name = NameBox.Text?.Trim() ?? "";
        if (name.Length == 0) { ErrorText.Text = Localizer.T("SpErrName"); NameBox.Focus(); return; }
        // Each side must parse and lie in 1..1024; "0", "2000" or "abc" show the error and focus
        // that box.
        if (!int.TryParse(WidthBox.Text?.Trim(), out int w) || w < 1 || w > MaxSize)
        { ErrorText.Text = Localizer.T("NcErrWidth"); WidthBox.Focus(); return; }
        if (!int.TryParse(HeightBox.Text?.Trim(), out int h) || h < 1 || h > MaxSize)
        { ErrorText.Text = Localizer.T("NcErrHeight"); HeightBox.Focus(); return; }
        // A palette of null in the result means keep the current one.
        Complete(new SpritePropertiesResult(name, w, h, _paletteIndex >= 0 ? _palettes[_paletteIndex] : null));
    }

    private void Complete(SpritePropertiesResult? result)
    {
        IsVisible = false;
        // _pending is cleared before TrySetResult, so if the result's continuation calls ShowAsync
        // again, the new source is not dropped here.
        var pending = _pending;
        _pending = null;
        pending?.TrySetResult(result);
    }
}
