/*
 * Builds and drives the sprite editor's frames bar: playback buttons with an FPS slider,
 * onion-skin controls, a strip of frame thumbnails that can be reordered by dragging, a band of
 * tag bars, and the preview. State lives in view fields (_playing, _onionOn, _onionSettings,
 * _playTag, the drag fields). Most actions change one field, rebuild only their own panel, and
 * then call ApplyOnion so the canvas overlay matches. Advance steps the active frame inside
 * PlayRange, following the play tag's direction and repeat count only while playing. SelectFrame
 * is the one path that changes the active frame, and it commits open overlays before it does.
 */
using System;
using Pixelizer.Desktop.I18n;
using Pixelizer.Desktop.Theming;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Point = Avalonia.Point;
using Path = Avalonia.Controls.Shapes.Path;

namespace Pixelizer.Desktop.Editor;

public partial class SpriteEditorView : UserControl, IFleckTabView, IUnsavedChangesTab, Pixelizer.Desktop.Projects.IProjectDocument
{
    // ===== frames bar — strip, playback, tag band, preview =====

    private void BuildFramesBar()
    {
        // A tileset has no frames bar, so the bar and preview are hidden and both the preview and
        // the playback timer are stopped, which leaves nothing ticking behind the hidden controls.
        if (IsTileset)
        {
            FramesBar.IsVisible = false;
            PreviewSection.IsVisible = false;
            SliceFramesBtn.IsVisible = false;
            PreviewPane.Stop();
            _playback.Stop();
            _playing = false;
            return;
        }

        FramesBar.IsVisible = true;
        // Slicing frames is offered only while the document is not yet animated.
        SliceFramesBtn.IsVisible = !_doc.IsAnimated;
        FrameCountText.Text = _doc.FrameCount.ToString();
        // Each builder reads the current document and view state. ApplyOnion comes last so the
        // canvas overlay agrees with the onion state the panels now show.
        BuildPlaybackPanel();
        BuildOnionPanel();
        BuildFrameStrip();
        BuildTagBand();
        BuildFrameActions();
        BuildPreview();
        ApplyOnion();
    }

    // Onion skinning shows only on an animated, non-tileset document while playback is stopped.
    private void ApplyOnion()
    {
        EdCanvas.Onion = _onionOn && !IsTileset && _doc.IsAnimated && !_playing
            ? _onionSettings : null;
    }

    /// <summary>
    /// The panel is cleared and rebuilt on every onion change, so the accent class and icon tint
    /// always match the _onionOn and _onionSettings fields.
    /// </summary>
    private void BuildOnionPanel()
    {
        OnionPanel.Children.Clear();
        bool animated = _doc.IsAnimated;
        var btn = FrameButton(
            FrameIcon(IconOnion, false, _onionOn ? FleckTheme.AccentTextBrush : null),
            Localizer.T(_onionOn ? "EdOnionOffTip" : "EdOnionOnTip"), animated, ToggleOnion);
        if (_onionOn) btn.Classes.Add("accent");
        OnionPanel.Children.Add(btn);
        // The ghost-range, tint, wrap and opacity controls exist only while onion skinning is on
        // for an animated document.
        if (!_onionOn || !animated) return;

        OnionPanel.Children.Add(OnionRangeButton(past: true));
        OnionPanel.Children.Add(OnionRangeButton(past: false));
        // Each toggle builds a new settings record with one flag flipped and passes it through
        // SetOnion, which redraws the panel so that button's accent state updates.
        OnionPanel.Children.Add(OnionToggleButton(
            IconTint, "EdOnionTintTip", _onionSettings.Tint,
            () => SetOnion(_onionSettings with { Tint = !_onionSettings.Tint })));
        OnionPanel.Children.Add(OnionToggleButton(
            IconWrap, "EdOnionWrapTip", _onionSettings.Wrap,
            () => SetOnion(_onionSettings with { Wrap = !_onionSettings.Wrap })));
        OnionPanel.Children.Add(BuildOnionOpacity());
    }

    // Ghost count: past frames in the danger colour, future frames in the info colour.
    // The glyph sits on the side the frames run.
    private Button OnionRangeButton(bool past)
    {
        // The button shows the number of frames ghosted on its side. With Before = 2 the past
        // button reads 2 in ink colour, and with After = 0 the future button reads 0 in the muted
        // colour.
        int count = past ? _onionSettings.Before : _onionSettings.After;
        var ink = new SolidColorBrush(
            past ? FleckTheme.Danger : FleckTheme.Info);
        var glyph = new Path
        {
            Data = Geometry.Parse(past ? IconGhostPast : IconGhostFuture),
            Stretch = Stretch.None, Fill = ink, VerticalAlignment = VerticalAlignment.Center
        };
        var number = new TextBlock
        {
            Text = count.ToString(),
            FontFamily = (FontFamily)Application.Current!.Resources["MonoFont"]!,
            FontSize = 9, FontWeight = FontWeight.SemiBold,
            // Zero ghosts reads muted.
            Foreground = count > 0 ? FleckTheme.InkBrush : FleckTheme.MutedBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var numerics = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { glyph, number }
        };
        // For future frames the glyph is moved after the number, so the past button reads
        // glyph-then-count and the future button reads count-then-glyph.
        if (!past) numerics.Children.Move(0, 1);
        var btn = FrameButton(numerics, Localizer.T(past ? "EdOnionPastTip" : "EdOnionFutureTip"),
            true, () => NudgeGhosts(past));
        btn.Width = 34;
        return btn;
    }

    private Button OnionToggleButton(string icon, string tipKey, bool on, Action onClick)
    {
        var btn = FrameButton(
            FrameIcon(icon, false, on ? FleckTheme.AccentTextBrush : null),
            Localizer.T(tipKey), true, onClick);
        if (on) btn.Classes.Add("accent");
        return btn;
    }

    private Control BuildOnionOpacity()
    {
        var readout = new TextBlock
        {
            FontFamily = (FontFamily)Application.Current!.Resources["MonoFont"]!,
            FontSize = 10, VerticalAlignment = VerticalAlignment.Center,
            Foreground = FleckTheme.InkMutedBrush, MinWidth = 32, TextAlignment = TextAlignment.Right
        };
        // The slider works in whole percent from 10 to 90 in steps of 5, while the settings store
        // a fraction. A stored 0.35 shows as 35 and a stored 0.05 shows as 10. The clamped value
        // is only displayed, because the handler is attached after Value is set.
        var slider = new Slider
        {
            Minimum = 10, Maximum = 90, TickFrequency = 5, IsSnapToTickEnabled = true,
            Width = 78, Value = Math.Clamp(_onionSettings.Opacity * 100, 10, 90),
            VerticalAlignment = VerticalAlignment.Center
        };
        slider.Classes.Add("fleck");
        readout.Text = Localizer.T("EdOnionOpacityValue", (int)Math.Round(slider.Value));
        // Every move writes percent / 100 back (40 becomes 0.4) and reapplies the overlay without
        // rebuilding the panel, so the slider being dragged stays in place.
        slider.ValueChanged += (_, _) =>
        {
            int percent = (int)Math.Round(slider.Value);
            readout.Text = Localizer.T("EdOnionOpacityValue", percent);
            _onionSettings = _onionSettings with { Opacity = percent / 100.0 };
            ApplyOnion();
        };
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Children = { slider, readout }
        };
        ToolTip.SetTip(row, Localizer.T("EdOnionOpacityTip"));
        return row;
    }

    private void ToggleOnion()
    {
        // Turning onion skinning on has no effect on a still image, so the toggle is ignored
        // there.
        if (!_doc.IsAnimated) return;
        _onionOn = !_onionOn;
        BuildOnionPanel();
        ApplyOnion();
    }

    /// <summary>
    /// This is the single path that replaces the onion settings record, so the panel and canvas are
    /// refreshed together.
    /// </summary>
    private void SetOnion(OnionSkinSettings settings)
    {
        _onionSettings = settings;
        BuildOnionPanel();
        ApplyOnion();
    }

    /// <summary>
    /// Rebuilt whenever _playing changes: while playing, the middle button shows the pause icon
    /// with the accent class, otherwise the play icon.
    /// </summary>
    private void BuildPlaybackPanel()
    {
        PlaybackPanel.Children.Clear();
        bool animated = _doc.IsAnimated;
        PlaybackPanel.Children.Add(FrameButton(FrameIcon(IconPrev, true, null), Localizer.T("EdFramePrevTip"),
            animated, () => Advance(-1)));
        var play = FrameButton(FrameIcon(_playing ? IconPause : IconPlay, true, _playing ? FleckTheme.AccentTextBrush : null),
            Localizer.T(_playing ? "EdFramePauseTip" : "EdFramePlayTip"), animated, TogglePlayback);
        if (_playing) play.Classes.Add("accent");
        PlaybackPanel.Children.Add(play);
        PlaybackPanel.Children.Add(FrameButton(FrameIcon(IconNext, true, null), Localizer.T("EdFrameNextTip"),
            animated, () => Advance(1)));
        PlaybackPanel.Children.Add(BuildSpeedControl(animated));
    }

    private Control BuildSpeedControl(bool animated)
    {
        var readout = new TextBlock
        {
            FontFamily = (FontFamily)Application.Current!.Resources["MonoFont"]!,
            FontSize = 10, VerticalAlignment = VerticalAlignment.Center,
            Foreground = FleckTheme.InkMutedBrush,
            MinWidth = CellPitch, TextAlignment = TextAlignment.Right
        };
        // FPS runs from 1 to 60 in whole steps. A document value outside that range is clamped
        // only for display until the user moves the slider.
        var slider = new Slider
        {
            Minimum = 1, Maximum = 60, TickFrequency = 1, IsSnapToTickEnabled = true,
            Width = 116, Value = Math.Clamp(_doc.Fps, 1, 60),
            VerticalAlignment = VerticalAlignment.Center
        };
        slider.Classes.Add("fleck");
        readout.Text = Localizer.T("EdFpsValue", (int)Math.Round(slider.Value));
        // A speed change writes the new FPS to the document, marks it unsaved, and, if playing,
        // recomputes the running timer's interval from the active frame's duration so the change
        // takes effect without restarting.
        slider.ValueChanged += (_, _) =>
        {
            int value = (int)Math.Round(slider.Value);
            readout.Text = Localizer.T("EdFpsValue", value);
            _doc.Fps = value;
            if (_playing) _playback.Interval = FrameInterval;
            SetDirty(true);
        };
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            IsEnabled = animated, Opacity = animated ? 1.0 : 0.35,
            Children = { slider, readout }
        };
        ToolTip.SetTip(row, Localizer.T("EdFpsTip"));
        return row;
    }

    /// <summary>
    /// The interval comes from the active frame's duration in milliseconds. It is set when playback
    /// starts and again when the speed changes.
    /// </summary>
    private TimeSpan FrameInterval =>
        TimeSpan.FromMilliseconds(_doc.FrameDuration(_doc.ActiveFrameIndex));

    private void TogglePlayback()
    {
        if (!_doc.IsAnimated) return;
        if (_playing) { StopPlayback(); return; }
        // Each new play starts moving forward through a ping-pong range with no completed cycles
        // counted.
        _playing = true;
        _pingPongBack = false;
        _playedCycles = 0;

        // If the active frame lies outside the play range, playback first jumps to its start, or
        // to its end for a reverse tag. For a tag covering 4–7 with frame 1 active, frame 4 is
        // selected, or 7 if the tag is reversed.
        var (from, to) = PlayRange();
        if (_doc.ActiveFrameIndex < from || _doc.ActiveFrameIndex > to)
            SelectFrame(_playTag?.Direction == AnimDirection.Reverse ? to : from);
        _playback.Interval = FrameInterval;
        _playback.Start();
        BuildPlaybackPanel();
        ApplyOnion();
    }

    private void StopPlayback()
    {
        _playback.Stop();
        _playing = false;
        // The layers list is rebuilt on stop because frame changes during playback skip that
        // rebuild.
        BuildLayersList();
        BuildPlaybackPanel();
        ApplyOnion();
    }

    // --- tags: ranges over the strip ---

    // Preview and playback walk the play tag's range; no tag means the whole clip.
    private (int From, int To) PlayRange() =>
        _playTag is { } tag && _doc.Tags.Contains(tag)
            ? (Math.Clamp(tag.From, 0, _doc.FrameCount - 1), Math.Clamp(tag.To, 0, _doc.FrameCount - 1))
            : (0, _doc.FrameCount - 1);

    /// <summary>
    /// delta is +1 or -1 from the step buttons. The same method moves one frame per playback tick,
    /// and every result stays inside PlayRange.
    /// </summary>
    private void Advance(int delta)
    {
        if (_doc.FrameCount <= 1) return;
        var (from, to) = PlayRange();
        int length = to - from + 1;
        if (length <= 1) { SelectFrame(from, !_playing); return; }    // single-frame range: nothing to advance

        // A frame outside the range is first pulled to the nearest end of the range.
        int index = Math.Clamp(_doc.ActiveFrameIndex, from, to);
        // Tag direction applies only during playback. Manual stepping always follows the sign of
        // delta.
        var direction = _playing && _playTag is { } tag ? tag.Direction : AnimDirection.Forward;
        int step = direction switch
        {
            AnimDirection.Reverse => -delta,
            AnimDirection.PingPong when _pingPongBack => -delta,
            _ => delta,
        };
        int next = index + step;
        // Ping-pong bounces off the ends instead of wrapping. For range 2–5 moving forward from 5,
        // next is 6, so the back flag is set and frame 4 is chosen. The range has at least two
        // frames here, so to - 1 never falls below from.
        if (direction == AnimDirection.PingPong)
        {
            if (next > to) { _pingPongBack = true; next = to - 1; }
            else if (next < from) { _pingPongBack = false; next = from + 1; }
        }
        else if (next > to || next < from)
        {
            // Wrap around within the range.
            next = from + (((next - from) % length) + length) % length;
            // Only a wrap counts a cycle. Ping-pong bounces never reach CountCycle.
            if (_playing && !CountCycle()) return;       // repeat count spent: stopped
        }
        // The layers list is rebuilt only for manual steps, not on every playback tick.
        SelectFrame(next, !_playing);
    }

    // A cycle completed. True means keep playing; false means the clip's repeat
    // count ran out and playback stopped.
    private bool CountCycle()
    {
        // A tag with no positive Repeat plays forever. With Repeat = 3, the first two wraps
        // continue and the third stops playback.
        if (_playTag is not { Repeat: > 0 } tag) return true;
        if (++_playedCycles < tag.Repeat) return true;
        StopPlayback();
        return false;
    }

    private void SelectFrame(int index, bool layers = true)
    {
        // An out-of-range index or the frame already active is ignored, so clicking the current
        // cell does no rebuild.
        if (index < 0 || index >= _doc.FrameCount || index == _doc.ActiveFrameIndex) return;
        CommitPendingEdits();
        _doc.ActiveFrameIndex = index;
        if (layers) BuildLayersList();
        RefreshAll();
        HighlightActiveFrame();
    }

    // Switching the subject mid-operation would poison the next one: a dither that
    // finished against the departing frame would land on the new frame's layer.
    private void CommitPendingEdits()
    {
        if (DitherOverlay.IsVisible) CloseDitherDialog(false);
        if (TextOverlay.IsVisible) CloseTextOverlay();
    }

    private void BuildFrameStrip()
    {
        // Each cell's handlers capture their index, so after any reorder the whole strip must be
        // rebuilt, as happens after MoveFrame.
        FrameStrip.Children.Clear();
        for (int i = 0; i < _doc.FrameCount; i++) FrameStrip.Children.Add(BuildFrameCell(i));
        HighlightActiveFrame();
    }

    private Border BuildFrameCell(int index)
    {
        // The source image is disposed when the method returns.
        using var image = FrameThumb(index);
        var thumb = new Image
        {
            Source = FleckAssets.ToBitmap(image),
            Stretch = Stretch.Uniform,
        };
        // Nearest-neighbour scaling keeps the thumbnail's pixels hard-edged.
        RenderOptions.SetBitmapInterpolationMode(thumb, BitmapInterpolationMode.None);
        // DurationMs is null unless the frame has its own hold. A frame held 120 ms at index 2
        // shows "3 · 120" in semibold accent colour, while other frames show only their muted
        // number.
        var held = _doc.Frames[index].DurationMs;
        var number = new TextBlock   // the number doubles as the cell's duration readout
        {
            Text = held is { } d ? $"{index + 1} · {d}" : (index + 1).ToString(),
            FontFamily = (FontFamily)Application.Current!.Resources["MonoFont"]!,
            FontSize = 8, FontWeight = held is null ? FontWeight.Normal : FontWeight.SemiBold,
            Foreground = held is null ? FleckTheme.MutedBrush : FleckTheme.AccentDeepBrush,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        var cell = new Border
        {
            Width = 46, Height = 46, Padding = new Thickness(2),
            BorderBrush = FleckTheme.InkBrush, BorderThickness = new Thickness(1),
            Background = FleckTheme.SurfaceSunkenBrush,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = new StackPanel { Spacing = 1, Children = { thumb, number } }
        };
        ToolTip.SetTip(cell, held is { } t
            ? Localizer.T("EdFrameHeldTip", index + 1, t)
            : Localizer.T("EdFrameTip", index + 1));
        WireFrameDrag(cell, index);
        return cell;
    }

    // Click: select. Press on the active frame and drag to another slot: move. The release
    // position is read on the strip itself. The gesture waits for real travel before
    // committing, so a click that wobbled a few pixels stays a click.
    private void WireFrameDrag(Border cell, int index)
    {
        cell.PointerPressed += (_, e) =>
        {
            // The press is marked handled so it does not also reach the strip's parents.
            e.Handled = true;
            // Pressing a frame that is not active only selects it, so a drag can start only from
            // the active frame.
            if (index != _doc.ActiveFrameIndex) { SelectFrame(index); return; }
            _dragFrameIndex = index;
            _isDraggingFrame = false;
            _frameDragStart = e.GetPosition(FrameStrip);
            // Capturing the pointer sends moves and the release to this cell even after the
            // pointer leaves it for another slot.
            e.Pointer.Capture(cell);
        };
        cell.PointerMoved += (_, e) =>
        {
            if (_dragFrameIndex != index) return;
            Point p = e.GetPosition(FrameStrip);
            // Until the drag begins, horizontal travel under 5 px is ignored. Once it begins,
            // every move keeps the cell dimmed.
            if (!_isDraggingFrame && Math.Abs(p.X - _frameDragStart.X) < 5) return;
            _isDraggingFrame = true;     // only once the pointer has travelled: a click stays a click
            cell.Opacity = 0.45;
        };
        cell.PointerReleased += (_, e) =>
        {
            if (_dragFrameIndex != index) return;
            e.Pointer.Capture(null);
            cell.Opacity = 1;
            bool dragging = _isDraggingFrame;
            // The drag state is cleared before any move, so a rebuild cannot leave a stale drag
            // index behind.
            _dragFrameIndex = -1;
            _isDraggingFrame = false;
            if (!dragging) return;       // plain click: selection already happened on press
            int to = SlotAt(e.GetPosition(FrameStrip).X);
            // A move shifts other frames' indices, so history is recorded and the whole bar is
            // rebuilt, not just the moved cell.
            if (to != index) { _doc.MoveFrame(index, to); PushHistory(); BuildFramesBar(); RefreshAll(); }
            e.Handled = true;
        };
    }

    /// <summary>
    /// This maps a strip x position to a column. An x of 2.5 pitches lands in slot 2, a negative x
    /// becomes 0, and anything past the end becomes the last frame.
    /// </summary>
    private int SlotAt(double x) => Math.Clamp((int)(x / CellPitch), 0, _doc.FrameCount - 1);

    // Ranges sit beneath their columns; a left click on a bar selects it (or clears the
    // selection), a right click edits it.
    private void BuildTagBand()
    {
        TagBand.Children.Clear();
        TagBand.IsVisible = _doc.IsAnimated;
        if (!TagBand.IsVisible) return;
        // The band spans every column, less the same 6 that is subtracted from each bar's width.
        TagBand.Width = Math.Max(0, _doc.FrameCount * CellPitch - 6);
        foreach (var tag in _doc.Tags)
            TagBand.Children.Add(BuildTagBar(tag));
    }

    private Border BuildTagBar(AnimTag tag)
    {
        // Both ends are clamped to existing frames, and to is kept at least from, so a stale or
        // reversed tag still draws over one column.
        int from = Math.Clamp(tag.From, 0, _doc.FrameCount - 1), to = Math.Clamp(tag.To, from, _doc.FrameCount - 1);
        // A tag over frames 2–4 starts at 2 pitches and is 3 pitches minus 6 wide, but never
        // narrower than 12.
        double left = from * CellPitch, width = Math.Max(12, (to - from + 1) * CellPitch - 6);
        var fill = Color.FromUInt32(SwapRb(tag.Color));
        var name = new TextBlock
        {
            Text = tag.Name, FontFamily = (FontFamily)Application.Current!.Resources["MonoFont"]!,
            FontSize = 8, FontWeight = FontWeight.SemiBold,
            Foreground = new SolidColorBrush(Readable(fill)),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0),
            TextTrimming = TextTrimming.CharacterEllipsis, ClipToBounds = true
        };
        // The current play tag is drawn with a heavier border than the other tags.
        bool isDefault = ReferenceEquals(tag, _playTag);
        var bar = new Border
        {
            Width = width, Height = 13, Background = new SolidColorBrush(fill),
            BorderBrush = FleckTheme.InkBrush,
            BorderThickness = new Thickness(isDefault ? 1.5 : 0.75),
            Cursor = new Cursor(StandardCursorType.Hand), Child = name
        };
        Canvas.SetLeft(bar, left);
        Canvas.SetTop(bar, 0);
        ToolTip.SetTip(bar, Localizer.T("EdTagTip", tag.Name, from + 1, to + 1));
        bar.PointerPressed += async (_, e) =>
        {
            e.Handled = true;
            // Right click edits; a plain click selects the tag, or clears it if already selected.
            if (e.GetCurrentPoint(bar).Properties.IsRightButtonPressed) await EditTag(tag);
            else SelectTag(ReferenceEquals(tag, _playTag) ? null : tag);
        };
        return bar;
    }

    private static Color Readable(Color fill)
    {
        // Uses Rec. 601 luma weights. Pure red (255, 0, 0) gives about 76, so it gets white text,
        // while yellow (255, 255, 0) gives about 226, so it gets black text.
        double luma = 0.299 * fill.R + 0.587 * fill.G + 0.114 * fill.B;   // 0 black … 255 white
        return luma > 150 ? Colors.Black : Colors.White;
    }

    // Swaps the red and blue bytes of the tag's stored colour for Color.FromUInt32.
    private static uint SwapRb(uint rgba) =>
        (rgba & 0xFF00FF00u) | ((rgba & 0xFF) << 16) | ((rgba >> 16) & 0xFF);
}
