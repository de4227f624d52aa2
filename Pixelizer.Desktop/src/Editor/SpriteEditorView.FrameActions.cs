using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Pixelizer.Ai;
using SixLabors.ImageSharp.PixelFormats;
using Pixelizer.Core;
using Avalonia.Media;
using Pixelizer.Desktop.I18n;
using Pixelizer.Desktop.Theming;
using Avalonia.Layout;
using Avalonia;
using System.Collections.Generic;
using System.Linq;


namespace Pixelizer.Desktop.Editor;

public partial class SpriteEditorView : UserControl, IFleckTabView, IUnsavedChangesTab, Pixelizer.Desktop.Projects.IProjectDocument
{
    /// <summary>Pins (or clears) the tag the preview loops — timeline band header click.</summary>
    private void SelectTag(AnimTag? tag)
    {
        _playTag = tag;
        // Pinning a tag restarts playback state, so a ping-pong or repeat count from the previous
        // loop never carries over.
        _pingPongBack = false;
        _playedCycles = 0;
        if (tag != null)
            SelectFrame(Math.Clamp(tag.From, 0, _doc.FrameCount - 1));
        PreviewPane.PlayTag = tag;
        PreviewPane.Rewind();
        BuildTagBand();
        BuildPlaybackPanel();
    }

    /// <summary>Opens the tag dialog to add (null) / edit a tag, applies the result.</summary>
    private async Task EditTag(AnimTag? tag)
    {
        // Pending edits are committed before any await so the dialog and the history snapshot see
        // the current pixels.
        CommitPendingEdits();
        var cursor = _doc.ActiveFrameIndex;
        var result = await _tagEdit.ShowAsync(_doc.FrameCount, tag, (cursor, cursor));
        EdCanvas.Focus(); // a modal takes focus — hand back so the editor shortcuts resume
        if (result == null)
            return;
        if (result.Delete)
        {
            if (tag != null)
            {
                _doc.Tags.Remove(tag);
                // Reference comparison is used because the pinned tag is the very object being
                // removed from the list.
                if (ReferenceEquals(tag, _playTag))
                    _playTag = null;
            }
        }
        else
        {
            // A new tag is added to the list before its fields are filled; both paths then share
            // the same assignments.
            var target = tag ?? new AnimTag();
            if (tag == null)
                _doc.Tags.Add(target);
            target.Name = result.Name;
            target.From = result.From;
            target.To = result.To;
            target.Color = result.Color;
            target.Direction = result.Direction;
            target.Repeat = result.Repeat;
            // Clamping runs after all fields are set, so a From beyond To or past the last frame
            // is corrected against the whole new range at once.
            _doc.ClampTags();
        }
        PushHistory();
        BuildFramesBar();
    }

    /// <summary>Refreshes only the active frame's preview thumb (e.g. after undo).</summary>
    private void RefreshActiveFrameThumb() => RefreshFrameThumb(_doc.ActiveFrameIndex);

    /// <summary>Re-renders every visible frame thumb.</summary>
    private void RefreshFrameThumbs()
    {
        if (!FramesBar.IsVisible) return;
        for (int i = 0; i < FrameStrip.Children.Count; i++)
            RefreshFrameThumb(i);
    }

    /// <summary>Re-renders ONE frame's thumb — each cell is (thumb + badge), so this just swaps the
    /// thumb Image's source instead of rebuilding the whole filmstrip on every edit.</summary>
    private void RefreshFrameThumb(int index)
    {
        // The cell is reached by its layout shape (Border, StackPanel, Image first); a strip built
        // differently, or not yet built, is left alone.
        if (!FramesBar.IsVisible || index < 0 || index >= _doc.FrameCount
            || FrameStrip.Children.ElementAtOrDefault(index) is not Border cell
            || cell.Child is not StackPanel col
            || col.Children.FirstOrDefault() is not Image thumb)
            return;
        using var image = FrameThumb(index);
        thumb.Source = FleckAssets.ToBitmap(image);
    }

    /// <summary>Highlights the active frame's cell in the filmstrip — toggles a thickness
    /// swap + resource brush on the Border only, instead of a full BuildFramesBar() rebuild per arrow key.</summary>
    private void HighlightActiveFrame()
    {
        for (int i = 0; i < FrameStrip.Children.Count; i++)
        {
            if (FrameStrip.Children[i] is not Border cell) continue;
            bool active = i == _doc.ActiveFrameIndex;
            cell.BorderThickness = new Thickness(active ? 2 : 1);
            cell.Background = active
                ? (IBrush)Application.Current!.Resources["HalftoneGreen"]!
                : FleckTheme.SurfaceSunkenBrush;
        }
    }

    /// <summary>The frame actions below the preview:
    /// add / clone / delete the canvas frame, copy / paste it,
    /// edit its hold time, tag a frame range, reverse the timeline.</summary>
    private void BuildFrameActions()
    {
        FrameActionsPanel.Children.Clear();
        FrameActionsPanel.Children.Add(FrameButton(FrameIcon(IconAdd, false),
            Localizer.T("EdFrameAddTip"), true, () => AddFrame(copy: false)));
        FrameActionsPanel.Children.Add(FrameButton(FrameIcon(IconDuplicate, false),
            Localizer.T("EdFrameDupTip"), true, () => AddFrame(copy: true)));
        FrameActionsPanel.Children.Add(FrameButton(FrameIcon(IconCopy, false), Localizer.T("EdFrameCopyTip"),
            true, CopyFrame));
        FrameActionsPanel.Children.Add(FrameButton(FrameIcon(IconPaste, false), Localizer.T("EdFramePasteTip"),
            _frameClipboard != null, PasteFrame));
        // the frame's own hold time — accent when overridden
        var holdButton = FrameButton(FrameIcon(IconHold, false, _doc.Frames[_doc.ActiveFrameIndex].DurationMs != null
            ? FleckTheme.AccentTextBrush : null), Localizer.T("EdFrameHoldTip"), true,
            () => _ = EditFrameDuration());
        // The accent class and accent icon brush both mark a frame that overrides the default hold
        // time.
        if (_doc.Frames[_doc.ActiveFrameIndex].DurationMs != null)
            holdButton.Classes.Add("accent");
        FrameActionsPanel.Children.Add(holdButton);
        FrameActionsPanel.Children.Add(FrameButton(FrameIcon(IconTag, false), Localizer.T("EdTagAddTip"),
            _doc.IsAnimated, () => _ = EditTag(null)));
        FrameActionsPanel.Children.Add(FrameButton(FrameIcon(IconReverse, false), Localizer.T("EdFrameReverseTip"),
            _doc.IsAnimated, ReverseFrames));
        FrameActionsPanel.Children.Add(FrameButton(FrameIcon(IconDelete, false), Localizer.T("EdFrameDeleteTip"),
            _doc.IsAnimated, DeleteFrame));
    }

    /// <summary>Insert a new frame right after the active one — blank or a clone of the
    /// active frame ('+' = new, clone = duplicate).</summary>
    private void AddFrame(bool copy = false)
    {
        CommitPendingEdits();
        _doc.InsertFrame(_doc.ActiveFrameIndex + 1, copy ? _doc.ActiveFrameIndex : null);
        PushHistory();
        BuildFramesBar();
        BuildLayersList();
        RefreshAll();
    }

    /// <summary>Remove the active frame — animations only, one frame must survive.</summary>
    private void DeleteFrame()
    {
        if (!_doc.IsAnimated) return; // single frame: clearing the pixels is the 'delete'
        CommitPendingEdits();
        _doc.RemoveFrameAt(_doc.ActiveFrameIndex);
        // Removing a frame may drop or clamp tags, and a removed tag must not stay pinned for
        // playback.
        if (_playTag != null && !_doc.Tags.Contains(_playTag))
            _playTag = null;
        PushHistory();
        BuildFramesBar();
        BuildLayersList();
        RefreshAll();
    }

    /// <summary>Remember a clone of the active frame for paste.</summary>
    private void CopyFrame()
    {
        CommitPendingEdits();
        _frameClipboard = _doc.Frames[_doc.ActiveFrameIndex].Clone();
        // The buttons are built with a fixed enabled state, so the row is rebuilt for paste to
        // become enabled.
        BuildFrameActions(); // enable paste
        FlashHint(Localizer.T("EdFrameCopied", _doc.ActiveFrameIndex + 1));
    }

    /// <summary>Insert the copied frame right after the active one.</summary>
    private void PasteFrame()
    {
        if (_frameClipboard == null) return;
        CommitPendingEdits();
        int at = _doc.ActiveFrameIndex + 1;
        _doc.InsertFrame(at);
        // Cloning the clipboard again lets the same copy be pasted many times without the inserted
        // frames sharing layer data.
        var pasted = _frameClipboard.Clone();
        var target = _doc.Frames[at];
        // copy the layers over by index
        for (int i = 0; i < target.Layers.Count && i < pasted.Layers.Count; i++)
            target.Layers[i].CopyFrom(pasted.Layers[i]);
        target.DurationMs = pasted.DurationMs;
        PushHistory();
        BuildFramesBar();
        BuildLayersList();
        RefreshAll();
    }

    /// <summary>Slice the loaded sheet into a frame grid — single-frame, non-tileset documents only.</summary>
    private async Task SliceIntoFrames()
    {
        // Slicing replaces every frame, so it only runs on a single-frame sheet, where there is
        // one frame to cut up.
        if (IsTileset || _doc.IsAnimated) return;
        CommitPendingEdits();
        var flat = new uint[_doc.Width * _doc.Height];
        _doc.CompositeFrame(0, flat);
        using var art = ToImage(flat, _doc.Width, _doc.Height);
        var spec = await _sliceFrames.ShowAsync(FleckAssets.ToBitmap(art), _doc.Width, _doc.Height);
        EdCanvas.Focus();
        // A cell equal to the whole sheet would produce one identical frame while still wiping the
        // tags, so it is treated like a cancel.
        if (spec == null || (spec.CellWidth == _doc.Width && spec.CellHeight == _doc.Height))
            return; // cancelled, or the whole sheet is already one frame

        // Integer division drops any partial row or column at the right and bottom edges; a 100×64
        // sheet cut into 32×32 cells gives 3×2 frames and the last 4 pixel columns are discarded.
        // The Max keeps at least one cell when a cell is larger than the sheet.
        int cols = Math.Max(1, _doc.Width / spec.CellWidth);
        int rows = Math.Max(1, _doc.Height / spec.CellHeight);
        int srcW = _doc.Width;
        var frames = new List<PixelFrame>();
        for (int ry = 0; ry < rows; ry++)
            for (int cx = 0; cx < cols; cx++)
            {
                var layer = new PixelLayer(_doc.Layers[_doc.ActiveLayerIndex].Name, 0, 0,
                    spec.CellWidth, spec.CellHeight);
                for (int yy = 0; yy < spec.CellHeight; yy++)
                    for (int xx = 0; xx < spec.CellWidth; xx++)
                        layer.Pixels[yy * spec.CellWidth + xx]
                            = flat[(ry * spec.CellHeight + yy) * srcW + cx * spec.CellWidth + xx];
                frames.Add(new PixelFrame(new[] { layer }));
            }

        // The grid source is the composite copied into flat before the resize, so shrinking the
        // document here cannot lose pixels still to be read.
        _doc.Resize(spec.CellWidth, spec.CellHeight); // frames are cell-sized from here on
        // Tag ranges refer to the old single-frame timeline and mean nothing after slicing, and
        // the pinned tag would point at a removed tag, hence both are dropped.
        _doc.Tags.Clear();
        _doc.LoadFrames(frames);
        _doc.ActiveLayerIndex = 0; // one raster layer per frame
        _playTag = null;
        ApplyDocSize();
        PushHistory();
        BuildFramesBar();
        BuildLayersList();
        RefreshAll();
        FlashHint(Localizer.T("EdSlicedFrames", frames.Count));
    }

    /// <summary>Reverse the order of the timeline's frames.</summary>
    private void ReverseFrames()
    {
        if (!_doc.IsAnimated) return;
        CommitPendingEdits();
        _doc.ReverseFrames();
        PushHistory();
        BuildFramesBar();
        BuildLayersList();
        RefreshAll();
    }

    /// <summary>The Frame properties dialog: a frame-private hold time
    /// overriding the animation default. Cancel keeps it.</summary>
    private async Task EditFrameDuration()
    {
        CommitPendingEdits();
        int index = _doc.ActiveFrameIndex;
        var frame = _doc.Frames[index];
        var result = await _frameHold.ShowAsync(index + 1, frame.DurationMs, _doc.DefaultDurationMs);
        EdCanvas.Focus(); // a modal takes focus — hand back so the editor shortcuts resume
        // Skipping an unchanged value keeps a no-op dialog out of the undo history.
        if (result == null || result.Duration == frame.DurationMs) return; // cancelled, or unchanged
        frame.DurationMs = result.Duration;
        PushHistory();
        BuildFramesBar();
    }

    /// <summary>A composited, document-sized preview of a frame for its timeline button.</summary>
    private SixLabors.ImageSharp.Image<Rgba32> FrameThumb(int index)
    {
        var buf = new uint[_doc.Width * _doc.Height];
        _doc.CompositeFrame(index, buf);
        return ToImage(buf, _doc.Width, _doc.Height);
    }

    private static Control FrameIcon(string data, bool filled, IBrush? brush = null)
    {
        brush ??= FleckTheme.InkBrush;
        var icon = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(data),
            Stretch = Stretch.None,
            Fill = filled ? brush : null,
            Stroke = filled ? null : brush,
            StrokeThickness = 1.4,
            StrokeJoin = PenLineJoin.Round,
            StrokeLineCap = PenLineCap.Round
        };
        // every icon in a 12×12 cell — uniform glyph weight across the frame-actions row
        return new Panel { Width = 12, Height = 12, Children = { icon } };
    }

    private static Button FrameButton(Control icon, string tip, bool enabled, Action onClick)
    {
        var button = new Button
        {
            Width = 22,
            Height = 22,
            Padding = new Thickness(0),
            Content = icon,
            Focusable = false,
            IsEnabled = enabled,
            Opacity = enabled ? 1 : 0.35,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        button.Classes.Add("fleck");
        ToolTip.SetTip(button, tip);
        button.Click += (_, e) =>
        {
            // Marking the click handled stops it bubbling to parent controls of the timeline.
            e.Handled = true;
            onClick();
        };
        return button;
    }
}
