/*
 * Turns a loaded source image into a pixelized result with ImageSharp, keeps the screen's controls
 * in step with the chosen palette and dither settings, and hands the result on to PNG export or
 * the sprite editor. RunPixelize copies the current settings and does palette resolution,
 * pixelization and bitmap conversion on the thread pool. It then stores `_resultImage`,
 * `_lastPalette` and `_lastPalName`, which SaveResult and OpenEditor read, so both do nothing
 * useful until a run has finished. The EXTRACT palette is cached in
 * `_extractKey`/`_extractPalette` and reused while its key is unchanged. The
 * `_running`/`_pendingRun` pair makes sure only one run is in flight at a time.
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
using Avalonia.Threading;
using Pixelizer.Core;
using Pixelizer.Desktop.Editor;
using Pixelizer.Desktop.I18n;
using Pixelizer.Desktop.Theming;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Color = Avalonia.Media.Color;
using IOPath = System.IO.Path;

namespace Pixelizer.Desktop;

/// <summary>
/// PIXELIZE screen code-behind. Pixelization is sync ImageSharp, so re-runs
/// go through a single-slot coalescing loop (re-run while busy queues one
/// more pass). Palette modes: FREE = posterize, RISO-16 = the fixed table,
/// PAL = a library palette, EXTRACT = <see cref="Palette.Extract"/> on the
/// source (Extract over a 220px working copy).
/// </summary>
public partial class PixelizeView : UserControl
{
    private async Task SaveResult()
    {
        // Returns without doing anything when there is no result yet or the control is not
        // attached to a top level, since the storage provider comes from that top level.
        if (_resultImage is not { } current
            || TopLevel.GetTopLevel(this) is not { } topLevel)
        {
            return;
        }

        // Snapshot the result so a render finishing after the dialogs can't
        // dispose it under us — and export exactly what was on screen.
        var snapshot = current.Clone();
        IStorageFile? file;
        try
        {
            // A null answer means the scale dialog was dismissed, and the finally block still
            // disposes the snapshot.
            var scale = await _exportScale.ShowAsync(
                snapshot.Width, snapshot.Height, initialScale: 1);
            if (scale is not { } chosenScale)
            {
                return; // dialog dismissed
            }

            // For example, a 64×48 result exported at 3x becomes 192×144. Nearest-neighbour
            // resampling turns each source pixel into a hard 3×3 block with no blending.
            if (chosenScale > 1)
            {
                // Upscale only the exported copy; the result kept for the
                // editor stays at its rendered size.
                snapshot.Mutate(ctx => ctx.Resize(
                    snapshot.Width * chosenScale,
                    snapshot.Height * chosenScale,
                    KnownResamplers.NearestNeighbor));
            }

            var dialogs = topLevel.StorageProvider;
            file = await dialogs.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = Localizer.T("PxExportTitle"),
                SuggestedFileName = chosenScale <= 1
                    ? (_sourceFileName ?? "fleck") + "-pixelized.png"
                    : $"{_sourceFileName ?? "fleck"}-pixelized@{chosenScale}x.png",
                FileTypeChoices = [FilePickerFileTypes.ImagePng]
            });
            if (file is null)
            {
                return;
            }

            // The stream is disposed before the file is recorded as a recent project, so the PNG
            // is fully written by then.
            await using (var stream = await file.OpenWriteAsync())
            {
                snapshot.Save(stream, new PngEncoder());
            }

            // TryGetLocalPath returns null for storage without a local file path, and in that case
            // no recent-project entry is made.
            var path = file.TryGetLocalPath();
            if (path is not null)
            {
                // This receives the scaled snapshot, and it must finish using it before the
                // finally block disposes it.
                RecentProjects.Record(path, "pixelize", snapshot,
                    _sourceFileName);
            }
        }
        finally
        {
            snapshot.Dispose();
        }
    }

    private void OpenEditor()
    {
        // With no result or no palette, a blank sprite editor opens instead.
        if (_resultImage is null || _lastPalette is null)
        {
            ShellWindow.Current?.OpenSpriteEditor(new SpriteEditorView());
            return;
        }

        // Frames cap at 1024px; downscale the result to fit, keeping aspect.
        var scale = Math.Max(1,
            (int)Math.Ceiling(Math.Max(_resultImage.Width, _resultImage.Height)
                              / (double)EditorMaxSide));
        // This is ceiling division, so 2500×1200 at scale 3 gives 834×400. At scale 1 the size is
        // unchanged.
        var width = Math.Max(1, (_resultImage.Width + scale - 1) / scale);
        var height = Math.Max(1, (_resultImage.Height + scale - 1) / scale);

        var document = new PixelDocument(width, height);
        var layer = document.AddLayer("Pixels");
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // Each editor pixel takes the top-left pixel of its scale×scale block, with no
                // averaging.
                var sx = Math.Min(_resultImage.Width - 1, x * scale);
                var sy = Math.Min(_resultImage.Height - 1, y * scale);
                var p = _resultImage[sx, sy];
                // Fully transparent source pixels are not written into the layer.
                if (p.A > 0)
                {
                    layer.Pixels[y * width + x] =
                        PixelDocument.Pack(p.R, p.G, p.B, p.A);
                }
            }
        }

        // At most the first 32 palette entries are passed on, and each is packed fully opaque.
        var palette = _lastPalette.Take(32)
            .Select(c => PixelDocument.Pack(c.R, c.G, c.B, 255)).ToArray();

        ShellWindow.Current?.OpenSpriteEditor(new SpriteEditorView(
            document, (_lastPalName, palette),
            (_sourceFileName ?? "imported"), null, null, null,
            ""));
    }

    private string SourceKey() => $"src-{_sourceGeneration}";
    private string PaletteSourceKey() =>
        _paletteImage is null ? SourceKey() : $"pal-{_paletteGeneration}";

    /// <summary>
    /// async void so it can be called from event handlers. A call made while a run is in flight
    /// only sets `_pendingRun`, so any number of changes during one run collapse into a single
    /// follow-up run.
    /// </summary>
    private async void RunPixelize()
    {
        if (_sourceImage is null)
        {
            return;
        }

        if (_running)
        {
            _pendingRun = true;
            return;
        }

        _running = true;
        // Every setting is copied into locals before Task.Run, so the background work does not see
        // fields that change mid-run. The cloned source is the image passed to Pixelize, and it is
        // disposed here on failure.
        var source = _sourceImage.Clone();
        var paletteSource = _paletteImage ?? _sourceImage;
        var mode = _palMode;
        var colors = _colors;
        var libIndex = _libIndex;
        var extractAlgo = _extractAlgo;
        var extractSeed = _extractSeed;
        var minColorDeltaE = _minColorDeltaE;
        var paletteKey = PaletteSourceKey();

        var options = new PixelizeOptions
        {
            Pixelization = _pixelSize,
            PreserveDetail = _preserveDetail,
            EnablePalette = true,
            AlternatePaletting = true,
            Drawing = _sharpenEdges,
            EnableAntiArtifacts = _antiArtifacts,
            AntiArtifactsDepth = _artifactDepth,
            AntiArtifactsPasses = _artifactPasses,
            Smoothing = _smoothing,
            EnableGradient = _algo != DitherAlgo.Nearest,
            UseAlternateGradient = _algo == DitherAlgo.Ordered,
            UseErrorDiffusion = _algo == DitherAlgo.Fs,
            DitherStrength = _ditherStrength,
            Specks = _specks,
            Brightness = 1f + _bright / 120f,
            Contrast = 1f + _contrast / 75f,
            ScaleToOriginalSize = false
        };

        try
        {
            // Palette resolution, pixelization and the bitmap conversion all run on the thread
            // pool. After the await, the code below runs on the calling context and can touch
            // controls.
            var (result, bitmap, resultPalette) = await Task.Run(() =>
            {
                var pal = ResolvePalette(paletteSource, mode, colors, libIndex,
                    extractAlgo, extractSeed, minColorDeltaE, paletteKey);
                var img = _pixelizer.Pixelize(source, options, pal);
                return (img, ToBitmap(img), pal);
            });

            _resultImage?.Dispose();
            _resultImage = result;
            // The old bitmap is disposed only after the new one is assigned, so the image control
            // never shows a disposed bitmap.
            var previous = ResultImage.Source as Bitmap;
            ResultImage.Source = bitmap;
            previous?.Dispose();

            OutDimsTop.Text = OutStat.Text = Dims(result.Width, result.Height);
            PalStat.Text = mode == PalMode.Free
                ? "~posterize"
                : $"{resultPalette.Count} {Localizer.T("ColorsUnit")}";
            // Chips are refreshed here only for Extract, because that palette exists only after a
            // run. RISO and library chips come from UpdatePaletteUi.
            if (mode == PalMode.Extract)
            {
                UpdateChips(resultPalette);
            }

            _lastPalette = resultPalette;
            // This uses the same naming as the header in UpdatePaletteUi, and the name goes to the
            // sprite editor together with `_lastPalette`.
            _lastPalName = mode switch
            {
                PalMode.Free => "Free",
                PalMode.Riso => "RISO-16",
                PalMode.Extract => $"Extract {colors}",
                _ => Library[libIndex].Name,
            };
            ExportButton.IsEnabled = true;
            OpenEditorButton.IsEnabled = true;
            ClearError();
        }
        catch (Exception exception)
        {
            source.Dispose();
            ShowError("ERROR: " + exception.Message);
        }
        finally
        {
            // `_running` is cleared before the pending check so that the follow-up call starts a
            // real run instead of queuing itself again. That run reads whatever settings are
            // current at that moment.
            _running = false;
            if (_pendingRun)
            {
                _pendingRun = false;
                RunPixelize();
            }
        }
    }

    /// <summary>
    /// Called on the thread pool. RISO and library modes return their shared tables as they are,
    /// and Free builds a fresh posterize grid.
    /// </summary>
    private IReadOnlyList<Rgba32> ResolvePalette(
        Image<Rgba32> paletteSource, PalMode mode, int colors,
        int libIndex, PaletteExtractionAlgorithm extractAlgo,
        int extractSeed, double minColorDeltaE, string paletteKey)
    {
        switch (mode)
        {
            case PalMode.Riso:
                return RisoPalette;
            case PalMode.Lib:
                return Library[libIndex].Colors;
            case PalMode.Free:
                // Posterize to about cbrt(colors) levels per channel.
                return PosterizePalette(colors);
            default:
                // The key joins the source key with every extraction input, for example
                // "src-3|8|KMeans|42|…". A change to any one of them misses the cache and extracts
                // again.
                var key =
                    $"{paletteKey}|{colors}|{extractAlgo}|{extractSeed}|{minColorDeltaE}";
                if (_extractKey == key && _extractPalette is not null)
                {
                    return _extractPalette;
                }

                // The working copy fits within 220×220 and keeps its aspect ratio, so a 1000×500
                // source is reduced to 220×110 before extraction. The using block disposes it
                // afterwards.
                using (var working = paletteSource.Clone(c => c.Resize(new ResizeOptions
                {
                    Size = new SixLabors.ImageSharp.Size(220, 220),
                    Mode = ResizeMode.Max
                })))
                {
                    // The requested count is clamped to 2–24, so 40 extracts 24 colours, while the
                    // cache key keeps the unclamped value.
                    _extractPalette = Palette.Extract(working,
                        Math.Clamp(colors, 2, 24), extractAlgo,
                        extractSeed, minColorDeltaE);
                    _extractKey = key;
                    return _extractPalette;
                }
        }
    }

    private static IReadOnlyList<Rgba32> PosterizePalette(int colors)
    {
        // The entry count is levels³, not the requested count. For example, 16 gives round(2.52) =
        // 3 levels, so 27 entries on 0/128/255, and 64 gives 4 levels, so 64 entries on
        // 0/85/170/255. Fewer than 8 still gives 2 levels.
        var levels = Math.Max(2, (int)Math.Round(Math.Cbrt(colors)));
        var entries = new List<Rgba32>(levels * levels * levels);
        for (var r = 0; r < levels; r++)
        {
            for (var g = 0; g < levels; g++)
            {
                for (var b = 0; b < levels; b++)
                {
                    entries.Add(new Rgba32(
                        (byte)Math.Round(r * 255d / (levels - 1)),
                        (byte)Math.Round(g * 255d / (levels - 1)),
                        (byte)Math.Round(b * 255d / (levels - 1))));
                }
            }
        }

        return entries;
    }

    private void UpdateEmptyState()
    {
        var hasSource = _sourceImage is not null;
        // The empty-state panel and the compare view are shown in turn, never both at once.
        EmptyState.IsVisible = !hasSource;
        CompareMarginHost.IsVisible = hasSource;
        CornerLabel.IsVisible = hasSource;
    }

    private void UpdateSourceView()
    {
        if (_sourceImage is null)
        {
            return;
        }

        // This shows the bitmap already held in `_sourceBitmap` rather than converting the image
        // again.
        SourceImage.Source = _sourceBitmap;
        SrcDimsTop.Text = SrcStat.Text = Dims(_sourceImage.Width, _sourceImage.Height);
    }

    /// <summary>
    /// Brings every palette-related control in line with `_palMode`. It has to be called after any
    /// change to the mode, the colour count or the library index.
    /// </summary>
    private void UpdatePaletteUi()
    {
        SetModeState(ModeFreeBtn, _palMode == PalMode.Free);
        SetModeState(ModeRisoBtn, _palMode == PalMode.Riso);
        SetModeState(ModeExtractBtn, _palMode == PalMode.Extract);
        SetModeState(ModeLibBtn, _palMode == PalMode.Lib);

        var name = _palMode switch
        {
            PalMode.Free => "Free",
            PalMode.Riso => "RISO-16",
            PalMode.Extract => $"Extract {_colors}",
            _ => Library[_libIndex].Name,
        };
        PalHeaderName.Text = name;
        PalNameFooter.Text = "· " + name;
        ColorsBlock.IsVisible = _palMode is PalMode.Free or PalMode.Extract;
        // The same slider means palette size in Extract mode and per-channel levels in Free mode,
        // so only its label changes.
        ColorsLabel.Text = Localizer.T(_palMode == PalMode.Extract
            ? "PxColorsInPalette"
            : "PxColorsLevels");
        ExtractOptionsBlock.IsVisible = _palMode == PalMode.Extract;
        FreeHint.IsVisible = _palMode == PalMode.Free;
        ChipsBlock.IsVisible = _palMode != PalMode.Free;

        if (_palMode == PalMode.Extract)
        {
            UpdateExtractAlgoUi();
        }

        // Free mode hides the chips, and Extract chips are left as they were after the last run.
        if (_palMode == PalMode.Riso)
        {
            UpdateChips(RisoPalette);
        }
        else if (_palMode == PalMode.Lib)
        {
            UpdateChips(Library[_libIndex].Colors);
        }
    }

    private void UpdateExtractAlgoUi()
    {
        // Any algorithm other than KMeans lights the median button. The seed block is shown only
        // for KMeans.
        var isKMeans = _extractAlgo == PaletteExtractionAlgorithm.KMeans;
        SetModeState(ExtractAlgoMedianBtn, !isKMeans);
        SetModeState(ExtractAlgoKMeansBtn, isKMeans);
        SeedBlock.IsVisible = isKMeans;
    }

    private static void SetModeState(Button button, bool on)
    {
        // MODE cards + EXTRACT sub-pickers: accent fill + stronger shadow
        // when active.
        button.Classes.Set("accent", on);
        button.Classes.Set("shadow2", on);
    }

    private void UpdateAlgoUi()
    {
        // Exactly one chip is lit for the current algorithm, and the strength block appears only
        // for ordered dithering.
        SetChipState(AlgoNearestBtn, AlgoNearestDot,
            _algo == DitherAlgo.Nearest);
        SetChipState(AlgoOrderedBtn, AlgoOrderedDot,
            _algo == DitherAlgo.Ordered);
        SetChipState(AlgoFsBtn, AlgoFsDot, _algo == DitherAlgo.Fs);
        DitherStrengthBlock.IsVisible = _algo == DitherAlgo.Ordered;
        AlgoNameText.Text = _algo switch
        {
            DitherAlgo.Nearest => "NEAREST",
            DitherAlgo.Ordered => "ORDERED DITHER",
            _ => "FLOYD–STEINBERG"
        };
    }

    private static void SetChipState(Button button, Border dot, bool on)
    {
        button.Classes.Set("shadow2", on);
        // The dot colour is the only per-chip state apart from the shadow class.
        dot.Background = on ? AccentBrush : CreamBrush;
    }

    /// <summary>
    /// Pixel-strip preview under the palette box. Chip count varies per
    /// mode, so the children are rebuilt rather than pooled.
    /// </summary>
    private void UpdateChips(IReadOnlyList<Rgba32> palette)
    {
        ChipsPanel.Children.Clear();
        for (var index = 0; index < palette.Count; index++)
        {
            // Chips at indices 0, 8, 16 and so on are 22px with no divider. The others are 23px
            // with a 1px left ink border, so every chip shows 22px of colour.
            ChipsPanel.Children.Add(new Border
            {
                Width = index % 8 == 0 ? 22 : 23,
                Height = 22,
                Background = new SolidColorBrush(
                    Color.FromRgb(palette[index].R, palette[index].G, palette[index].B)),
                BorderBrush = InkBrush,
                BorderThickness =
                    new Thickness(index % 8 != 0 ? 1 : 0, 0, 0, 0)
            });
        }
    }

    /// <summary>
    /// Rebuilds all library rows from scratch. The ACTIVE badge and row highlight are fixed when a
    /// row is built, so this must run again after the mode or `_libIndex` changes.
    /// </summary>
    private void BuildLibraryList()
    {
        LibListPanel.Children.Clear();
        var mono = (FontFamily)Application.Current!.Resources["MonoFont"]!;
        for (var index = 0; index < Library.Length; index++)
        {
            var (name, colors) = Library[index];
            var isActive = _palMode == PalMode.Lib && _libIndex == index;
            // A copy is needed because the for-loop variable is shared by all closures, and every
            // handler would otherwise see the final index.
            var capturedIndex = index;

            // Wired pixel-strip: 1px ink border + 1px per-cell dividers.
            var strip = new StackPanel { Orientation = Orientation.Horizontal };
            // The same divider scheme as the chips, but with 20px colour cells.
            for (var colorIndex = 0; colorIndex < colors.Length; colorIndex++)
            {
                strip.Children.Add(new Border
                {
                    Width = colorIndex == 0 ? 20 : 21,
                    Height = 20,
                    Background = new SolidColorBrush(
                        Color.FromRgb(colors[colorIndex].R, colors[colorIndex].G, colors[colorIndex].B)),
                    BorderBrush = InkBrush,
                    BorderThickness =
                        new Thickness(colorIndex != 0 ? 1 : 0, 0, 0, 0)
                });
            }

            // Library rows use explicit font sizes.
            var title = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(0, 0, 0, 8)
            };
            title.Children.Add(new TextBlock
            {
                Text = name,
                FontFamily = mono,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold
            });
            title.Children.Add(new TextBlock
            {
                Text = $"· {colors.Length} {Localizer.T("ColorsUnit")}",
                FontFamily = mono,
                FontSize = 12,
                Foreground = FleckTheme.MutedBrush
            });
            var info = new StackPanel();
            info.Children.Add(title);
            info.Children.Add(new Border
            {
                BorderBrush = InkBrush,
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = strip
            });

            var badge = new Border
            {
                BorderBrush = InkBrush,
                BorderThickness = new Thickness(1),
                Background = isActive ? AccentBrush : CreamBrush,
                Padding = new Thickness(10, 6),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = isActive
                        ? "ACTIVE"
                        : "USE ▸",
                    FontFamily = mono,
                    FontSize = 10,
                    FontWeight = FontWeight.SemiBold
                }
            };

            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            row.Children.Add(info);
            Grid.SetColumn(badge, 1);
            row.Children.Add(badge);

            var host = new Border
            {
                BorderBrush = RowSeparatorBrush,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Background = isActive ? CreamActiveBrush : Brushes.Transparent,
                Padding = new Thickness(20, 14),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = row
            };
            // Marking the press handled stops it bubbling to parent handlers before the palette is
            // switched.
            host.PointerPressed += (_, e) =>
            {
                e.Handled = true;
                UseLibraryPalette(capturedIndex);
            };
            LibListPanel.Children.Add(host);
        }
    }

    private static void ToggleSection(Button header, Border section, TextBlock chevron)
    {
        // The section's current visibility is the only state, and the header class and chevron
        // follow it.
        var open = !section.IsVisible;
        section.IsVisible = open;
        header.Classes.Set("open", open);
        chevron.Text = open ? "–" : "+";
    }

    private void ShowError(string message)
    {
        // The label is forced visible so the error shows even in the empty state. ClearError
        // restores the text and colour but leaves visibility alone.
        CornerLabel.IsVisible = true;
        CornerLabel.Text = message;
        CornerLabel.Foreground = ErrorBrush;
    }

    private void ClearError()
    {
        CornerLabel.Text = "FLECK / PIXELIZE · COMPARE";
        CornerLabel.Foreground = MutedLabelBrush;
    }

    /// <summary>
    /// Only positive values get a sign added: 5 gives "+5", -3 gives "-3" and 0 gives "0".
    /// </summary>
    private static string Signed(int value) =>
        value <= 0 ? value.ToString() : $"+{value}";

    /// <summary>
    /// Square sizes are shortened, so 64×64 gives "64²" and 64×48 gives "64×48".
    /// </summary>
    private static string Dims(int width, int height) =>
        width == height ? $"{width}²" : $"{width}×{height}";

    /// <summary>
    /// Each string goes through Rgba32.ParseHex, which throws on text it cannot parse.
    /// </summary>
    private static Rgba32[] ToRgba(params string[] hex) =>
        hex.Select(Rgba32.ParseHex).ToArray();

    private static Bitmap ToBitmap(Image<Rgba32> image) =>
        FleckAssets.ToBitmap(image);
}
