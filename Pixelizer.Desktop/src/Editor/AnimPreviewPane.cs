using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Pixelizer.Desktop.Editor;

/// <summary>
/// A small looping preview of the animation, independent of the editor's own playback: the whole
/// clip, or the pinned tag's range in the tag's direction, each frame held for its own duration.
/// </summary>
public sealed class AnimPreviewPane : Control
{
    private readonly DispatcherTimer _timer = new();
    private WriteableBitmap? _bitmap;
    private uint[] _pixels = Array.Empty<uint>();
    private int _frame;
    private bool _back;         // ping-pong: currently heading backwards

    public AnimPreviewPane()
    {
        ClipToBounds = true;
        _timer.Tick += (_, _) => Step();
    }

    public PixelDocument? Document { get; set; }

    /// <summary>The tag whose range plays; null (or a tag no longer in the document) plays every frame.</summary>
    public AnimTag? PlayTag { get; set; }

    public bool IsPlaying => _timer.IsEnabled;

    public event Action? PlayingChanged;

    public void Toggle()
    {
        if (IsPlaying) { Stop(); return; }
        if (Document is not { IsAnimated: true }) return;
        if (_frame < Range().From || _frame > Range().To) Rewind();
        _timer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, Document.FrameDuration(_frame)));
        _timer.Start();
        PlayingChanged?.Invoke();
    }

    public void Stop()
    {
        if (!IsPlaying) return;
        _timer.Stop();
        PlayingChanged?.Invoke();
    }

    /// <summary>Back to the first frame of the range (the last one for a reverse tag).</summary>
    public void Rewind()
    {
        var (from, to) = Range();
        _back = false;
        _frame = PlayTag is { Direction: AnimDirection.Reverse } && Document?.Tags.Contains(PlayTag) == true ? to : from;
        Refresh();
    }

    /// <summary>Redraws the current preview frame from the document.</summary>
    public void Refresh()
    {
        if (Document is not { } doc) return;
        _frame = Math.Clamp(_frame, 0, doc.FrameCount - 1);
        int n = doc.Width * doc.Height;
        if (_pixels.Length != n) { _pixels = new uint[n]; InvalidateMeasure(); }
        doc.CompositeFrame(_frame, _pixels);
        _bitmap = PixelBitmaps.Write(_bitmap, _pixels, doc.Width, doc.Height);
        InvalidateVisual();
    }

    private (int From, int To) Range()
    {
        if (Document is not { } doc) return (0, 0);
        int last = doc.FrameCount - 1;
        return PlayTag is { } tag && doc.Tags.Contains(tag)
            ? (Math.Clamp(tag.From, 0, last), Math.Clamp(tag.To, Math.Clamp(tag.From, 0, last), last))
            : (0, last);
    }

    private void Step()
    {
        if (Document is not { } doc) { Stop(); return; }
        var (from, to) = Range();
        var direction = PlayTag is { } tag && doc.Tags.Contains(tag) ? tag.Direction : AnimDirection.Forward;
        if (to > from)
        {
            switch (direction)
            {
                case AnimDirection.Reverse:
                    _frame = _frame <= from ? to : _frame - 1;
                    break;
                case AnimDirection.PingPong:
                    if (_back && _frame <= from) _back = false;
                    else if (!_back && _frame >= to) _back = true;
                    _frame += _back ? -1 : 1;
                    break;
                default:
                    _frame = _frame >= to ? from : _frame + 1;
                    break;
            }
        }
        else _frame = from;
        Refresh();
        _timer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, doc.FrameDuration(_frame)));
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        double w = double.IsInfinity(availableSize.Width) ? 160 : availableSize.Width;
        var doc = Document;
        double h = doc is { Width: > 0 } ? Math.Min(160, w * doc.Height / doc.Width) : 120;
        if (!double.IsInfinity(availableSize.Height)) h = Math.Min(h, availableSize.Height);
        return new Size(w, h);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (_bitmap is null || Document is not { } doc || doc.Width <= 0 || doc.Height <= 0) return;
        // Integer scale when it fits, so pixels stay square.
        double scale = Math.Min(Bounds.Width / doc.Width, Bounds.Height / doc.Height);
        if (scale >= 1) scale = Math.Floor(scale);
        double w = doc.Width * scale, h = doc.Height * scale;
        var rect = new Rect(Math.Round((Bounds.Width - w) / 2), Math.Round((Bounds.Height - h) / 2), w, h);
        context.FillRectangle(PixelBitmaps.Checker, rect);
        using (context.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = BitmapInterpolationMode.None }))
            context.DrawImage(_bitmap, new Rect(0, 0, _bitmap.PixelSize.Width, _bitmap.PixelSize.Height), rect);
    }
}
