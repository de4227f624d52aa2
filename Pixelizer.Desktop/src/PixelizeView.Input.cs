/*
 * Binds the pixelize view's controls to its settings fields and to the pixelize run, and handles
 * zoom and pan, file import and drag-and-drop. Slider handlers store their value, refresh their
 * label and call ScheduleRun, which restarts a debounce timer; toggle and mode handlers call
 * RunPixelize at once. Handlers for colors, seed, minimum delta, extraction algorithm, source
 * image and palette image also set _extractKey to null. _syncing is raised while SyncSettingsUi
 * writes slider values, so the resulting ValueChanged events do not schedule runs. The pan fields
 * _panStart and _panDragged carry state from press through move to release.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Pixelizer.Core;
using Pixelizer.Desktop.I18n;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Image = SixLabors.ImageSharp.Image;
using Point = Avalonia.Point;

namespace Pixelizer.Desktop;

public partial class PixelizeView
{
    /// <summary>
    /// Attaches every handler with +=, so it must run once per view; a second call would attach
    /// each handler twice and fire each action twice.
    /// </summary>
    private void WireEvents()
    {
        // debounced re-run
        _debounceTimer.Tick += (_, _) =>
        {
            // Stopping inside Tick turns the timer into a one-shot, so each ScheduleRun leads to
            // at most one run.
            _debounceTimer.Stop();
            RunPixelize();
        };

        ResetButton.Click += (_, _) => ResetSettings();
        ExportButton.Click += async (_, _) => await SaveResult();
        OpenEditorButton.Click += (_, _) => OpenEditor();
        ImportButton.Click += async (_, _) => await OpenSourceImage();

        EmptyState.PointerPressed += async (_, e) =>
        {
            // Marking the press handled stops it from bubbling further up the visual tree.
            e.Handled = true;
            await OpenSourceImage();
        };

        // pan & zoom
        DropZone.PointerWheelChanged += OnCompareWheel;
        DropZone.PointerPressed += OnComparePointerPressed;
        DropZone.PointerMoved += OnComparePointerMoved;
        DropZone.PointerReleased += OnComparePointerReleased;
        ZoomIndicator.PointerPressed += (_, e) =>
        {
            // Marking the press handled keeps it from bubbling further, and a click here restores
            // 100% zoom with no pan.
            e.Handled = true;
            ResetZoomPan();
        };

        // section collapse
        HdrGrid.Click += (_, _) => ToggleSection(HdrGrid, SecGrid, ChGrid);
        HdrAdjust.Click += (_, _) => ToggleSection(HdrAdjust, SecAdjust, ChAdjust);
        HdrPalette.Click += (_, _) => ToggleSection(HdrPalette, SecPalette, ChPalette);
        HdrDither.Click += (_, _) => ToggleSection(HdrDither, SecDither, ChDither);
        HdrAdvanced.Click += (_, _) => ToggleSection(HdrAdvanced, SecAdvanced, ChAdvanced);

        // grid & adjust inputs
        PxSlider.ValueChanged += (_, e) =>
        {
            // The cast truncates the slider's double, so 6.7 becomes 6.
            _pixelSize = (int)e.NewValue;
            PxValue.Text = $"{_pixelSize} px";
            ScheduleRun();
        };

        PreserveDetailToggle.Click += (_, _) =>
        {
            // A click is one discrete change, so it runs at once, not through the debounce.
            _preserveDetail = !_preserveDetail;
            SetChipState(PreserveDetailToggle, PreserveDetailDot, _preserveDetail);
            RunPixelize();
        };

        BrightSlider.ValueChanged += (_, e) =>
        {
            _bright = (int)e.NewValue;
            BrightValue.Text = Signed(_bright);
            ScheduleRun();
        };

        ContrastSlider.ValueChanged += (_, e) =>
        {
            _contrast = (int)e.NewValue;
            ContrastValue.Text = Signed(_contrast);
            ScheduleRun();
        };

        ColorsSlider.ValueChanged += (_, e) =>
        {
            _colors = (int)e.NewValue;
            ColorsValue.Text = _colors.ToString();
            // Changing the color count clears the extraction key, as seed, minimum delta, the
            // extraction algorithm and the source and palette images also do.
            _extractKey = null;
            ScheduleRun();
        };

        // palette modes
        ModeFreeBtn.Click += (_, _) => SetPalMode(PalMode.Free);
        ModeRisoBtn.Click += (_, _) => SetPalMode(PalMode.Riso);
        ModeExtractBtn.Click += (_, _) => SetPalMode(PalMode.Extract);
        ModeLibBtn.Click += (_, _) => SetPalMode(PalMode.Lib);

        PaletteSourceButton.Click += async (_, _) => await TogglePaletteSource();

        // extraction
        ExtractAlgoMedianBtn.Click += (_, _) => SetExtractAlgo(PaletteExtractionAlgorithm.MedianCut);
        ExtractAlgoKMeansBtn.Click += (_, _) => SetExtractAlgo(PaletteExtractionAlgorithm.KMeans);

        SeedSlider.ValueChanged += (_, e) =>
        {
            _extractSeed = (int)e.NewValue;
            SeedValue.Text = _extractSeed.ToString();
            _extractKey = null;
            ScheduleRun();
        };

        MinDeltaSlider.ValueChanged += (_, e) =>
        {
            _minColorDeltaE = e.NewValue;
            MinDeltaValue.Text = _minColorDeltaE.ToString("0.0");
            _extractKey = null;
            ScheduleRun();
        };

        ExtractButton.Click += (_, _) =>
        {
            // Clearing the key before SetPalMode means its run starts with no key even when the
            // mode is already Extract.
            _extractKey = null;
            SetPalMode(PalMode.Extract);
        };

        LibraryButton.Click += (_, _) => OpenLibrary();
        LibCloseButton.Click += (_, _) => LibModal.IsVisible = false;
        // A press on the backdrop closes the library.
        LibModal.PointerPressed += (_, _) => LibModal.IsVisible = false;
        // Presses inside the panel are marked handled, so a bubbling press does not reach the
        // backdrop handler and close the library.
        LibPanel.PointerPressed += (_, e) => e.Handled = true;

        // dither
        AlgoNearestBtn.Click += (_, _) => SetAlgo(DitherAlgo.Nearest);
        AlgoOrderedBtn.Click += (_, _) => SetAlgo(DitherAlgo.Ordered);
        AlgoFsBtn.Click += (_, _) => SetAlgo(DitherAlgo.Fs);

        DitherStrengthSlider.ValueChanged += (_, e) =>
        {
            _ditherStrength = (float)e.NewValue;
            DitherStrengthValue.Text = _ditherStrength.ToString("0.00");
            ScheduleRun();
        };

        // advanced
        SharpenToggle.Click += (_, _) =>
        {
            _sharpenEdges = !_sharpenEdges;
            SetChipState(SharpenToggle, SharpenDot, _sharpenEdges);
            RunPixelize();
        };

        ArtifactsToggle.Click += (_, _) =>
        {
            _antiArtifacts = !_antiArtifacts;
            SetChipState(ArtifactsToggle, ArtifactsDot, _antiArtifacts);
            ArtifactsBlock.IsVisible = _antiArtifacts;
            RunPixelize();
        };

        ArtifactDepthSlider.ValueChanged += (_, e) =>
        {
            _artifactDepth = (int)e.NewValue;
            ArtifactDepthValue.Text = _artifactDepth.ToString();
            ScheduleRun();
        };

        ArtifactPassesSlider.ValueChanged += (_, e) =>
        {
            _artifactPasses = (int)e.NewValue;
            ArtifactPassesValue.Text = _artifactPasses.ToString();
            ScheduleRun();
        };

        SmoothingSlider.ValueChanged += (_, e) =>
        {
            _smoothing = (int)e.NewValue;
            SmoothingValue.Text = _smoothing.ToString();
            ScheduleRun();
        };

        SpecksSlider.ValueChanged += (_, e) =>
        {
            _specks = (int)e.NewValue;
            SpecksValue.Text = _specks.ToString();
            ScheduleRun();
        };

        // drag & drop import
        DropZone.AddHandler(DragDrop.DragEnterEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        DropZone.AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        DropZone.AddHandler(DragDrop.DragLeaveEvent,
            (_, _) => DragOverlay.IsVisible = false, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        DropZone.AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Ignores changes while no source image is loaded or while SyncSettingsUi is writing values.
    /// Stop then Start restarts the interval, so rapid slider moves give a single run after the
    /// input pauses for one interval.
    /// </summary>
    private void ScheduleRun()
    {
        if (_syncing || _sourceImage is null)
        {
            return;
        }

        _debounceTimer.Stop();
        _debounceTimer.Start();
    }

    // ---------- settings ----------
    private void ResetSettings()
    {
        // Writes every default into the fields first, then pushes them to the UI in one pass, then
        // starts one run.
        _pixelSize = 6;
        _colors = 16;
        _bright = 0;
        _contrast = 0;
        _algo = DitherAlgo.Ordered;
        _palMode = PalMode.Riso;
        _libIndex = 0;
        _extractKey = null;
        _preserveDetail = true;
        _extractAlgo = PaletteExtractionAlgorithm.MedianCut;
        _extractSeed = 1;
        _minColorDeltaE = 4;
        _ditherStrength = 0.5f;
        _sharpenEdges = false;
        _antiArtifacts = false;
        _artifactDepth = 5;
        _artifactPasses = 2;
        _smoothing = 0;
        _specks = 0;

        // The old palette image is disposed before its reference is dropped, so its pixel memory
        // is released.
        _paletteImage?.Dispose();
        _paletteImage = null;
        _paletteFileName = null;

        SyncSettingsUi();
        RunPixelize();
    }

    private void SyncSettingsUi()
    {
        // While _syncing is true, each slider's ValueChanged handler still stores its value, but
        // ScheduleRun returns early. The caller's own RunPixelize is then the only run.
        _syncing = true;
        PxSlider.Value = _pixelSize;
        BrightSlider.Value = _bright;
        ContrastSlider.Value = _contrast;
        ColorsSlider.Value = _colors;
        SeedSlider.Value = _extractSeed;
        MinDeltaSlider.Value = _minColorDeltaE;
        DitherStrengthSlider.Value = _ditherStrength;
        ArtifactDepthSlider.Value = _artifactDepth;
        ArtifactPassesSlider.Value = _artifactPasses;
        SmoothingSlider.Value = _smoothing;
        SpecksSlider.Value = _specks;
        _syncing = false;

        // Labels are rewritten after the sliders, so each label shows the field's value in its
        // display format.
        PxValue.Text = $"{_pixelSize} px";
        BrightValue.Text = Signed(_bright);
        ContrastValue.Text = Signed(_contrast);
        ColorsValue.Text = _colors.ToString();
        SeedValue.Text = _extractSeed.ToString();
        MinDeltaValue.Text = _minColorDeltaE.ToString("0.0");
        DitherStrengthValue.Text = _ditherStrength.ToString("0.00");
        ArtifactDepthValue.Text = _artifactDepth.ToString();
        ArtifactPassesValue.Text = _artifactPasses.ToString();
        SmoothingValue.Text = _smoothing.ToString();
        SpecksValue.Text = _specks.ToString();

        // Restores the labels used when no custom palette image is set.
        PaletteSourceLabel.Text = Localizer.T("PxPalSourceSame");
        PaletteSourceButton.Content = Localizer.T("PxPalSourceCustom");
        UpdatePaletteUi();
        UpdateAlgoUi();
        SetChipState(PreserveDetailToggle, PreserveDetailDot, _preserveDetail);
        SetChipState(SharpenToggle, SharpenDot, _sharpenEdges);
        SetChipState(ArtifactsToggle, ArtifactsDot, _antiArtifacts);
        ArtifactsBlock.IsVisible = _antiArtifacts;
    }

    private void SetPalMode(PalMode mode)
    {
        _palMode = mode;
        UpdatePaletteUi();
        RunPixelize();
    }

    private void SetExtractAlgo(PaletteExtractionAlgorithm algo)
    {
        _extractAlgo = algo;
        _extractKey = null;
        UpdateExtractAlgoUi();
        RunPixelize();
    }

    private void SetAlgo(DitherAlgo algo)
    {
        _algo = algo;
        UpdateAlgoUi();
        RunPixelize();
    }

    private void OpenLibrary()
    {
        BuildLibraryList();
        LibModal.IsVisible = true;
    }

    /// <summary>
    /// Choosing a library entry switches to library mode, closes the modal and runs at once.
    /// </summary>
    private void UseLibraryPalette(int index)
    {
        _libIndex = index;
        _palMode = PalMode.Lib;
        LibModal.IsVisible = false;
        UpdatePaletteUi();
        RunPixelize();
    }

    // ---------- compare panel: zoom & pan ----------
    private void OnCompareWheel(object? sender, PointerWheelEventArgs e)
    {
        // A sideways scroll has no vertical delta and does not zoom.
        if (_sourceImage is null || e.Delta.Y == 0)
        {
            return;
        }

        // tip is the point under the cursor in the stage's own unscaled coordinates. cursor and
        // offset are in DropZone space, with offset being the stage's layout origin.
        var tip = e.GetPosition(CompareStage);
        var cursor = e.GetPosition(DropZone);
        var offset = new Point(
            CompareMarginHost.Bounds.X + CompareStage.Bounds.X,
            CompareMarginHost.Bounds.Y + CompareStage.Bounds.Y);

        // Each wheel step scales by 1.15 in or 1/1.15 out, so one step in followed by one step out
        // returns to the same zoom unless the clamp intervened.
        var factor = e.Delta.Y > 0 ? 1.15 : 1d / 1.15;
        var next = Math.Clamp(_zoom * factor, MinZoom, MaxZoom);
        // At a clamp limit the zoom cannot change, so the transform is left alone.
        if (Math.Abs(next - _zoom) < 0.0001)
        {
            return;
        }

        _zoom = next;
        _stageScale.ScaleX = _zoom;
        _stageScale.ScaleY = _zoom;
        // The translation keeps tip under the cursor. Example: with cursor (300,200), offset
        // (50,40), tip (100,80) and zoom 1.15, the translation is (135,68); then 50 + 135 +
        // 100×1.15 = 300 and 40 + 68 + 80×1.15 = 200.
        _stageTranslate.X = cursor.X - offset.X - tip.X * _zoom;
        _stageTranslate.Y = cursor.Y - offset.Y - tip.Y * _zoom;
        UpdateZoomUi();
        // Called after every transform change.
        _refreshNoise?.Invoke();
        e.Handled = true;
    }

    private void OnComparePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_sourceImage is null)
        {
            return;
        }

        var point = e.GetCurrentPoint(DropZone);
        // Only the left or middle button starts a possible pan or click.
        if (!point.Properties.IsLeftButtonPressed && !point.Properties.IsMiddleButtonPressed)
        {
            return;
        }

        _panStart = point.Position;
        _panOriginTranslate = new Point(_stageTranslate.X, _stageTranslate.Y);
        _panDragged = false;
        // Capture keeps move and release events coming to DropZone even when the pointer leaves
        // it.
        e.Pointer.Capture(DropZone);
    }

    private void OnComparePointerMoved(object? sender, PointerEventArgs e)
    {
        if (_panStart is not Point start)
        {
            return;
        }

        var delta = e.GetPosition(DropZone) - start;
        // A movement over 4 px on either axis turns the press into a drag. A delta of (3,3) stays
        // a click and (5,0) starts panning. Once set, the flag holds until release.
        if (!_panDragged && (Math.Abs(delta.X) > 4 || Math.Abs(delta.Y) > 4))
        {
            _panDragged = true;
        }

        if (!_panDragged)
        {
            return;
        }

        // Adds the total delta to the translation saved at press time rather than adding step by
        // step, so rounding does not accumulate.
        _stageTranslate.X = _panOriginTranslate.X + delta.X;
        _stageTranslate.Y = _panOriginTranslate.Y + delta.Y;
        _refreshNoise?.Invoke();
    }

    /// <summary>
    /// async void is the form an event handler must take to await the picker.
    /// </summary>
    private async void OnComparePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_panStart is null)
        {
            return;
        }

        e.Pointer.Capture(null);
        var wasClick = !_panDragged;
        // Pan state is cleared before awaiting the picker, so moves while the dialog is open do
        // not pan.
        _panStart = null;
        _panDragged = false;

        // a simple click (no drag) on the photo opens the file picker
        if (wasClick)
        {
            var at = e.GetPosition(SourceBox);
            // The position is in SourceBox's local space, so only clicks inside its 0 to Width and
            // 0 to Height box open the picker.
            if (at.X >= 0 && at.Y >= 0 && at.X <= SourceBox.Bounds.Width && at.Y <= SourceBox.Bounds.Height)
            {
                await OpenSourceImage();
            }
        }
    }

    private void ResetZoomPan()
    {
        _zoom = 1;
        _stageScale.ScaleX = 1;
        _stageScale.ScaleY = 1;
        _stageTranslate.X = 0;
        _stageTranslate.Y = 0;
        UpdateZoomUi();
        _refreshNoise?.Invoke();
    }

    private void UpdateZoomUi()
    {
        // For example, a zoom of 1.3225 after two steps shows 132%.
        ZoomStat.Text = $"{Math.Round(_zoom * 100)}%";
    }

    // ---------- import ----------
    private async Task OpenSourceImage()
    {
        // With no TopLevel there is no storage provider, so nothing happens.
        var top = TopLevel.GetTopLevel(this);
        if (top is null)
        {
            return;
        }

        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Localizer.T("PxPickPhotoTitle"),
            AllowMultiple = false,
            FileTypeFilter = [FilePickerFileTypes.ImageAll],
        });

        // A cancelled picker yields no file, and nothing is loaded.
        if (files.FirstOrDefault() is { } file)
        {
            LoadSourceImage(file.Path.LocalPath);
        }
    }

    internal void LoadSourceImage(string path)
    {
        try
        {
            // The new image is loaded before the old one is disposed, so a failed load leaves the
            // current image and bitmap untouched and only reports the error.
            var image = Image.Load<Rgba32>(path);
            _sourceImage?.Dispose();
            _sourceBitmap?.Dispose();
            _sourceImage = image;
            _sourceBitmap = ToBitmap(image);
            // The generation counter increases with each successful source load.
            _sourceGeneration++;
            _sourceFileName = Path.GetFileNameWithoutExtension(path);
            _extractKey = null;

            UpdateSourceView();
            UpdateEmptyState();
            // A new image starts at 100% with no pan.
            ResetZoomPan();
            RunPixelize();
        }
        catch (Exception ex)
        {
            ShowError("IMPORT: " + ex.Message);
        }
    }

    /// <summary>
    /// One button both sets and clears the custom palette image. If an image is set, the first
    /// branch clears it without opening a picker.
    /// </summary>
    private async Task TogglePaletteSource()
    {
        // toggle: a custom reference is set → remove it (neutral)
        if (_paletteImage is not null)
        {
            _paletteImage.Dispose();
            _paletteImage = null;
            _paletteFileName = null;

            PaletteSourceLabel.Text = Localizer.T("PxPalSourceSame");
            PaletteSourceButton.Content = Localizer.T("PxPalSourceCustom");
            _extractKey = null;
            RunPixelize();
            return;
        }

        var top = TopLevel.GetTopLevel(this);
        if (top is null)
        {
            return;
        }

        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Localizer.T("PxPalImageTitle"),
            AllowMultiple = false,
            FileTypeFilter = [FilePickerFileTypes.ImageAll],
        });

        if (files.FirstOrDefault() is not { } file)
        {
            return;
        }

        try
        {
            // The same load-then-swap order as the source image keeps the previous palette image
            // if loading throws.
            var image = Image.Load<Rgba32>(file.Path.LocalPath);
            _paletteImage?.Dispose();
            _paletteImage = image;
            _paletteGeneration++;
            // Here the label keeps the extension, while the source name is stored without it.
            _paletteFileName = Path.GetFileName(file.Path.LocalPath);

            PaletteSourceLabel.Text = _paletteFileName;
            PaletteSourceButton.Content = Localizer.T("PxPalSourceReset");
            _extractKey = null;
            RunPixelize();
        }
        catch (Exception ex)
        {
            ShowError("PALETTE: " + ex.Message);
        }
    }

    // ---------- drag & drop ----------
    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Any drag carrying files is accepted, whatever their type. A file that cannot be decoded
        // is reported later by LoadSourceImage's catch.
        var valid = e.Data.Contains(DataFormats.Files);
        e.DragEffects = valid ? DragDropEffects.Copy : DragDropEffects.None;
        DragOverlay.IsVisible = valid;
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        DragOverlay.IsVisible = false;
        // Only the first dropped file is used. When there are no files, or the file has no local
        // path, path is null and nothing loads.
        var path = e.Data.GetFiles()?.FirstOrDefault()?.TryGetLocalPath();
        if (path is not null)
        {
            LoadSourceImage(path);
        }
    }
}
