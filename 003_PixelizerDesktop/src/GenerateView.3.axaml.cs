using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Microsoft.Win32;
using Pixelizer.Ai;
using Pixelizer.Desktop.I18n;
using Pixelizer.Desktop.Services;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using ImageSharpImage = SixLabors.ImageSharp.Image;
using ImageSharpSize = SixLabors.ImageSharp.Size;
using CoreRoiJson = Pixelizer.Core.RoiJson;

namespace Pixelizer.Desktop;

public partial class GenerateView : UserControl, IFleckTabView
{
    private CancellationTokenSource? _cts;
    private Task<(Image<Rgba32> Raw, Image<Rgba32> Final, PipelineReport Report)>? _pipelineTask;
    private ImageSharpImage? _rawImage;
    private ImageSharpImage? _postImage;
    private bool _hasResult;
    private bool _ignoreProfileSelection;
    private bool _skipStaleFloor = false;
    private bool _refining;
    private bool _refineInPlace;

private async Task<(Image<Rgba32> Raw, Image<Rgba32> Final, PipelineReport Report)> RunPipelineAsync()
{
    var profile = _session.ActiveProfile;
    var format = Surface.ParseCombo(SpriteFormatCombo, static t => t) ?? profile.SpriteFormat;
    // A zero, negative or empty frame count is clamped to 1.
    int frameCount = Math.Max(1, (int)(FramesBox.Value ?? 1));
    SpriteLayout layout;
    var layoutChoice = Surface.ParseCombo(LayoutCombo, static t => t);
    var declaredLayout = SpriteLayoutEncoding.FromWireValue(profile.SpriteLayout) ?? SpriteLayout.Grid;
    // Fewer than two frames always means single frame. An explicit combo choice wins over the
    // profile. A profile that declares single frame but is asked for several frames falls back to
    // Grid.
    if (frameCount <= 1)
        layout = SpriteLayout.SingleFrame;
    else if (layoutChoice is SpriteLayout lc)
        layout = lc;
    else if (declaredLayout == SpriteLayout.SingleFrame)
        layout = SpriteLayout.Grid;
    else
        layout = declaredLayout;
    var request = new SpriteGenRequest
    {
        Subject = SubjectBox.Text ?? "",
        Prompt = PromptBox.Text ?? "",
        NegativePrompt = NegativePromptBox.Text ?? "",
        Width = (int)(WidthBox.Value ?? 64),
        Height = (int)(HeightBox.Value ?? 64),
        SpriteFormat = format,
        FrameCount = frameCount,
        Layout = layout,
        Steps = (int)(StepsBox.Value ?? 20),
        CfgScale = (double)(CfgBox.Value ?? 7),
        Seed = (int)(SeedBox.Value ?? 0),
        RandomSeed = RandomSeedCheck.IsChecked == true,
        Style = StyleBox.Text ?? "",
        YIncreasing = IsCurrentProfileUnity(),
        ReferenceImagePath = GetReferenceImagePathForRequest(),
        // Keep in sync with GeneratedSpritePipeline.UsesSourceAnchoredPresentation: the
        // generator cuts a source-anchored phase on palette+grid models and reports it.
        RespectLockedGrid = _paletteLocked || PixelScaleCheck.IsChecked == true,
        QualityOverrideEnabled = QualityOverrideCheck.IsChecked == true,
        IncludeProjectLoreInPrompt = LorePromptCheck.IsChecked != false,
    };

    if (_activeCharacterLorePack != null)
    {
        request.Lore = _activeCharacterLorePack;
        request.LoreUsage = LoreUsage.Character;
        request.LoreHints = LoreHints.FromProject(_activeCharacterLorePack);
    }

    var paletteSnap = SnapshotPalette();

    // Linked to shutdown, so closing the view also cancels the run.
    using var cts = CancellationTokenSource.CreateLinkedTokenSource(_shutdown);
    _cts = cts;
    var token = cts.Token;

    // Progress<T> posts to the context it was created on, so the handler can touch controls when
    // created on the UI thread.
    var progress = new Progress<GenerationProgress>(p =>
    {
        if (p.Phase == GenerationPhase.Scheduling)
        {
            BusyText.Text = Localizer.T("GenPhaseModel");
            BusyBar.Value = 0;
            return;
        }

        BusyText.Text = Localizer.T("GenPhaseStep", p.Step, p.TotalSteps);
        // Guards against division by zero when the step total is unknown.
        BusyBar.Value = p.TotalSteps > 0 ? (double)p.Step / p.TotalSteps : 0;
    });

    var generator = _services.Client.CreateSpriteGenerator(profile);
    var refineWanted = RefineCheck.IsChecked == true
        && !profile.DisableGridRefinement;
    var postOptions = BuildPipelineOptions() with
    {
        // Single frame runs its own schematic pre-pass before extraction; a grid cut
        // keeps the raw sheet because per-frame seam detection needs it.
        RefineInitialRaw = refineWanted && profile.SpriteLayout == "single_frame",
    };
    SeedGridEditor(wantSelection: false);
    _gridAutoTouched = false;

    async Task<(Image<Rgba32>, Image<Rgba32>, PipelineReport)> Run()
    {
        var raw = await generator.GenerateAsync(request, progress, token);
        if (refineWanted)
        {
            // Stops before the extra refine pass if cancellation arrived while generation was
            // finishing.
            token.ThrowIfCancellationRequested();
            var refined = await GridRefine.RunAsync(
                generator, request, raw, postOptions, progress, token);
            if (refined is not null)
            {
                // The refined image replaces the raw one, so the old one is disposed here. When
                // refinement returns null, the original raw and grid are kept.
                raw.Dispose();
                raw = refined.Raw;
                // Passes the detected grid on so Process uses it instead of detecting it again.
                postOptions.KnownGrid = refined.KnownGrid;
            }
        }

        var effectivePalette = ResolvePalette(paletteSnap, raw);
        var post = GeneratedSpritePipeline.Process(raw, postOptions, effectivePalette, out var report);
        return (raw, post, report);
    }

    var task = Run();
    // Stored before awaiting so other code can observe the run in flight.
    _pipelineTask = task;

    return await task;
}
}
