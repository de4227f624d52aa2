using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Pixelizer.Desktop.Editor;
using Pixelizer.Desktop.I18n;

namespace Pixelizer.Desktop;

/// <summary>
/// Export overlay: format (PNG / GIF / sheet / PNG sequence), integer scale, all frames or one
/// tag, loop or once (GIF), sheet layout and JSON sidecar. `ShowAsync` resolves with the plan, or
/// null when cancelled.
/// </summary>
public partial class AnimExportDialog : UserControl
{
    private static readonly int[] Scales = [1, 2, 4, 8, 16];

    private TaskCompletionSource<AnimExportPlan?>? _pending;
    private PixelDocument? _doc;
    private AnimExportFormat _format = AnimExportFormat.Png;
    private int _scale = 1;
    private AnimTag? _tag;
    private bool _loop = true;
    private SheetLayout _layout = SheetLayout.Grid;
    private bool _json = true;

    public AnimExportDialog()
    {
        InitializeComponent();
        IsVisible = false;
        // Takes focus on show so Enter and Esc reach the dialog.
        Focusable = true;

        CloseBtn.Click += (_, _) => Complete(null);
        CancelBtn.Click += (_, _) => Complete(null);
        ExportBtn.Click += (_, _) => Complete(Plan());
        Scrim.PointerPressed += (_, _) => Complete(null);
        Panel.PointerPressed += (_, e) => e.Handled = true;
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { Complete(Plan()); e.Handled = true; }
            else if (e.Key == Key.Escape) { Complete(null); e.Handled = true; }
        };
    }

    public Task<AnimExportPlan?> ShowAsync(PixelDocument doc, AnimTag? tag)
    {
        _pending?.TrySetResult(null);
        _pending = new TaskCompletionSource<AnimExportPlan?>();

        _doc = doc;
        _tag = tag != null && doc.Tags.Contains(tag) ? tag : null;
        // An animation suggests a GIF; a still a PNG.
        _format = doc.IsAnimated ? AnimExportFormat.Gif : AnimExportFormat.Png;
        Rebuild();

        IsVisible = true;
        Focus();
        return _pending.Task;
    }

    private AnimExportPlan Plan() => new(Format: _format, Tag: _tag, Scale: _scale, Loop: _loop, Json: _json, Layout: _layout);

    private void Rebuild()
    {
        if (_doc is not { } doc) return;
        FormatRow.Children.Clear();
        Choice(FormatRow, Localizer.T("AxFmtPng"), _format == AnimExportFormat.Png, () => _format = AnimExportFormat.Png);
        Choice(FormatRow, Localizer.T("AxFmtGif"), _format == AnimExportFormat.Gif, () => _format = AnimExportFormat.Gif);
        Choice(FormatRow, Localizer.T("AxFmtSheet"), _format == AnimExportFormat.Sheet, () => _format = AnimExportFormat.Sheet);
        Choice(FormatRow, Localizer.T("AxFmtSequence"), _format == AnimExportFormat.Sequence, () => _format = AnimExportFormat.Sequence);

        ScaleRow.Children.Clear();
        foreach (int s in Scales)
        {
            int captured = s;
            Choice(ScaleRow, $"{s}×", _scale == s, () => _scale = captured);
        }

        // A single PNG is always the active frame, so the range only matters for the others.
        RangeRow.Children.Clear();
        RangeRow.IsEnabled = _format != AnimExportFormat.Png;
        Choice(RangeRow, Localizer.T("AxRangeAll", doc.FrameCount), _tag == null, () => _tag = null);
        foreach (var t in doc.Tags)
        {
            var captured = t;
            Choice(RangeRow, $"{t.Name} · {Math.Max(0, t.To - t.From) + 1}", ReferenceEquals(_tag, t), () => _tag = captured);
        }

        PlaybackBlock.IsVisible = _format == AnimExportFormat.Gif;
        PlaybackRow.Children.Clear();
        Choice(PlaybackRow, Localizer.T("AxLoop"), _loop, () => _loop = true);
        Choice(PlaybackRow, Localizer.T("AxOnce"), !_loop, () => _loop = false);

        LayoutBlock.IsVisible = _format == AnimExportFormat.Sheet;
        LayoutRow.Children.Clear();
        Choice(LayoutRow, Localizer.T("AxLayoutGrid"), _layout == SheetLayout.Grid, () => _layout = SheetLayout.Grid);
        Choice(LayoutRow, Localizer.T("AxLayoutRow"), _layout == SheetLayout.Row, () => _layout = SheetLayout.Row);
        Choice(LayoutRow, Localizer.T("AxLayoutColumn"), _layout == SheetLayout.Column, () => _layout = SheetLayout.Column);
        Choice(LayoutRow, Localizer.T("AxJson"), _json, () => _json = !_json);

        PreviewText.Text = Preview(doc);
    }

    private string Preview(PixelDocument doc)
    {
        int w = doc.Width * _scale, h = doc.Height * _scale;
        var frames = Frames(doc);
        switch (_format)
        {
            case AnimExportFormat.Gif:
                double seconds = frames.Sum(i => doc.FrameDuration(i)) / 1000.0;
                return Localizer.T("AxPreviewGif", w, h, frames.Count, seconds.ToString("0.0"));
            case AnimExportFormat.Sheet:
                // Same cell arrangement as AnimExport.WriteSheet.
                int cols = _layout switch
                {
                    SheetLayout.Row => frames.Count,
                    SheetLayout.Column => 1,
                    _ => Math.Max(1, (int)Math.Ceiling(Math.Sqrt(frames.Count))),
                };
                int rows = (frames.Count + cols - 1) / cols;
                return Localizer.T("AxPreviewSheet", w * cols, h * rows, frames.Count);
            case AnimExportFormat.Sequence:
                return Localizer.T("AxPreviewSequence", frames.Count, w, h);
            default:
                return Localizer.T("AxPreviewPng", w, h);
        }
    }

    private List<int> Frames(PixelDocument doc)
    {
        if (_tag is not { } tag) return Enumerable.Range(0, doc.FrameCount).ToList();
        int from = Math.Clamp(tag.From, 0, doc.FrameCount - 1);
        int to = Math.Clamp(tag.To, from, doc.FrameCount - 1);
        return Enumerable.Range(from, to - from + 1).ToList();
    }

    private void Choice(Panel row, string label, bool selected, Action pick)
    {
        var button = new Button
        {
            Height = 28, Padding = new Thickness(10, 0), Margin = new Thickness(0, 0, 6, 6),
            Content = label,
            FontFamily = (FontFamily)Application.Current!.Resources["MonoFont"]!, FontSize = 10,
            Focusable = false,
        };
        button.Classes.Add("fleck");
        if (selected) button.Classes.Add("accent");
        button.Click += (_, _) => { pick(); Rebuild(); };
        row.Children.Add(button);
    }

    private void Complete(AnimExportPlan? result)
    {
        IsVisible = false;
        _doc = null;
        var pending = _pending;
        _pending = null;
        pending?.TrySetResult(result);
    }
}
