/*
 * Lets the user pick a palette and a reference image, generate an AI sprite, preview it raw or
 * pixelized, save it, or open it in the editor. Generate reads all settings on the UI thread, then
 * runs generation, optional grid refinement and pixelize post-processing on the thread pool;
 * ShowResult and ApplyPixel take ownership of the resulting images and build bitmaps for display.
 * RePixelize reruns only the post-processing on the cached raw image, reusing the grid from the
 * last generation. Each run increments the shared _runId and drops its results if the counter has
 * moved on. Replaced images and bitmaps are disposed, and the rest are disposed when the view is
 * detached.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Pixelizer.Ai;
using Pixelizer.Core;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Avalonia.Threading;
using Pixelizer.Desktop.Editor;
using Pixelizer.Desktop.I18n;

namespace Pixelizer.Desktop;

public partial class GenerateView
{
    // ---------------------------------------------------------------- PALETTE
    private async Task OnPaletteChanged()
    {
        // _suppressPaletteEvent is raised around programmatic changes to SelectedIndex, so those
        // changes neither reopen the picker nor pixelize a second time.
        if (_suppressPaletteEvent) return;
        // The picker opens only for the file entry; if it fails but an earlier file palette is
        // still loaded, the selection stays on the file entry and that palette is used again.
        if (PaletteBox.SelectedIndex == PaletteFileIndex &&
            !await PickPaletteFile() &&
            _filePalette == null)
        {
            // Cancelled with nothing loaded — fall back to the auto entry
            // without re-triggering the picker.
            _suppressPaletteEvent = true;
            // The switch to the extract entry fires this handler again, and the raised flag makes
            // that call return at once.
            PaletteBox.SelectedIndex = PaletteExtractIndex;
            _suppressPaletteEvent = false;
        }
        // Runs on every path, including after the fallback, so the label, chips and preview match
        // the final selection.
        RefreshPaletteDisplay();
        RePixelize();
    }

    private void RefreshPaletteDisplay()
    {
        var builtin = SelectedBuiltinPalette();
        // The labels of the fixed entries are localized strings with the leading glyph and spaces
        // trimmed; built-in and file entries show their names, or a dash when none is known.
        PalStat.Text = PaletteBox.SelectedIndex switch
        {
            PaletteFreeIndex => Localizer.T("GenPaletteNone").TrimStart('—', ' '),
            PaletteExtractIndex => Localizer.T("GenPaletteFromImage").TrimStart('⧉', ' '),
            PaletteFileIndex => _filePaletteName ?? "—",
            _ => builtin?.Name ?? "—"
        };
        // Only file and built-in selections have a concrete colour list; free and extract show no
        // chips, because extracted colours exist only after generation.
        IReadOnlyList<Rgba32>? shown = PaletteBox.SelectedIndex == PaletteFileIndex
            ? _filePalette
            : builtin?.Colors;
        ChipsPanel.Children.Clear();
        ChipsBorder.IsVisible = shown != null;
        if (shown == null) return;
        foreach (var c in shown)
        {
            // Each colour becomes a 17×17 swatch; alpha is dropped by FromRgb.
            ChipsPanel.Children.Add(new Border
            {
                Width = 17,
                Height = 17,
                Background = new SolidColorBrush(Avalonia.Media.Color.FromRgb(c.R, c.G, c.B))
            });
        }
    }

    /// <summary>Opens the file picker for palette files and selects the
    /// loaded palette. False when cancelled, when the file could not be read
    /// or when it held no colours.</summary>
    private async Task<bool> PickPaletteFile()
    {
        var top = TopLevel.GetTopLevel(this);
        if (top == null) return false;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Localizer.T("GenPalettePickTitle"),
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(Localizer.T("GenPaletteFiles"))
                {
                    // Each supported extension "x" becomes the glob "*.x".
                    Patterns = PaletteFile.Extensions.Select(e => "*." + e).ToArray()
                }
            }
        });
        if (files.Count == 0) return false;
        // Items with no local path are treated the same as a cancel.
        var path = files[0].TryGetLocalPath();
        if (path == null) return false;
        try
        {
            var colors = PaletteFile.Load(path);
            // An empty file returns false without touching _filePalette, so a palette loaded
            // earlier stays in place.
            if (colors.Count == 0) return false;
            _filePalette = colors;
            _filePaletteName = Path.GetFileName(path);
            // Both the relabel and the selection change happen under the flag, so OnPaletteChanged
            // is not re-entered from here.
            _suppressPaletteEvent = true;
            PaletteBox.Items[PaletteFileIndex] = "⤓ " + _filePaletteName;
            PaletteBox.SelectedIndex = PaletteFileIndex;
            _suppressPaletteEvent = false;
            return true;
        }
        catch (Exception ex)
        {
            // Read or parse errors go to the footer; the false result lets the caller fall back to
            // the extract entry.
            StatusFooter.Text = Localizer.T("GenFailed", ex.Message);
            return false;
        }
    }

    // ---------------------------------------------------------------- REFERENCE
    private async Task LoadReference()
    {
        var top = TopLevel.GetTopLevel(this);
        if (top == null) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Localizer.T("GenRefPickTitle"),
            AllowMultiple = false,
            FileTypeFilter = new[] { FilePickerFileTypes.ImageAll }
        });
        if (files.Count == 0) return;
        var path = files[0].TryGetLocalPath();
        if (path == null) return;
        try
        {
            // The new image is loaded before the old one is disposed, so a failed load leaves the
            // current reference intact.
            var loaded = SixLabors.ImageSharp.Image.Load<Rgba32>(path);
            _referenceImage?.Dispose();
            _referenceImage = loaded;
            // The old thumbnail bitmap is disposed only after RefThumb points at the new one, so
            // the control never renders a disposed bitmap.
            var oldRef = _refBitmap;
            _refBitmap = FleckAssets.ToBitmap(loaded);
            RefThumb.Source = _refBitmap;
            oldRef?.Dispose();
            RefThumbBox.IsVisible = true;
            RefClearBtn.IsVisible = true;
            RefStrengthBlock.IsVisible = true;
        }
        catch (Exception ex)
        {
            StatusFooter.Text = Localizer.T("GenFailed", ex.Message);
        }
    }

    private void ClearReference()
    {
        // Source is cleared first so the control drops its reference before the bitmap is
        // disposed.
        RefThumb.Source = null;
        _refBitmap?.Dispose();
        _refBitmap = null;
        _referenceImage?.Dispose();
        _referenceImage = null;
        RefThumbBox.IsVisible = false;
        RefClearBtn.IsVisible = false;
        RefStrengthBlock.IsVisible = false;
    }

    // ---------------------------------------------------------------- RAW/PIXEL
    private void SetShowingRaw(bool raw)
    {
        // The toggle does nothing until a result exists in both forms.
        if (_rawBitmap == null || _pixelBitmap == null) return;
        _showingRaw = raw;
        ResultImage.Source = raw ? _rawBitmap : _pixelBitmap;
        // The raw render is smoothed when scaled; the pixel result uses nearest-neighbour so each
        // pixel stays a sharp square.
        RenderOptions.SetBitmapInterpolationMode(
            ResultImage,
            raw ? BitmapInterpolationMode.HighQuality
                : BitmapInterpolationMode.None);
        RawToggle.Classes.Set("accent", raw);
        RawToggle.Classes.Set("shadow2", raw);
    }

    // ---------------------------------------------------------------- PIPELINE
    private (int Width, int Height) ReadSize()
    {
        // Unparsable text falls back to 64; parsed values are clamped, so a value above MaxSize
        // becomes MaxSize.
        var w = int.TryParse(WidthBox.Text?.Trim(), out var pw)
            ? Math.Clamp(pw, MinSize, MaxSize)
            : 64;
        // Non-square supported: the axes stay independent.
        var h = int.TryParse(HeightBox.Text?.Trim(), out var ph)
            ? Math.Clamp(ph, MinSize, MaxSize)
            : 64;
        return (w, h);
    }

    /// <summary>Snapshot of the editable pixelize settings.</summary>
    private GeneratedPixelizeOptions BuildPostOptions()
    {
        var (w, h) = ReadSize();
        // A fresh object on every call: Generate later writes KnownGrid into this instance, so
        // runs must not share one.
        return new GeneratedPixelizeOptions
        {
            TargetWidth = w,
            TargetHeight = h,
            TransparentBackground = _mode == SpriteGenMode.Object,
            UseKCentroid = true,
            Dither = _dither,
            AutoCrop = _autoCrop,
            CropPadding = CropPadSlider.Value / 100.0,
            EnforceOutline = _outline,
            Symmetrize = _symmetry
        };
    }

    /// <summary>The built-in palette picked in the box, or null when one of
    /// the fixed entries is selected.</summary>
    private FleckPalette? SelectedBuiltinPalette()
    {
        // The box index minus the offset indexes FleckPalettes.All; an index equal to the offset
        // gives the first built-in palette, and anything out of range gives null.
        var i = PaletteBox.SelectedIndex - PaletteBuiltinOffset; // three fixed entries first
        var all = FleckPalettes.All;
        return i >= 0 && i < all.Count ? all[i] : null;
    }

    /// <summary>
    /// Auto true means "extract from the generated image"; a file entry with nothing loaded behaves
    /// like extract, and free returns no colours at all.
    /// </summary>
    private (bool Auto, IReadOnlyList<Rgba32>? Colors) SnapshotPalette() =>
        PaletteBox.SelectedIndex switch
        {
            PaletteFreeIndex => (false, null),
            PaletteExtractIndex => (true, null),
            PaletteFileIndex => _filePalette == null ? (true, null) : (false, _filePalette),
            _ => (false, SelectedBuiltinPalette()?.Colors)
        };

    /// <summary>Auto extracts the palette from the given image; otherwise the
    /// snapshot's colours are used as they are.</summary>
    private static IReadOnlyList<Rgba32>? ResolvePalette(
        (bool Auto, IReadOnlyList<Rgba32>? Colors) snap, Image<Rgba32> raw) =>
        snap.Auto
            ? Palette.Extract(raw, ExtractColors, PaletteExtractionAlgorithm.Octree, 1)
            : snap.Colors;

    // ---------------------------------------------------------------- ACTIONS
    private async Task Generate(bool reroll)
    {
        // Only one generation runs at a time; clicks while busy are ignored.
        if (_busy) return;
        var prompt = PromptBox.Text?.Trim();
        // An empty prompt only moves focus to the prompt box; no run starts and _runId is
        // untouched.
        if (string.IsNullOrWhiteSpace(prompt))
        {
            PromptBox.Focus();
            return;
        }

        // When the profile's model is not ready, the install dialog is shown, and a false result
        // ends the call.
        if (!_store.IsReady(_profile) && !await _install.ShowAsync(_profile))
            return;

        // myRun identifies this run; any later Generate, RePixelize or detach bumps _runId, and
        // then this run's progress and results are ignored.
        var myRun = ++_runId;
        // The previous run's token is cancelled before a new source replaces it.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        // Reroll always draws a fresh seed; otherwise the seed box is used if it holds a valid
        // non-negative number.
        var seed = reroll ? RandomSeed() : ResolveSeed();
        // The chosen seed is written back so the same result can be reproduced.
        SeedBox.Text = seed.ToString();
        _lastSeed = seed;

        var (w, h) = ReadSize();
        var (renderW, renderH) = GeneratedSpritePipeline.ComputeRenderSize(
            w, h, _profile.DefaultResolution);
        // The background work gets its own copy, because LoadReference or ClearReference may
        // dispose _referenceImage meanwhile; the copy is disposed in finally.
        var referenceClone = _referenceImage?.Clone();
        var request = new SpriteGenRequest
        {
            Prompt = prompt,
            Mode = _mode,
            Steps = (int)StepsSlider.Value,
            Seed = seed,
            Cfg = _profile.DefaultStrength,
            StyleStrength = (float)StyleSlider.Value,
            ApplyLora = _profile.Lora != null,
            StyleTrigger = _profile.LoraTriggerWords,
            RenderWidth = renderW,
            RenderHeight = renderH,
            ReferenceImage = referenceClone,
            ReferenceStrength = (float)(RefStrengthSlider.Value / 100.0),
            // Tiny targets get a simplified prompt.
            SimplifyForTiny = Math.Min(w, h) <= 24
        };

        // Both snapshots read controls, so they are taken here on the UI thread before Task.Run.
        var paletteSnap = SnapshotPalette();
        var postOptions = BuildPostOptions();

        SetBusy(true);
        BusyBar.Value = 0;
        BusyText.Text = Localizer.T("GenPhaseModel");
        // Progress<T> created on the UI thread posts its callbacks back to that thread, so the
        // handler can update controls directly.
        var progress = new Progress<GenerationProgress>(p =>
        {
            // Ignore reports from a superseded run.
            if (myRun != _runId) return;
            if (p.Phase == GenerationPhase.PreparingModel)
            {
                BusyText.Text = Localizer.T("GenPhaseModel");
                BusyBar.Value = 0;
                return;
            }

            BusyText.Text = Localizer.T("GenPhaseStep", p.Step, p.TotalSteps);
            // The bar runs 0..1; guards against division by zero when the step total is unknown.
            BusyBar.Value = p.TotalSteps > 0 ? (double)p.Step / p.TotalSteps : 0;
        });

        var started = DateTime.UtcNow;
        try
        {
            // The generator is kept between runs and rebuilt only when the selected profile id
            // differs from the one it was built for.
            if (_generator == null || _generatorProfileId != _profile.Id)
            {
                DisposeGenerator();
                _generator = CreateGenerator();
                _generatorProfileId = _profile.Id;
            }
            // A local copy keeps the background lambda on this instance even if the field is
            // replaced later.
            var generator = _generator;
            // Show which backend the generator runs on.
            BackendStat.Text = LocalSpriteGenerator.ActiveBackend;
            // Read here on the UI thread, like the other settings, rather than inside the
            // background lambda.
            var refineWanted = _refine;
            var (raw, pixelized, report) = await Task.Run(async () =>
            {
                var generated = await generator.GenerateAsync(request, progress, token);
                if (refineWanted)
                {
                    // Checked before refinement starts, so a cancel after generation skips the
                    // refinement pass.
                    token.ThrowIfCancellationRequested();
                    var refined = await GridRefine.RunAsync(
                        generator, request, generated, postOptions, progress, token);
                    if (refined is not null)
                    {
                        // The refined image replaces the raw one. When refinement returns null,
                        // the original raw and grid are kept.
                        generated.Dispose();
                        generated = refined.Raw;
                        // Passes the grid on so Process uses it instead of detecting it again.
                        postOptions.KnownGrid = refined.KnownGrid;
                    }
                }

                // The palette is resolved from the final raw image, which is the refined one when
                // refinement succeeded.
                var paletteColors = ResolvePalette(paletteSnap, generated);
                var post = GeneratedSpritePipeline.Process(generated, postOptions, paletteColors, out var postReport);
                return (generated, post, postReport);
            }, token);

            // A newer run has started, so both images are dropped here instead of being shown.
            if (myRun != _runId)
            {
                raw.Dispose();
                pixelized.Dispose();
                return;
            }

            ShowResult(raw, pixelized);
            // KnownGrid is set only by successful refinement and is otherwise null; RePixelize
            // passes it on so Process can skip grid detection.
            _knownGrid = postOptions.KnownGrid;
            var elapsed = (DateTime.UtcNow - started).TotalSeconds;
            // The footer shows the seed and elapsed seconds, plus the native grid size when the
            // report found a grid.
            StatusFooter.Text = Localizer.T("GenDone", seed, elapsed) +
                (report.Grid.HasValue ? "  ·  " + Localizer.T("GenGridNative", report.NativeWidth, report.NativeHeight) : "");
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer run or left the view.
        }
        catch (Exception ex)
        {
            // Errors from a superseded run are not shown.
            if (myRun == _runId)
                StatusFooter.Text = Localizer.T("GenFailed", ex.Message);
        }
        finally
        {
            // Disposed on every exit path, including cancel and failure.
            referenceClone?.Dispose();
            // Only the current run clears the busy state, so a stale run cannot hide the overlay
            // of a newer one.
            if (myRun == _runId)
                SetBusy(false);
        }
    }

    /// <summary>Re-run the cheap post-processing step on the cached raw image
    /// so palette / resize tweaks preview live.</summary>
    private async void RePixelize()
    {
        // Skipped during a generation and before any raw result exists.
        if (_busy || _rawImage == null) return;
        // Bumping the counter makes the result of any earlier, still-running preview get
        // discarded.
        var myRun = ++_runId;
        var paletteSnap = SnapshotPalette();
        var postOptions = BuildPostOptions();
        postOptions.KnownGrid = _knownGrid;
        // The background Process works on its own copy; `using` disposes it after the awaited work
        // completes.
        using var rawClone = _rawImage.Clone();
        try
        {
            var pixelized = await Task.Run(() =>
            {
                var paletteColors = ResolvePalette(paletteSnap, rawClone);
                return GeneratedSpritePipeline.Process(rawClone, postOptions, paletteColors);
            });
            // A newer run has started, so this preview is dropped and the newer result stands.
            if (myRun != _runId)
            {
                pixelized.Dispose();
                return;
            }
            ApplyPixel(pixelized);
        }
        catch
        {
            // A failed live preview leaves the previous result standing.
        }
    }

    /// <summary>
    /// Takes ownership of both images; the previous raw image and bitmap are released.
    /// </summary>
    private void ShowResult(Image<Rgba32> raw, Image<Rgba32> pixelized)
    {
        _rawImage?.Dispose();
        var oldRaw = _rawBitmap;
        _rawImage = raw;
        _rawBitmap = FleckAssets.ToBitmap(raw);
        ApplyPixel(pixelized);
        // The old raw bitmap is disposed last, after ApplyPixel has pointed ResultImage at the new
        // pixel bitmap.
        oldRaw?.Dispose();
    }

    private void ApplyPixel(Image<Rgba32> pixelized)
    {
        _pixelImage?.Dispose();
        var oldPixel = _pixelBitmap;
        _pixelImage = pixelized;
        _pixelBitmap = FleckAssets.ToBitmap(pixelized);

        // Every new pixel result resets the view to the pixelized form and clears the raw toggle's
        // highlight.
        EmptyState.IsVisible = false;
        ResultBox.IsVisible = true;
        _showingRaw = false;
        ResultImage.Source = _pixelBitmap;
        RenderOptions.SetBitmapInterpolationMode(ResultImage, BitmapInterpolationMode.None);
        RawToggle.Classes.Set("accent", false);
        RawToggle.Classes.Set("shadow2", false);
        oldPixel?.Dispose();

        // For example, 32×32 shows "32²" and 48×32 shows "48×32".
        OutStat.Text = pixelized.Width == pixelized.Height
            ? $"{pixelized.Width}²"
            : $"{pixelized.Width}×{pixelized.Height}";
        RawToggle.IsEnabled = true;
        SaveButton.IsEnabled = true;
        OpenEditorButton.IsEnabled = true;
        // Reroll stays disabled while a generation is running.
        RerollButton.IsEnabled = !_busy;
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        BusyOverlay.IsVisible = busy;
        GenerateButton.IsEnabled = !busy;
        // Reroll also needs an existing result to vary.
        RerollButton.IsEnabled = !busy && _pixelImage != null;
    }

    private long ResolveSeed()
    {
        var text = SeedBox.Text?.Trim();
        // Empty, non-numeric or negative text falls back to a random seed.
        return !string.IsNullOrEmpty(text) && long.TryParse(text, out var seed) && seed >= 0
            ? seed
            : RandomSeed();
    }

    /// <summary>
    /// Draws from 0 up to, but not including, int.MaxValue, although the seed type is long.
    /// </summary>
    private static long RandomSeed() => Random.Shared.NextInt64(0, int.MaxValue);

    private async Task SaveResult()
    {
        if (_pixelImage == null) return;
        var top = TopLevel.GetTopLevel(this);
        if (top == null) return;
        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Localizer.T("GenExportTitle"),
            SuggestedFileName = "fleck-ai-sprite.png",
            FileTypeChoices = new[] { FilePickerFileTypes.ImagePng }
        });
        // A null file means the dialog was cancelled.
        var path = file?.TryGetLocalPath();
        if (path == null) return;
        try
        {
            // The copy gives the PNG write and the recent-projects entry the same image, even if
            // _pixelImage is replaced during the awaits.
            using var snapshot = _pixelImage.Clone();
            await using (var stream = await file!.OpenWriteAsync())
            {
                await snapshot.SaveAsync(stream, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
            }
            RecentProjects.Record(path, "sprite", snapshot, "fleck-ai-sprite");
            // The done message is reused with the last seed and an elapsed time of 0.
            StatusFooter.Text = Localizer.T("GenDone", _lastSeed, 0.0);
        }
        catch (Exception ex)
        {
            StatusFooter.Text = Localizer.T("GenFailed", ex.Message);
        }
    }

    /// <summary>Hand the pixelized result to the Sprite Editor as a fresh
    /// single-layer document. No file is written yet: the editor's own Save
    /// path takes over from here.</summary>
    private void OpenInEditor()
    {
        if (_pixelImage == null) return;
        var w = _pixelImage.Width;
        var h = _pixelImage.Height;
        var doc = new PixelDocument(w, h);
        var layer = doc.AddLayer("Pixels");
        // Only pixels with alpha above zero are written; fully transparent ones keep the layer's
        // initial value.
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var p = _pixelImage[x, y];
                // Row-major index: with w = 16, pixel (3, 2) lands at 2·16+3 = 35.
                if (p.A > 0) layer.Pixels[(y * w) + x] = PixelDocument.Pack(p.R, p.G, p.B, p.A);
            }

        // Palette order: the selected built-in palette, then a loaded file palette, then the
        // result's own colours, then Riso16.
        var builtin = SelectedBuiltinPalette();
        string name;
        uint[] colors;
        if (builtin != null)
        {
            name = builtin.Name;
            // At most 32 colours are passed on, and alpha is dropped by the three-argument Pack.
            colors = builtin.Colors.Take(32).Select(c => PixelDocument.Pack(c.R, c.G, c.B)).ToArray();
        }
        else if (PaletteBox.SelectedIndex == PaletteFileIndex && _filePalette is { Count: > 0 })
        {
            name = Path.GetFileNameWithoutExtension(_filePaletteName ?? "palette");
            colors = _filePalette.Take(32).Select(c => PixelDocument.Pack(c.R, c.G, c.B)).ToArray();
        }
        else
        {
            // Auto or no palette: offer the result's own colours, or RISO.
            name = "extracted";
            colors = Palette.DistinctColors(_pixelImage).Take(32)
                .Select(c => PixelDocument.Pack(c.R, c.G, c.B)).ToArray();
            // When the result gives no colours, Riso16 is offered instead.
            if (colors.Length == 0)
                colors = FleckPalettes.Riso16.Select(c => PixelDocument.Pack(c.R, c.G, c.B)).ToArray();
        }
        // If Shell is null, nothing opens and the document is dropped.
        Shell?.OpenSpriteEditor(new SpriteEditorView(doc, (name, colors), "ai_sprite"));
    }

    // ---------------------------------------------------------------- LIFECYCLE
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // Stops the size debounce so its tick cannot fire after detach.
        _sizeDebounce.Stop();
        _runId++; // stale any in-flight continuation
        // The in-flight run sees cancellation, and its OperationCanceledException handler swallows
        // it.
        _cts?.Cancel();
        // The source is cleared before the bitmaps it may be showing are disposed.
        ResultImage.Source = null;
        _rawBitmap?.Dispose();
        _pixelBitmap?.Dispose();
        _rawBitmap = _pixelBitmap = null;
        _rawImage?.Dispose();
        _pixelImage?.Dispose();
        _rawImage = _pixelImage = null;
        RefThumb.Source = null;
        _refBitmap?.Dispose();
        _refBitmap = null;
        _referenceImage?.Dispose();
        _referenceImage = null;
        // The generator is released too, so the next Generate builds a new one.
        DisposeGenerator();
    }
}
