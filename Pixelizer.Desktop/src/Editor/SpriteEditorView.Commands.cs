/*
 * Handles the sprite editor's commands, reached from the selection context menu, the keyboard and
 * the save, export and properties flows. It also wires the frames bar and the animation preview.
 * The keyboard handler gives open overlays and dialogs first claim on a key, in a fixed order,
 * before resolving the key through the hotkey table. The dither dialog keeps a layer and a pixel
 * backup between OpenDitherDialog and CloseDitherDialog, so every preview starts from that backup.
 * Saving remembers its path and folder for later saves and pickers, and both saving and exporting
 * add a thumbnail to the recent projects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Pixelizer.Ai;
using Pixelizer.Desktop.I18n;
using Pixelizer.Desktop.Projects;
using Pixelizer.Desktop.Theming;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Desktop.Editor;

public partial class SpriteEditorView : UserControl, IFleckTabView, IUnsavedChangesTab, IProjectDocument
{
    // ===== context menu on the selection ===================================

    private void ShowSelectionMenuAt(Avalonia.Point pos)
    {
        // The panel is emptied and refilled on every show, so entries never pile up; the divider
        // rule in AddSelMenuItem relies on the child count starting from zero here.
        SelMenuPanel.Children.Clear();
        AddSelMenuItem("EdCtxRotateCw", Hotkeys.Display("RotateCw"), () => RotateSelection(true));
        AddSelMenuItem("EdCtxRotateCcw", Hotkeys.Display("RotateCcw"), () => RotateSelection(false));
        AddSelMenuItem("EdCtxDither",    Hotkeys.Display("ToolDither"), OpenDitherDialog);
        AddSelMenuItem("EdCtxDelete",    Hotkeys.Display("DeleteSelection"), DeleteSelection);
        AddSelMenuItem("EdCtxDeselect",  Hotkeys.Display("Deselect"), Deselect);

        // The card size is a fixed estimate, and the position is clamped so the card stays inside
        // the stage. Example: on a stage 500 wide, a click at X=400 gives a max left of 290, so
        // left=290. On a stage narrower than 210, Math.Max gives 0 and the card sits at the left
        // edge.
        double cardW = 210, cardH = 160;
        double left = Math.Clamp(pos.X, 0, Math.Max(0, CanvasStage.Bounds.Width - cardW));
        double top = Math.Clamp(pos.Y, 0, Math.Max(0, CanvasStage.Bounds.Height - cardH));
        SelCtxMenu.Margin = new Thickness(left, top, 0, 0);
        SelCtxMenu.IsVisible = true;
    }

    /// <summary>
    /// Builds one menu row with the localized label on the left and the gesture text in muted mono
    /// on the right, all inside a button styled with the fleck class.
    /// </summary>
    private void AddSelMenuItem(string locKey, string gesture, Action action)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var label = new TextBlock
        {
            Text = Localizer.T(locKey),
            FontFamily = (FontFamily)Application.Current!.Resources["MonoFont"]!,
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var key = new TextBlock
        {
            Text = gesture,
            FontFamily = (FontFamily)Application.Current!.Resources["MonoFont"]!,
            FontSize = 9,
            Foreground = MutedBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        };
        Grid.SetColumn(key, 1);
        row.Children.Add(label);
        row.Children.Add(key);

        // The border is chosen before this button is added: the first four rows get a bottom line
        // of 1 and the fifth gets none, so lines fall only between rows. Focusable=false keeps a
        // click from taking keyboard focus.
        var button = new Button
        {
            Height = 30, Padding = new Thickness(11, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            BorderThickness = new Thickness(0, 0, 0, SelMenuPanel.Children.Count < 4 ? 1 : 0),
            Content = row, Focusable = false,
        };
        button.Classes.Add("fleck");
        // The menu closes before the action runs, so the action sees the menu already hidden.
        button.Click += (_, _) => { HideSelectionMenu(); action(); };
        SelMenuPanel.Children.Add(button);
    }

    private void HideSelectionMenu() => SelCtxMenu.IsVisible = false;

    // ===== dither selection dialog =========================================

    private void OpenDitherDialog()
    {
        // Dithering works only inside a selection; without one, a hint is shown and no dither
        // state is set.
        if (!EdCanvas.Selection.HasValue)
        {
            FlashHint(Localizer.T("EdDitherNoSel"));
            return;
        }
        HideSelectionMenu();
        // Captures the layer and a full copy of its pixels. Each preview restarts from this copy
        // so slider moves never stack up, and cancelling restores it.
        _ditherLayer = _doc.ActiveLayer;
        _ditherBackup = _ditherLayer.CloneData();
        DitherOverlay.IsVisible = true;
        ApplyDitherPreview();
    }

    private void ApplyDitherPreview()
    {
        // Returns when no dither session is open (no backup) or when the selection has gone.
        if (_ditherBackup == null || _ditherLayer == null || EdCanvas.Selection is not { } sel) return;
        _ditherLayer.CopyFrom(_ditherBackup);
        // Maps the slider's 0–100 onto a threshold of 0–64 against the 8×8 Bayer table. Example:
        // slider 50 gives 32, so every table cell below 32 is painted in the draw colour.
        int threshold = (int)Math.Round(DitherSlider.Value / 100.0 * 64.0);
        uint packed = DrawColor;
        // Indexing with y&7 and x&7 tiles the table in document coordinates, so the pattern lines
        // up with the canvas grid rather than the selection's corner.
        for (int y = sel.Y; y < sel.Y + sel.Height; y++)
        for (int x = sel.X; x < sel.X + sel.Width; x++)
            if (Bayer8[y & 7, x & 7] < threshold)
                _doc.SetPixel(_ditherLayer, x, y, packed);
        RefreshAll();
    }

    private void CloseDitherDialog(bool apply)
    {
        // The overlay is hidden even when no dither session exists.
        DitherOverlay.IsVisible = false;
        if (_ditherBackup == null || _ditherLayer == null) return;
        // Apply keeps the previewed pixels already in the layer and records a history step; cancel
        // copies the backup back. Both then clear the pair, so a stray ApplyDitherPreview
        // afterwards does nothing.
        if (apply) PushHistory();
        else _ditherLayer.CopyFrom(_ditherBackup);
        _ditherBackup = null;
        _ditherLayer = null;
        RefreshAll();
        EdCanvas.Focus();
    }

    // ===== keyboard =========================================================

    private void OnEditorKeyDown(object? sender, KeyEventArgs e)
    {
        // A text field is open: Escape closes it, other keys go to the field.
        if (TextOverlay.IsVisible)
        {
            // While the text overlay is open, only Escape is handled here; every other key is left
            // for the field.
            if (e.Key == Key.Escape) { CloseTextOverlay(); e.Handled = true; }
            return;
        }
        // The palette editor's new-color inline picker is modal over the whole tab.
        if (InlinePickerBody.IsVisible)
        {
            // Enter commits only when it did not come from a TextBox; otherwise it falls through
            // unhandled so the text box gets it.
            if (e.Key == Key.Escape) { CloseInlinePicker(); e.Handled = true; }
            else if (e.Key == Key.Enter && e.Source is not TextBox) { CommitInlinePicker(); e.Handled = true; }
            return;
        }

        // A text field, any dialog, or another open popup owns keys until dismissed.
        if (e.Source is TextBox || _paletteDialog.IsVisible || _loadPaletteDialog.IsVisible || _properties.IsVisible
            || _colorPicker.IsVisible || _tagEdit.IsVisible || _frameHold.IsVisible
            || _animExport.IsVisible || _sliceFrames.IsVisible)
            return;

        // The dither overlay captures Enter (apply) and Escape (cancel).
        if (DitherOverlay.IsVisible)
        {
            // Enter applies and Escape cancels. Any other key is left unhandled and runs no hotkey
            // while the overlay is open.
            if (e.Key == Key.Enter) { CloseDitherDialog(apply: true); e.Handled = true; }
            else if (e.Key == Key.Escape) { CloseDitherDialog(apply: false); e.Handled = true; }
            return;
        }
        // Escape dismisses the selection context menu.
        if (SelCtxMenu.IsVisible && e.Key == Key.Escape) { HideSelectionMenu(); e.Handled = true; return; }

        // Holding Space turns on panning; OnEditorKeyUp turns it off on release.
        if (e.Key == Key.Space) { EdCanvas.SpacePan = true; e.Handled = true; return; }

        // Checked ahead of the hotkey table, so Ctrl+Shift+Z means Redo whatever the table maps.
        if (e.Key == Key.Z && e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Shift)) { Redo(); e.Handled = true; return; }

        // A key with no mapped action returns without being marked handled.
        string? action = Hotkeys.Resolve(e);
        if (action == null) return;
        switch (action)
        {
            case "Undo": Undo(); break;
            case "Redo": Redo(); break;
            // Saving is started without being awaited, so the key handler returns at once.
            case "Save": _ = SaveDocument(); break;
            case "SaveAs": _ = SaveDocument(saveAs: true); break;
            case "SelectAll": SelectAll(); break;
            case "Deselect": Deselect(); break;
            case "DeleteSelection": DeleteSelection(); break;
            case "RotateCw": RotateSelection(true); break;
            case "RotateCcw": RotateSelection(false); break;
            case "MirrorX": ToggleMirror(); break;
            case "GridToggle": ToggleGrid(); break;
            case "PixelPerfect": TogglePixelPerfect(); break;
            case "PalPrev": CyclePalette(-1); break;
            case "PalNext": CyclePalette(1); break;
            case "PrevFrame": Advance(-1); break;
            case "NextFrame": Advance(1); break;
            case "PlayToggle": TogglePlayback(); break;
            case "FrameAdd": AddFrame(); break;
            case "FrameDuplicate": AddFrame(copy: true); break;
            case "OnionSkin": ToggleOnion(); break;
            case "SwapColors": SwapColors(); break;
            case "BrushBigger": SetBrushSize(_brushSize + 1); break;
            case "BrushSmaller": SetBrushSize(_brushSize - 1); break;
            case "ZoomIn": EdCanvas.ZoomIn(); break;
            case "ZoomOut": EdCanvas.ZoomOut(); break;
            case "ZoomFit": EdCanvas.FitToView(); break;
            default:
                // An action named "Tool" plus an enum member name selects that tool: action[4..]
                // strips the prefix, so "ToolDither" parses as Tool.Dither if that member exists.
                // Names that don't parse do nothing.
                if (action.StartsWith("Tool") && Enum.TryParse<Tool>(action[4..], out var tool)) SetTool(tool);
                break;
        }
        // Every resolved action is marked handled, including one that matched no case and no tool.
        e.Handled = true;
    }

    private void OnEditorKeyUp(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space) EdCanvas.SpacePan = false;
    }

    // ===== shared helpers ===================================================

    private void RefreshAll()
    {
        // The canvas, minimap and (when visible) preview refresh on every call.
        EdCanvas.Refresh();
        Minimap.Sync();
        if (PreviewSection.IsVisible) PreviewPane.Refresh();
        // During a stroke, the heavier tileset and thumbnail updates are skipped.
        if (_stroking) return;            // the queued pass after the stroke does this
        UpdateTilesetPanel();
        if (!_playing) RefreshFrameThumbs();  // playback refreshes its own thumbnails
    }

    /// <summary>
    /// Copies row-major packed pixels into an ImageSharp image; pixel (x,y) is at y*width+x, e.g.
    /// (3,2) at width 16 is index 35. The packed value goes straight into Rgba32.PackedValue, so
    /// the byte order carries over unchanged. The caller disposes the image.
    /// </summary>
    private static Image<Rgba32> ToImage(uint[] pixels, int width, int height)
    {
        var image = new Image<Rgba32>(width, height);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                image[x, y] = new Rgba32 { PackedValue = pixels[y * width + x] };
        return image;
    }

    private void SetDocName(string name)
    {
        _docName = name;
        DocNameText.Text = name;
        // The window title gets a trailing dot while there are unsaved changes.
        ShellWindow.SetTitle(this, _dirty ? name + " ●" : name);
        if (IsTileset) UpdateTilesetBadges();
    }

    private void ApplyDocSize()
    {
        if (IsTileset) UpdateTilesetBadges();
        else
        {
            DocSizeBadge.Text = $"{_doc.Width} × {_doc.Height} · RGBA";
            // Square sizes use a superscript: 32×32 reads "grid 32²", while 48×32 reads "grid
            // 48×32".
            GridSizeText.Text = _doc.Width == _doc.Height ? $"grid {_doc.Width}²" : $"grid {_doc.Width}×{_doc.Height}";
        }
        // Reassigning the document makes the canvas and minimap pick up the new size.
        EdCanvas.Document = _doc;
        Minimap.Sync();
    }

    private async Task OpenProperties()
    {
        // A null result means the dialog was cancelled; the canvas gets focus back either way.
        var result = await _properties.ShowAsync(_docName, _doc.Width, _doc.Height, _palName);
        EdCanvas.Focus();
        if (result == null) return;

        if (result.Name != _docName)
        {
            SetDocName(result.Name);
            SetDirty(true);
        }
        // The order is resize, then update the size labels and canvas, then record history, then
        // redraw.
        if (result.Width != _doc.Width || result.Height != _doc.Height)
        {
            _doc.Resize(result.Width, result.Height);
            ApplyDocSize();
            PushHistory();
            RefreshAll();
        }
        if (result.Palette != null) ApplyPaletteToCanvas(result.Palette);
    }

    private async Task SaveDocument(bool saveAs = false)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top == null) return;

        // The stored path is reused unless Save As is requested, so the first save of a document
        // always opens the picker.
        string? path = _savePath;
        if (path == null || saveAs)
        {
            // The picker opens in the last save folder when one is known.
            var startFolder = _saveFolder != null
                ? await top.StorageProvider.TryGetFolderFromPathAsync(_saveFolder)
                : null;
            var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = Localizer.T("EdSaveTitle"),
                SuggestedFileName = _docName + ".fleck",
                SuggestedStartLocation = startFolder,
                DefaultExtension = "fleck",
                FileTypeChoices =
                [
                    new FilePickerFileType(Localizer.T("EdSaveTypeFleck")) { Patterns = ["*.fleck"] },
                    new FilePickerFileType(Localizer.T("EdSaveTypeXFleck")) { Patterns = ["*.xfleck"] },
                ],
            });
            // Cancelling, or picking a file with no local path, ends the save with nothing
            // changed.
            if (file?.TryGetLocalPath() is not { } picked) return;
            path = picked;
            // The picked file name becomes the document name.
            var renamed = System.IO.Path.GetFileNameWithoutExtension(picked);
            if (!string.IsNullOrWhiteSpace(renamed) && renamed != _docName)
                SetDocName(renamed);
        }

        // Some target formats can't carry the animation metadata; warn after saving.
        bool dropsAnimMetadata = FleckIO.DropsAnimationMetadata(path, _doc);
        // The sprite's own palette rides along, plus its tile size for a tileset.
        FleckIO.Save(path, _doc, (_palName, _palColors.ToArray()), _docName,
            _paletteId, _palSubtitle, IsTileset ? (_tileW, _tileH) : null);
        _savePath = path;
        // The folder is kept for later pickers; a null directory leaves the previous folder in
        // place.
        _saveFolder = System.IO.Path.GetDirectoryName(path) ?? _saveFolder;
        if (dropsAnimMetadata)
            FlashHint(Localizer.T("EdGmNoAnimMeta"));

        // Thumbnail from the flattened composite; keep the recent entry name in sync.
        uint[]? composite = EdCanvas.CompositePixels;
        // A thumbnail and recent entry are recorded only when the canvas has a composite.
        if (composite != null)
        {
            using var thumb = ToImage(composite, _doc.Width, _doc.Height);
            string kind = IsTileset ? "tileset" : "sprite";
            RecentProjects.Record(path, kind, thumb, _docName);
            ProjectManager.NoteFileSaved(ProjectId, path, kind, _docName, thumb);
        }

        SetDirty(false);
        SaveButton.Content = Localizer.T("EdSaved");
        // Stopping and starting again restarts the saved-flash timer, so repeated saves restart
        // the flash.
        _savedFlash.Stop();
        _savedFlash.Start();
        RefreshAll();
    }

    /// Card export wizard: choose what (a tag or the whole file), how (PNG, sheet,
    /// GIF or a frame sequence), at which scale and layout — then pick the target.
    private async Task Export()
    {
        var top = TopLevel.GetTopLevel(this);
        if (top == null) return;
        if (_playing) TogglePlayback();
        CommitPendingEdits();   // never save or export a half-drawn pixel

        var plan = await _animExport.ShowAsync(_doc, _playTag);
        if (plan == null) { EdCanvas.Focus(); return; }   // cancelled

        var startFolder = _saveFolder != null
            ? await top.StorageProvider.TryGetFolderFromPathAsync(_saveFolder)
            : null;
        // Only I/O, access and not-supported errors become a hint; any other exception propagates.
        try
        {
            if (plan.Format == AnimExportFormat.Sequence)
                await ExportSequence(top, plan, startFolder);
            else
                await ExportFile(top, plan, startFolder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            FlashHint(Localizer.T("AxFailed", ex.Message));
        }
        EdCanvas.Focus();
    }

    private async Task ExportFile(TopLevel top, AnimExportPlan plan, IStorageFolder? startFolder)
    {
        bool gif = plan.Format == AnimExportFormat.Gif;
        // Sheets get a "_sheet.png" suffix so they don't share a name with a plain PNG export.
        string ext = plan.Format switch
        {
            AnimExportFormat.Gif   => ".gif",
            AnimExportFormat.Sheet => "_sheet.png",
            _                      => ".png",
        };
        string suggested = plan.Tag is { } t ? _docName + "_" + Slug(t.Name) : _docName;
        if (plan.Scale > 1) suggested += $"@{plan.Scale}x";
        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Localizer.T("EdExportTitle"),
            SuggestedFileName = suggested + ext,
            SuggestedStartLocation = startFolder,
            FileTypeChoices = [gif ? GifFileType : FilePickerFileTypes.ImagePng],
        });
        if (file?.TryGetLocalPath() is not { } path) return;

        var frames = FramesFor(plan);
        switch (plan.Format)
        {
            case AnimExportFormat.Gif:
                AnimExport.WriteGif(path, _doc, frames, plan.Scale, plan.Loop);
                break;
            case AnimExportFormat.Sheet:
                // the JSON sidecar is opt-in and always sits next to the sheet
                string? meta = plan.Json ? System.IO.Path.ChangeExtension(path, ".json") : null;
                AnimExport.WriteSheet(path, meta, _doc, frames, plan.Scale, plan.Layout);
                break;
            default:
                // A plain PNG writes only the active frame; the frame list goes unused here.
                AnimExport.WritePng(path, _doc, _doc.ActiveFrameIndex, plan.Scale);
                break;
        }

        // Thumbnail from the scale-1 composite so a scaled export never
        // litters the recent-projects grid with a gigantic image.
        using var thumb = ToImage(EdCanvas.CompositePixels
            ?? new uint[_doc.Width * _doc.Height], _doc.Width, _doc.Height);
        // Without a composite, a zero-filled array gives a fully transparent thumbnail. Exports
        // are recorded only in recent projects, not with the project manager as saves are.
        RecentProjects.Record(path, IsTileset ? "tileset" : "sprite", thumb, _docName);
        FlashHint(Localizer.T("AxDone", System.IO.Path.GetFileName(path)));
    }

    private async Task ExportSequence(TopLevel top, AnimExportPlan plan, IStorageFolder? startFolder)
    {
        var folders = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Localizer.T("AxSequenceTitle"),
            SuggestedStartLocation = startFolder,
            AllowMultiple = false,
        });
        // Cancelling, or picking a folder with no local path, ends the export quietly.
        if (folders.FirstOrDefault()?.TryGetLocalPath() is not { } dir) return;

        string baseName = plan.Tag is { } t ? _docName + "_" + Slug(t.Name) : _docName;
        var frames = FramesFor(plan);
        // Each frame in the list is written into the chosen folder under baseName; the hint
        // reports the frame count.
        AnimExport.WriteSequence(dir, baseName, _doc, frames, plan.Scale);
        FlashHint(Localizer.T("AxDoneSequence", frames.Count, System.IO.Path.GetFileName(dir)));
    }

    private List<int> FramesFor(AnimExportPlan plan)
    {
        // With no tag, every frame is exported in order.
        if (plan.Tag is not { } tag) return Enumerable.Range(0, _doc.FrameCount).ToList();
        // Bounds are clamped to the frame range and "to" is kept at or after "from". Example: with
        // 8 frames, a tag of 5..2 gives from=5 and to=5, a single frame, and a tag of 3..20 gives
        // frames 3 through 7.
        int from = Math.Clamp(tag.From, 0, _doc.FrameCount - 1);
        int to = Math.Clamp(tag.To, from, _doc.FrameCount - 1);
        return Enumerable.Range(from, to - from + 1).ToList();
    }

    private static string Slug(string name)
    {
        var invalid = System.IO.Path.GetInvalidFileNameChars();
        // Trims the name, then turns spaces and invalid file-name characters into underscores; a
        // name that ends up empty becomes "tag".
        string slug = new(name.Trim().Select(c =>
            invalid.Contains(c) || c == ' ' ? '_' : c).ToArray());
        return slug.Length > 0 ? slug : "tag";
    }

    /// <summary>
    /// The low byte is red, then green, then blue, and alpha is ignored. Example: 0xFF3366CC gives
    /// "#CC6633".
    /// </summary>
    private static string HexOf(uint packed)
        => $"#{(packed & 0xFF):X2}{(packed >> 8 & 0xFF):X2}{(packed >> 16 & 0xFF):X2}";

    /// <summary>
    /// Uses the same byte order as HexOf and drops alpha, so the brush is always opaque.
    /// </summary>
    private static IBrush BrushFromPacked(uint packed)
        => new SolidColorBrush(Avalonia.Media.Color.FromRgb(
            (byte)(packed & 0xFF), (byte)(packed >> 8 & 0xFF), (byte)(packed >> 16 & 0xFF)));

    // ===== frames + preview =========================================

    private void InitFrames()
    {
        // Each playback timer tick advances one frame through Tick.
        _playback.Tick += (_, _) => Tick();
        FramesBar.IsVisible = !IsTileset;
        PreviewPane.Document = _doc;
        PreviewPane.PlayingChanged += BuildPreviewControls;
        // Clicking the header toggles the preview body and chevron; closing it also stops preview
        // playback.
        PreviewHeader.PointerPressed += (_, e) =>
        {
            e.Handled = true;   // don't steal focus from the canvas on a toggle click
            _previewOpen = !_previewOpen;
            PreviewBody.IsVisible = _previewOpen;
            PreviewChevron.Text = _previewOpen ? "▾" : "▸";
            if (!_previewOpen) PreviewPane.Stop();
        };
        BuildFramesBar();
    }

    private void BuildPreview()
    {
        // The preview appears only for animated sprites, never for tilesets, and stops when
        // hidden.
        bool visible = !IsTileset && _doc.IsAnimated;
        PreviewSection.IsVisible = visible;
        if (!visible)
        {
            PreviewPane.Stop();
            return;
        }
        PreviewBody.IsVisible = _previewOpen;
        PreviewChevron.Text = _previewOpen ? "▾" : "▸";
        PreviewPane.Document = _doc;
        PreviewPane.PlayTag = _playTag;
        PreviewMeta.Text = Localizer.T("EdPreviewMeta", _doc.Width, _doc.Height);
        BuildPreviewControls();
        PreviewPane.Refresh();
    }

    private void BuildPreviewControls()
    {
        PreviewControls.Children.Clear();
        if (!PreviewSection.IsVisible) return;

        // The controls are rebuilt after each toggle, and also on PlayingChanged, so the icon,
        // tooltip and accent class match the playing state.
        var play = FrameButton(FrameIcon(PreviewPane.IsPlaying ? IconPause : IconPlay, true,
            PreviewPane.IsPlaying ? FleckTheme.AccentTextBrush : null),
            Localizer.T(PreviewPane.IsPlaying ? "EdPreviewPauseTip" : "EdPreviewPlayTip"), true, () =>
            {
                PreviewPane.Toggle();
                BuildPreviewControls();
            });
        if (PreviewPane.IsPlaying) play.Classes.Add("accent");
        PreviewControls.Children.Add(play);
        PreviewControls.Children.Add(FrameButton(FrameIcon(IconRewind, true, null),
            Localizer.T("EdPreviewRewindTip"), true, PreviewPane.Rewind));
    }

    private void Tick()
    {
        Advance(1);
        // The interval is re-read after every step, so a change in FrameInterval takes effect from
        // the next tick.
        _playback.Interval = FrameInterval;
    }

    private void OnFramesAttached()
    {
        // The frames bar rebuilds on language or theme change; these handlers are removed again in
        // OnFramesDetached.
        Localizer.Instance.Changed += BuildFramesBar;
        FleckTheme.Changed += BuildFramesBar;
    }

    private void OnFramesDetached()
    {
        Localizer.Instance.Changed -= BuildFramesBar;
        FleckTheme.Changed -= BuildFramesBar;
        // Detaching also stops playback and clears the playing flag, so the timer does not tick on
        // a view that is no longer attached.
        _playback.Stop();
        _playing = false;
    }
}
