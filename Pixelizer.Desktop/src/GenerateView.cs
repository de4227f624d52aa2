/*
 * Turns a text prompt into a pixel-art sprite with a locally loaded generator, and keeps the raw
 * and pixelated results with their display bitmaps so that later option changes can re-cut the
 * cached raw output instead of running the model again. The constructor builds the size chips, the
 * palette combo and the model combo first, then subscribes the control events. Mode, dither, crop,
 * outline and symmetry changes call RePixelize at once, while width, height and crop-padding edits
 * go through a 250 ms debounce timer first. Changing the model applies that profile's defaults,
 * saves the choice and discards the cached generator.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Pixelizer.Ai;
using Pixelizer.Core;
using Pixelizer.Desktop.I18n;
using Pixelizer.Desktop.Theming;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Desktop;

/// <summary>Prompt → pixel-art sprite.</summary>
public partial class GenerateView : UserControl, IFleckTabView
{
    private const int MinSize = 16;
    private const int MaxSize = 256;

    /// <summary>Palette colours extracted from a generated sprite.</summary>
    private const int ExtractColors = 16;

    // The palette combo's small group: None / From image / From file, then the built-ins in
    // FleckPalettes order.
    private const int PaletteFreeIndex = 0;
    private const int PaletteExtractIndex = 1;
    private const int PaletteFileIndex = 2;
    /// <summary>
    /// Built-in palette i from FleckPalettes.All sits at combo index i + 3, after the None, From
    /// image and From file entries.
    /// </summary>
    private const int PaletteBuiltinOffset = 3;

    /// <summary>
    /// Read when the view is constructed, so Application.Current and its resources must already
    /// exist by then.
    /// </summary>
    private readonly FontFamily _mono = (FontFamily)Application.Current!.Resources["MonoFont"]!;
    private readonly ModelStore _store = new();
    private readonly ModelInstallDialog _install;

    private AiModelProfile _profile = AiModelCatalog.Sd15Profile;
    private SpriteGenMode _mode = SpriteGenMode.Object;
    private ISpriteGenerator? _generator;
    /// <summary>
    /// Profile id the cached generator was built for; DisposeGenerator clears it together with
    /// _generator.
    /// </summary>
    private string? _generatorProfileId;
    private bool _dither;
    private bool _autoCrop = true;
    private bool _refine = true;
    private bool _outline = true;
    private bool _symmetry = true;
    private bool _showingRaw;
    private bool _busy;
    private PixelGrid? _knownGrid;
    private int _runId;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Stopped inside its own Tick handler, so it fires at most once per countdown.
    /// </summary>
    private readonly DispatcherTimer _sizeDebounce = new() { Interval = TimeSpan.FromMilliseconds(250) };

    private Image<Rgba32>? _rawImage;
    private Image<Rgba32>? _pixelImage;
    private Bitmap? _rawBitmap;
    private Bitmap? _pixelBitmap;
    private long _lastSeed;

    // Palette-from-reference state.
    private Image<Rgba32>? _referenceImage;
    private Bitmap? _refBitmap;
    private IReadOnlyList<Rgba32>? _filePalette;
    private string? _filePaletteName;
    /// <summary>
    /// Set while the palette combo is filled or reselected in code, around changes that would
    /// otherwise raise SelectionChanged.
    /// </summary>
    private bool _suppressPaletteEvent;

    private static ShellWindow? Shell => ShellWindow.Current;

    public GenerateView()
    {
        InitializeComponent();
        FleckAssets.ApplyNoise(NoiseOverlay);

        EmptyGlyph.Source = FleckAssets.ToBitmap(HomeArt.Icon("spark"));
        BackendStat.Text = LocalSpriteGenerator.ActiveBackend;

        _install = new ModelInstallDialog(_store);
        RootPanel.Children.Add(_install);

        BuildSizePresets();
        BuildPaletteBox();
        BuildModelBox();
        SyncModeButtons();

        ModelBox.SelectionChanged += (_, _) => OnModelChanged();
        ModeObjectBtn.Click += (_, _) => SetMode(SpriteGenMode.Object);
        ModeSceneBtn.Click += (_, _) => SetMode(SpriteGenMode.Scene);
        DitherToggle.Click += (_, _) => SetDither(!_dither);
        CropToggle.Click += (_, _) => SetCrop(!_autoCrop);
        RefineToggle.Click += (_, _) => SetRefine(!_refine);
        OutlineToggle.Click += (_, _) => SetOutline(!_outline);
        SymmetryToggle.Click += (_, _) => SetSymmetry(!_symmetry);
        // Only fills the seed box; it does not start a generation.
        DiceButton.Click += (_, _) => SeedBox.Text = RandomSeed().ToString();
        RawToggle.Click += (_, _) => SetShowingRaw(!_showingRaw);
        GenerateButton.Click += async (_, _) => await Generate(reroll: false);
        RerollButton.Click += async (_, _) => await Generate(reroll: true);
        SaveButton.Click += async (_, _) => await SaveResult();
        OpenEditorButton.Click += (_, _) => OpenInEditor();

        StepsSlider.ValueChanged += (_, _) => StepsValue.Text = ((int)StepsSlider.Value).ToString();
        StyleSlider.ValueChanged += (_, _) =>
            StyleValue.Text = StyleSlider.Value.ToString("0.00", CultureInfo.InvariantCulture);
        PaletteBox.SelectionChanged += async (_, _) => await OnPaletteChanged();
        RefLoadBtn.Click += async (_, _) => await LoadReference();
        RefClearBtn.Click += (_, _) => ClearReference();
        RefStrengthSlider.ValueChanged += (_, _) =>
            RefStrengthValue.Text = $"{(int)RefStrengthSlider.Value}%";

        WidthBox.TextChanged += (_, _) => RestartSizeDebounce();
        HeightBox.TextChanged += (_, _) => RestartSizeDebounce();
        CropPadSlider.ValueChanged += (_, _) =>
        {
            CropPadValue.Text = $"{(int)CropPadSlider.Value}%";
            RestartSizeDebounce();
        };
        // Stopping first makes the debounce one-shot, so a burst of size or padding edits leads to
        // a single RePixelize once the countdown ends.
        _sizeDebounce.Tick += (_, _) =>
        {
            _sizeDebounce.Stop();
            RePixelize();
        };

        Localizer.Instance.Changed += () =>
        {
            // BuildPaletteBox resets the selection to From image, so the previous index is saved
            // here and restored under the suppression flag. The range check skips the restore when
            // the old index no longer fits the rebuilt list.
            var selected = PaletteBox.SelectedIndex;
            BuildPaletteBox();
            _suppressPaletteEvent = true;
            if (selected >= 0 && selected < PaletteBox.Items.Count)
            {
                PaletteBox.SelectedIndex = selected;
            }
            _suppressPaletteEvent = false;
            RefreshPaletteDisplay();
        };
        RefreshPaletteDisplay();
    }

    public void OnTabActivated() => PromptBox.Focus();

    /// <remarks>Square preset chips.</remarks>
    private void BuildSizePresets()
    {
        SizePresetHost.Children.Clear();
        foreach (var px in SizePresets)
        {
            var btn = new Button
            {
                Content = $"{px}²",
                FontFamily = _mono,
                FontSize = 10,
                Height = 24,
                Padding = new Thickness(8, 0),
                Focusable = false,
            };
            btn.Classes.Add("fleck");
            // Each chip writes the same value to both boxes, so a 64 chip gives a 64×64 size. Both
            // writes go through the normal TextChanged debounce.
            btn.Click += (_, _) =>
            {
                WidthBox.Text = px.ToString();
                HeightBox.Text = px.ToString();
            };
            SizePresetHost.Children.Add(btn);
        }
    }

    private void BuildPaletteBox()
    {
        _suppressPaletteEvent = true;
        PaletteBox.Items.Clear();
        PaletteBox.Items.Add(Localizer.T("GenPaletteNone"));
        PaletteBox.Items.Add(Localizer.T("GenPaletteFromImage"));
        // Once a palette file has been loaded, its name takes the place of the generic From file
        // label, marked with a download arrow.
        PaletteBox.Items.Add(_filePaletteName == null
            ? Localizer.T("GenPaletteFromFile")
            : "⤓ " + _filePaletteName);
        foreach (var palette in FleckPalettes.All)
        {
            PaletteBox.Items.Add(palette.Name);
        }

        // Starts on From image. The flag is still set here, so this programmatic selection happens
        // under suppression.
        PaletteBox.SelectedIndex = PaletteExtractIndex;
        _suppressPaletteEvent = false;
    }

    private void BuildModelBox()
    {
        ModelBox.Items.Clear();
        foreach (var profile in AiModelCatalog.Profiles)
        {
            ModelBox.Items.Add(profile.DisplayName);
        }
        // FirstOrDefault on a value tuple yields (null, 0) when no saved id matches, so an unknown
        // or missing setting falls back to the first profile.
        var index = AiModelCatalog.Profiles
            .Select((p, i) => (p, i))
            .FirstOrDefault(x => x.p.Id == AppSettings.AiModelProfileId).i;
        // The constructor calls this before it subscribes to SelectionChanged, so OnModelChanged
        // does not run here. That is why ApplyProfile is called directly on the next line.
        ModelBox.SelectedIndex = index;
        ApplyProfile(AiModelCatalog.Profiles[index]);
    }

    private void ApplyProfile(AiModelProfile profile)
    {
        _profile = profile;
        // These slider writes replace any values the user set with the new profile's defaults.
        StyleSlider.Value = profile.DefaultFaithfulness;
        StepsSlider.Value = profile.DefaultSteps;
        // The note is hidden for SD 1.5, and architectures without a message get an empty text.
        ModelNote.IsVisible = profile.Architecture != AiArchitecture.Sd15;
        ModelNote.Text = profile.Architecture switch
        {
            AiArchitecture.Sdxl => "⚠ " + Localizer.T("GenModelSlow"),
            AiArchitecture.ZImage => "⚡ " + Localizer.T("GenModelZImage"),
            _ => "",
        };
    }

    /// <remarks>
    /// Switching profiles drops the generator so the next run loads the new model.
    /// </remarks>
    private void OnModelChanged()
    {
        // SelectedIndex is -1 when nothing is selected, and the clamp turns that into profile 0
        // instead of an out-of-range lookup.
        var index = Math.Clamp(ModelBox.SelectedIndex, 0, AiModelCatalog.Profiles.Count - 1);
        var selected = AiModelCatalog.Profiles[index];
        // Reselecting the current profile returns early, which keeps the already loaded generator.
        if (selected.Id == _profile.Id)
        {
            return;
        }
        ApplyProfile(selected);
        AppSettings.SetAiModelProfileId(selected.Id);
        DisposeGenerator();
    }

    private void DisposeGenerator()
    {
        var old = _generator;
        // Both fields are cleared before disposal starts, so no later run can pick up the
        // generator that is being torn down.
        _generator = null;
        _generatorProfileId = null;
        if (old != null)
        {
            // Dispose runs on the thread pool and is not awaited, which keeps the UI thread free
            // while the model is released.
            _ = Task.Run(old.Dispose);
        }
    }

    private LocalSpriteGenerator CreateGenerator()
    {
        // Every model file is resolved to a path through the store. The VAE, LoRA and text encoder
        // stay null when the profile does not name them.
        var backbone = _store.PathFor(_profile.BaseModel);
        var vae = _profile.Vae == null ? null : _store.PathFor(_profile.Vae);
        var lora = _profile.Lora == null ? null : _store.PathFor(_profile.Lora);
        var textEncoder = _profile.TextEncoder == null ? null : _store.PathFor(_profile.TextEncoder);
        return new LocalSpriteGenerator(_store, backbone, vae, lora, textEncoder);
    }

    private void SetMode(SpriteGenMode mode)
    {
        _mode = mode;
        SyncModeButtons();
        // Re-cut the cached raw, no model run.
        RePixelize();
    }

    private void SetDither(bool on)
    {
        _dither = on;
        // Each toggle shows its state on a dot: the accent brush means on and the paper brush
        // means off.
        DitherDot.Background = on ? FleckTheme.AccentBrush : FleckTheme.PaperBrush;
        RePixelize();
    }

    private void SyncModeButtons()
    {
        // Exactly one of the two mode buttons gets the accent and shadow classes.
        var object_ = _mode == SpriteGenMode.Object;
        ModeObjectBtn.Classes.Set("accent", object_);
        ModeObjectBtn.Classes.Set("shadow2", object_);
        ModeSceneBtn.Classes.Set("accent", !object_);
        ModeSceneBtn.Classes.Set("shadow2", !object_);
    }

    private void SetCrop(bool on)
    {
        _autoCrop = on;
        CropDot.Background = on ? FleckTheme.AccentBrush : FleckTheme.PaperBrush;
        // The padding slider is only shown while auto-crop is on.
        CropPadBlock.IsVisible = on;
        RePixelize();
    }

    private void SetRefine(bool on)
    {
        // Read at generate time, so it applies to the next generation.
        _refine = on;
        RefineDot.Background = on ? FleckTheme.AccentBrush : FleckTheme.PaperBrush;
    }

    private void SetOutline(bool on)
    {
        // Kept in a field and applied on the next re-cut of the cached raw image.
        _outline = on;
        OutlineDot.Background = on ? FleckTheme.AccentBrush : FleckTheme.PaperBrush;
        RePixelize();
    }

    private void SetSymmetry(bool on)
    {
        _symmetry = on;
        SymmetryDot.Background = on ? FleckTheme.AccentBrush : FleckTheme.PaperBrush;
        RePixelize();
    }
}
