/*
 * Edits an animation tag and resolves ShowAsync's task with a TagEditResult, or null when
 * dismissed. ShowAsync seeds the fields from the tag or, for a new tag, from the given frame
 * range, turning 0-based frames into 1-based slider values. The From and To sliders push each
 * other so From never passes To, and the colour and direction rows rebuild on each click to move
 * their highlight. Apply turns the slider values back into 0-based frames; Delete completes with
 * its first flag set.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Pixelizer.Desktop.Editor;
using Pixelizer.Desktop.I18n;
using Pixelizer.Desktop.Theming;

namespace Pixelizer.Desktop;

/// <summary>
/// Tag overlay: name, colour, inclusive frame range, direction and repeat of an animation tag.
/// `ShowAsync` resolves with the edit (or a delete for an existing tag), or null when cancelled.
/// </summary>
public partial class TagEditDialog : UserControl
{
    /// <summary>Tag colours to pick from; the first is the default tag green #a9e838.</summary>
    private static readonly uint[] Colors =
    [
        PixelDocument.Pack(169, 232, 56), PixelDocument.Pack(224, 80, 58), PixelDocument.Pack(242, 201, 76),
        PixelDocument.Pack(74, 134, 197), PixelDocument.Pack(106, 63, 224), PixelDocument.Pack(70, 211, 255),
        PixelDocument.Pack(255, 93, 162), PixelDocument.Pack(242, 237, 225),
    ];

    /// <summary>
    /// Pairs each direction with its localisation key; this order is the order of the buttons.
    /// </summary>
    private static readonly (AnimDirection Dir, string Key)[] Directions =
    [
        (AnimDirection.Forward, "TagDirForward"),
        (AnimDirection.Reverse, "TagDirReverse"),
        (AnimDirection.PingPong, "TagDirPingPong"),
    ];

    private TaskCompletionSource<TagEditResult?>? _pending;
    private uint _color;
    private AnimDirection _direction;
    /// <summary>
    /// While true, the slider handlers skip both the cross-push and the text update, so ShowAsync
    /// can set the two ends without one dragging the other.
    /// </summary>
    private bool _syncing;

    public TagEditDialog()
    {
        InitializeComponent();
        IsVisible = false;

        CloseBtn.Click += (_, _) => Complete(null);
        CancelBtn.Click += (_, _) => Complete(null);
        ApplyBtn.Click += (_, _) => Apply();
        // The delete result sets its first flag to true; its name, frames, colour, direction and
        // repeat are placeholders.
        DeleteBtn.Click += (_, _) => Complete(new TagEditResult(true, "", 0, 0, 0, AnimDirection.Forward, 0));
        Scrim.PointerPressed += (_, _) => Complete(null);
        Panel.PointerPressed += (_, e) => e.Handled = true;
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { Apply(); e.Handled = true; }
            else if (e.Key == Key.Escape) { Complete(null); e.Handled = true; }
        };

        // The two ends push each other so From never passes To.
        FromSlider.ValueChanged += (_, _) =>
        {
            if (_syncing) return;
            // For example, From moves to 5 while To is 3: To becomes 5. To's handler then finds
            // From not above To and changes nothing.
            if (ToSlider.Value < FromSlider.Value) ToSlider.Value = FromSlider.Value;
            UpdateTexts();
        };
        ToSlider.ValueChanged += (_, _) =>
        {
            if (_syncing) return;
            if (FromSlider.Value > ToSlider.Value) FromSlider.Value = ToSlider.Value;
            UpdateTexts();
        };
        RepeatSlider.ValueChanged += (_, _) => UpdateTexts();
    }

    public Task<TagEditResult?> ShowAsync(int frameCount, AnimTag? tag, (int From, int To) range)
    {
        _pending?.TrySetResult(null);
        _pending = new TaskCompletionSource<TagEditResult?>();

        TitleText.Text = Localizer.T(tag == null ? "TagNewTitle" : "TagEditTitle");
        DeleteBtn.IsVisible = tag != null;
        NameBox.Text = tag?.Name ?? Localizer.T("TagDefaultName");
        _color = tag?.Color ?? Colors[0];
        _direction = tag?.Direction ?? AnimDirection.Forward;

        // Sliders show 1-based frame numbers; the result is 0-based.
        _syncing = true;
        // At least 1, so a document with no frames still gives both sliders the range 1..1.
        int max = Math.Max(1, frameCount);
        FromSlider.Maximum = max;
        ToSlider.Maximum = max;
        // A tag on frames 2..4 shows as 3..5; To is clamped to no less than the From just set.
        FromSlider.Value = Math.Clamp((tag?.From ?? range.From) + 1, 1, max);
        ToSlider.Value = Math.Clamp((tag?.To ?? range.To) + 1, (int)FromSlider.Value, max);
        _syncing = false;
        // 0 means repeat forever, as UpdateTexts shows it.
        RepeatSlider.Value = tag?.Repeat ?? 0;

        BuildColorRow();
        BuildDirectionRow();
        UpdateTexts();

        IsVisible = true;
        Dispatcher.UIThread.Post(() =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        });
        return _pending.Task;
    }

    private void BuildColorRow()
    {
        ColorRow.Children.Clear();
        foreach (var packed in Colors)
        {
            uint c = packed;
            var swatch = new Border
            {
                Width = 26, Height = 26,
                Background = new SolidColorBrush(Color.FromRgb((byte)c, (byte)(c >> 8), (byte)(c >> 16))),
                BorderBrush = FleckTheme.InkBrush,
                BorderThickness = new Thickness((c & 0xFFFFFF) == (_color & 0xFFFFFF) ? 3 : 1),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            // The whole row is rebuilt so the thick border moves to the swatch just clicked.
            swatch.PointerPressed += (_, e) => { e.Handled = true; _color = c; BuildColorRow(); };
            ColorRow.Children.Add(swatch);
        }
    }

    private void BuildDirectionRow()
    {
        DirectionRow.Children.Clear();
        foreach (var (dir, key) in Directions)
        {
            var d = dir;
            var button = new Button
            {
                Height = 28, Padding = new Thickness(10, 0), Content = Localizer.T(key),
                FontFamily = (FontFamily)Application.Current!.Resources["MonoFont"]!, FontSize = 10,
                Focusable = false,
            };
            button.Classes.Add("fleck");
            if (d == _direction) button.Classes.Add("accent");
            // Rebuilding the row moves the accent class to the chosen direction.
            button.Click += (_, _) => { _direction = d; BuildDirectionRow(); };
            DirectionRow.Children.Add(button);
        }
    }

    private void UpdateTexts()
    {
        int from = (int)FromSlider.Value, to = (int)ToSlider.Value;
        // The frame count is inclusive: 3..5 gives 3 frames.
        RangeText.Text = Localizer.T("TagRangeValue", from, to, to - from + 1);
        int repeat = (int)RepeatSlider.Value;
        RepeatText.Text = repeat == 0 ? Localizer.T("TagRepeatForever") : Localizer.T("TagRepeatValue", repeat);
    }

    private void Apply()
    {
        string name = NameBox.Text?.Trim() ?? "";
        if (name.Length == 0) name = Localizer.T("TagDefaultName");
        // Subtracting 1 turns the 1-based slider values back into 0-based frames.
        Complete(new TagEditResult(false, name, (int)FromSlider.Value - 1, (int)ToSlider.Value - 1,
            _color, _direction, (int)RepeatSlider.Value));
    }

    private void Complete(TagEditResult? result)
    {
        IsVisible = false;
        var pending = _pending;
        // Cleared before resolving, so a second Complete (say, Escape after Apply) finds no
        // pending source and does nothing.
        _pending = null;
        pending?.TrySetResult(result);
    }
}
