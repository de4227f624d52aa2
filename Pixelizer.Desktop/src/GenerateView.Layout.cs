/*
 * Builds the Generate tab's whole control tree in code. InitializeComponent first adds the shared
 * styles, then creates each control and stores it in a field. It nests them into a DockPanel: a
 * top bar above a two-column grid, with the result stage on the left and a 328-wide scrolling
 * settings column on the right. A faint noise layer is stacked over everything. Every stored
 * control is then registered by its Name in a fresh NameScope on this view, so name lookups
 * resolve. Static helpers supply resource-bound brushes, fonts read from application resources,
 * string-table text, and the repeated caption, stat, dot and toggle-row shapes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Pixelizer.Desktop.I18n;

namespace Pixelizer.Desktop;

public partial class GenerateView : UserControl, IFleckTabView
{
    /// <summary>
    /// Each field is declared with null! and assigned only inside InitializeComponent, so reading
    /// one before that call yields null.
    /// </summary>
    private Panel RootPanel = null!;
    private Button RawToggle = null!;
    private Button SaveButton = null!;
    private Button OpenEditorButton = null!;
    private StackPanel EmptyState = null!;
    private Image EmptyGlyph = null!;
    private Border ResultBox = null!;
    private Image ResultImage = null!;
    /// <summary>
    /// Starts hidden. It shares one grid cell with EmptyState and ResultBox and comes after them,
    /// so when shown it covers the stage with the scrim.
    /// </summary>
    private Border BusyOverlay = null!;
    private TextBlock BusyText = null!;
    private ProgressBar BusyBar = null!;
    private TextBlock BackendStat = null!;
    private TextBlock OutStat = null!;
    private TextBlock PalStat = null!;
    private TextBlock StatusFooter = null!;
    private ComboBox ModelBox = null!;
    private TextBlock ModelNote = null!;
    private TextBox PromptBox = null!;
    private Border RefThumbBox = null!;
    private Image RefThumb = null!;
    private Button RefLoadBtn = null!;
    private Button RefClearBtn = null!;
    private StackPanel RefStrengthBlock = null!;
    private TextBlock RefStrengthValue = null!;
    /// <summary>
    /// Ranges 0–100 and snaps to multiples of 5. Its default of 45 matches the "45%" placed in
    /// RefStrengthValue; nothing here binds the two together.
    /// </summary>
    private Slider RefStrengthSlider = null!;
    private Button ModeObjectBtn = null!;
    private Button ModeSceneBtn = null!;
    private StackPanel SizePresetHost = null!;
    private TextBox WidthBox = null!;
    private TextBox HeightBox = null!;
    private Button CropToggle = null!;
    private Border CropDot = null!;
    private StackPanel CropPadBlock = null!;
    private TextBlock CropPadValue = null!;
    /// <summary>
    /// Ranges 0–30 and snaps to whole steps. Its default of 6 matches the "6%" text in
    /// CropPadValue.
    /// </summary>
    private Slider CropPadSlider = null!;
    private ComboBox PaletteBox = null!;
    private Border ChipsBorder = null!;
    private WrapPanel ChipsPanel = null!;
    private Button DitherToggle = null!;
    private Border DitherDot = null!;
    private Button OutlineToggle = null!;
    private Border OutlineDot = null!;
    private Button SymmetryToggle = null!;
    private Border SymmetryDot = null!;
    private TextBlock StepsValue = null!;
    /// <summary>
    /// Ranges 8–40 in whole steps, starting at 22 to match StepsValue's initial "22".
    /// </summary>
    private Slider StepsSlider = null!;
    private TextBlock StyleValue = null!;
    /// <summary>
    /// Ranges 0–1.2 and has no tick snapping, so the value is continuous. StyleValue starts as
    /// "0.60" to match the 0.6 default.
    /// </summary>
    private Slider StyleSlider = null!;
    private Button RefineToggle = null!;
    private Border RefineDot = null!;
    private TextBox SeedBox = null!;
    private Button DiceButton = null!;
    private Button GenerateButton = null!;
    private Button RerollButton = null!;
    /// <summary>
    /// Not hit-testable, with opacity 0.05. It is the last child of RootPanel, so it draws over
    /// every other control without taking pointer input.
    /// </summary>
    private Border NoiseOverlay = null!;

    /// <summary>Builds the Generate surface: a top bar with the RAW / Save / editor actions, the
    /// result stage with its status strip, and the scrolling settings column on the right.</summary>
    private void InitializeComponent()
    {
        this[!ForegroundProperty] = DynamicResource("InkBrush");
        Focusable = true;
        FontFamily = ResourceFont("BodyFont");
        AddStyles();

        // ---- top bar ----
        RawToggle = Localized(new Button
        {
            Name = "RawToggle",
            Classes = { "fleck" },
            Height = 34,
            Padding = new Thickness(12, 0),
            Content = "RAW",
            FontFamily = ResourceFont("MonoFont"),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            IsEnabled = false,
        }, ToolTip.TipProperty, "GenRawTip");
        SaveButton = Localized(new Button
        {
            Name = "SaveButton",
            Classes = { "fleck" },
            Height = 34,
            FontFamily = ResourceFont("MonoFont"),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            IsEnabled = false,
        }, ContentControl.ContentProperty, "GenSave");
        OpenEditorButton = Localized(new Button
        {
            Name = "OpenEditorButton",
            Classes = { "fleck", "accent", "shadow3" },
            Height = 34,
            Padding = new Thickness(14, 0),
            FontFamily = ResourceFont("DisplayFont"),
            FontSize = 10,
            Margin = new Thickness(0, 0, 3, 0),
            IsEnabled = false,
        }, ContentControl.ContentProperty, "GenToEditor");

        var topBar = new Border
        {
            [DockPanel.DockProperty] = Dock.Top,
            Height = 52,
            [!Border.BackgroundProperty] = DynamicResource("PaperBrush"),
            [!Border.BorderBrushProperty] = DynamicResource("InkBrush"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(20, 0),
                Children =
                {
                    new TextBlock
                    {
                        Text = "AI GEN",
                        FontFamily = ResourceFont("DisplayFont"),
                        FontSize = 11,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 2,
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { RawToggle, SaveButton, OpenEditorButton },
                    },
                },
            },
        };

        // ---- the result stage ----
        EmptyGlyph = new Image
        {
            Name = "EmptyGlyph",
            Width = 34,
            Height = 34,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        RenderOptions.SetBitmapInterpolationMode(EmptyGlyph, BitmapInterpolationMode.None);
        EmptyState = new StackPanel
        {
            Name = "EmptyState",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 18,
            Children =
            {
                new Border
                {
                    Width = 64,
                    Height = 64,
                    [!Border.BorderBrushProperty] = DynamicResource("InkBrush"),
                    BorderThickness = new Thickness(1.5),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    [!Border.BackgroundProperty] = DynamicResource("HalftoneGreen"),
                    Child = EmptyGlyph,
                },
                new TextBlock
                {
                    Text = "AI GEN",
                    FontFamily = ResourceFont("DisplayFont"),
                    FontSize = 15,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
            },
        };

        ResultImage = new Image { Name = "ResultImage", Stretch = Stretch.Uniform, Width = 384, Height = 384 };
        RenderOptions.SetBitmapInterpolationMode(ResultImage, BitmapInterpolationMode.None);
        ResultBox = new Border
        {
            Name = "ResultBox",
            Margin = new Thickness(54),
            IsVisible = false,
            [!Border.BorderBrushProperty] = DynamicResource("InkBrush"),
            BorderThickness = new Thickness(1),
            [!Border.BackgroundProperty] = DynamicResource("SurfaceSunkenBrush"),
            [!Border.BoxShadowProperty] = DynamicResource("FleckShadow5"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = ResultImage,
        };

        BusyText = new TextBlock
        {
            Name = "BusyText",
            Text = "",
            FontFamily = ResourceFont("MonoFont"),
            FontSize = 12,
            [!TextBlock.ForegroundProperty] = DynamicResource("PaperBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        BusyBar = new ProgressBar { Name = "BusyBar", Classes = { "fleck" }, Minimum = 0, Maximum = 1, Value = 0 };
        BusyOverlay = new Border
        {
            Name = "BusyOverlay",
            IsVisible = false,
            [!Border.BackgroundProperty] = DynamicResource("ScrimBrush"),
            Child = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 16,
                Width = 280,
                Children = { BusyText, BusyBar },
            },
        };

        // ---- status strip under the stage ----
        BackendStat = StatValue("BackendStat", "InkBrush");
        OutStat = StatValue("OutStat", "AccentDeepBrush");
        PalStat = StatValue("PalStat", "AccentDeepBrush");
        StatusFooter = new TextBlock
        {
            Name = "StatusFooter",
            [Grid.ColumnProperty] = 2,
            Text = "",
            FontFamily = ResourceFont("MonoFont"),
            FontSize = 11,
            [!TextBlock.ForegroundProperty] = DynamicResource("MutedBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var statusBar = new Border
        {
            [Grid.RowProperty] = 1,
            [!Border.BorderBrushProperty] = DynamicResource("InkBrush"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(20, 0),
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 13,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            Localized(new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 4,
                                VerticalAlignment = VerticalAlignment.Center,
                                Children =
                                {
                                    Localized(StatLabel(), TextBlock.TextProperty, "GenBackendLabel"),
                                    BackendStat,
                                },
                            }, ToolTip.TipProperty, "GenBackendTip"),
                            new Rectangle
                            {
                                Width = 1,
                                Height = 18,
                                [!Shape.FillProperty] = DynamicResource("DividerBrush"),
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 4,
                                VerticalAlignment = VerticalAlignment.Center,
                                Children = { StatLabel("OUT"), OutStat },
                            },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 4,
                                VerticalAlignment = VerticalAlignment.Center,
                                Children = { StatLabel("PAL"), PalStat },
                            },
                        },
                    },
                    StatusFooter,
                },
            },
        };

        var stage = new Grid
        {
            RowDefinitions = new RowDefinitions("*,42"),
            Children =
            {
                new Grid { ClipToBounds = true, Children = { EmptyState, ResultBox, BusyOverlay } },
                statusBar,
            },
        };

        // ---- settings column: model ----
        ModelBox = new ComboBox { Name = "ModelBox", Classes = { "fleck" }, HorizontalAlignment = HorizontalAlignment.Stretch };
        ModelNote = new TextBlock
        {
            Name = "ModelNote",
            Text = "",
            FontFamily = ResourceFont("MonoFont"),
            FontSize = 9.5,
            [!TextBlock.ForegroundProperty] = DynamicResource("MutedFaintBrush"),
            IsVisible = false,
        };
        var modelSection = Localized(new StackPanel
        {
            Spacing = 7,
            Children = { Caption("GenModelLabel"), ModelBox, ModelNote },
        }, ToolTip.TipProperty, "GenModelTip");

        // ---- prompt ----
        PromptBox = Localized(new TextBox
        {
            Name = "PromptBox",
            Classes = { "field" },
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 88,
        }, TextBox.WatermarkProperty, "GenPromptWatermark");
        var promptSection = new StackPanel { Spacing = 7, Children = { Caption("GenPromptLabel"), PromptBox } };

        // ---- reference image ----
        RefThumb = new Image { Name = "RefThumb", Stretch = Stretch.Uniform };
        RenderOptions.SetBitmapInterpolationMode(RefThumb, BitmapInterpolationMode.HighQuality);
        RefThumbBox = new Border
        {
            Name = "RefThumbBox",
            Width = 56,
            Height = 56,
            [!Border.BorderBrushProperty] = DynamicResource("InkBrush"),
            BorderThickness = new Thickness(1),
            [!Border.BackgroundProperty] = DynamicResource("SurfaceSunkenBrush"),
            IsVisible = false,
            Margin = new Thickness(0, 0, 10, 0),
            Child = RefThumb,
        };
        RefLoadBtn = Localized(new Button
        {
            Name = "RefLoadBtn",
            Classes = { "fleck" },
            Height = 30,
            FontFamily = ResourceFont("MonoFont"),
            FontSize = 10.5,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        }, ContentControl.ContentProperty, "GenRefLoad");
        RefClearBtn = Localized(new Button
        {
            Name = "RefClearBtn",
            Classes = { "fleck" },
            Height = 26,
            FontFamily = ResourceFont("MonoFont"),
            FontSize = 10,
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        }, ContentControl.ContentProperty, "GenRefClear");
        RefStrengthValue = AccentValue("RefStrengthValue", "45%", 11);
        RefStrengthSlider = new Slider
        {
            Name = "RefStrengthSlider",
            Classes = { "fleck" },
            Minimum = 0,
            Maximum = 100,
            Value = 45,
            TickFrequency = 5,
            IsSnapToTickEnabled = true,
        };
        RefStrengthBlock = new StackPanel
        {
            Name = "RefStrengthBlock",
            Spacing = 5,
            IsVisible = false,
            Children =
            {
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children = { Caption("GenRefStrength", centered: true), RefStrengthValue },
                },
                RefStrengthSlider,
            },
        };
        var referenceSection = Localized(new StackPanel
        {
            Spacing = 7,
            Children =
            {
                Caption("GenRefLabel"),
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    Children =
                    {
                        RefThumbBox,
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            Spacing = 6,
                            VerticalAlignment = VerticalAlignment.Center,
                            Children = { RefLoadBtn, RefClearBtn },
                        },
                    },
                },
                RefStrengthBlock,
            },
        }, ToolTip.TipProperty, "GenRefTip");

        // ---- object / scene mode ----
        ModeObjectBtn = ModeButton("ModeObjectBtn", "GenModeObject", "GenModeObjectTip");
        ModeSceneBtn = ModeButton("ModeSceneBtn", "GenModeScene", "GenModeSceneTip");
        Grid.SetColumn(ModeSceneBtn, 2);
        var modeSection = new StackPanel
        {
            Spacing = 7,
            Children =
            {
                Caption("GenModeLabel"),
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,6,*"),
                    Children = { ModeObjectBtn, ModeSceneBtn },
                },
            },
        };

        // ---- size + crop ----
        SizePresetHost = new StackPanel
        {
            Name = "SizePresetHost",
            [Grid.ColumnProperty] = 1,
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        WidthBox = new TextBox { Name = "WidthBox", Classes = { "field" }, Text = "64" };
        HeightBox = new TextBox { Name = "HeightBox", [Grid.ColumnProperty] = 2, Classes = { "field" }, Text = "64" };
        CropDot = Dot("CropDot", "AccentBrush");
        CropToggle = Localized(ToggleRow("CropToggle", CropDot, "GenCrop", new Thickness(0, 3, 0, 0)), ToolTip.TipProperty, "GenCropTip");
        CropPadValue = AccentValue("CropPadValue", "6%", 11);
        CropPadSlider = new Slider
        {
            Name = "CropPadSlider",
            Classes = { "fleck" },
            Minimum = 0,
            Maximum = 30,
            Value = 6,
            TickFrequency = 1,
            IsSnapToTickEnabled = true,
        };
        CropPadBlock = new StackPanel
        {
            Name = "CropPadBlock",
            Spacing = 5,
            Margin = new Thickness(0, 3, 0, 0),
            Children =
            {
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children = { Caption("GenCropPad", centered: true), CropPadValue },
                },
                CropPadSlider,
            },
        };
        var sizeSection = new StackPanel
        {
            Spacing = 7,
            Children =
            {
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    Children = { Caption("GenSizeLabel", centered: true), SizePresetHost },
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
                    Children =
                    {
                        WidthBox,
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 1,
                            Text = "×",
                            FontFamily = ResourceFont("MonoFont"),
                            FontSize = 15,
                            [!TextBlock.ForegroundProperty] = DynamicResource("MutedBrush"),
                            Margin = new Thickness(12, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                        HeightBox,
                    },
                },
                CropToggle,
                CropPadBlock,
            },
        };

        // ---- palette + pixel toggles ----
        PaletteBox = new ComboBox { Name = "PaletteBox", Classes = { "fleck" }, HorizontalAlignment = HorizontalAlignment.Stretch };
        ChipsPanel = new WrapPanel { Name = "ChipsPanel", MaxWidth = 284 };
        ChipsBorder = new Border
        {
            Name = "ChipsBorder",
            [!Border.BorderBrushProperty] = DynamicResource("InkBrush"),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 3, 0, 0),
            Child = ChipsPanel,
        };
        DitherDot = Dot("DitherDot", "PaperBrush");
        DitherToggle = ToggleRow("DitherToggle", DitherDot, "GenDither", new Thickness(0, 3, 0, 0));
        OutlineDot = Dot("OutlineDot", "AccentBrush");
        OutlineToggle = Localized(ToggleRow("OutlineToggle", OutlineDot, "GenOutline", new Thickness(0, 3, 0, 0)), ToolTip.TipProperty, "GenOutlineTip");
        SymmetryDot = Dot("SymmetryDot", "AccentBrush");
        SymmetryToggle = Localized(ToggleRow("SymmetryToggle", SymmetryDot, "GenSymmetry", new Thickness(0, 3, 0, 0)), ToolTip.TipProperty, "GenSymmetryTip");
        var paletteSection = new StackPanel
        {
            Spacing = 7,
            Children = { Caption("GenPaletteLabel"), PaletteBox, ChipsBorder, DitherToggle, OutlineToggle, SymmetryToggle },
        };

        // ---- steps ----
        StepsValue = AccentValue("StepsValue", "22", 12);
        StepsSlider = new Slider
        {
            Name = "StepsSlider",
            Classes = { "fleck" },
            Minimum = 8,
            Maximum = 40,
            Value = 22,
            TickFrequency = 1,
            IsSnapToTickEnabled = true,
        };
        var stepsSection = new StackPanel
        {
            Spacing = 7,
            Children =
            {
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children = { SettingLabel("GenStepsLabel"), StepsValue },
                },
                StepsSlider,
            },
        };

        // ---- style strength ----
        StyleValue = AccentValue("StyleValue", "0.60", 12);
        StyleSlider = new Slider { Name = "StyleSlider", Classes = { "fleck" }, Minimum = 0, Maximum = 1.2, Value = 0.6 };
        var styleSection = Localized(new StackPanel
        {
            Spacing = 7,
            Children =
            {
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children = { SettingLabel("GenStyleLabel"), StyleValue },
                },
                StyleSlider,
            },
        }, ToolTip.TipProperty, "GenStyleTip");

        // ---- refine ----
        RefineDot = Dot("RefineDot", "AccentBrush");
        RefineToggle = Localized(ToggleRow("RefineToggle", RefineDot, "GenRefine", default), ToolTip.TipProperty, "GenRefineTip");

        // ---- seed ----
        SeedBox = Localized(new TextBox { Name = "SeedBox", Classes = { "field" }, Watermark = "—" }, ToolTip.TipProperty, "GenSeedTip");
        DiceButton = Localized(new Button
        {
            Name = "DiceButton",
            [Grid.ColumnProperty] = 2,
            Classes = { "fleck" },
            Width = 40,
            Height = 36,
            Padding = new Thickness(0),
            Content = "⚄",
            FontSize = 16,
        }, ToolTip.TipProperty, "GenSeedDiceTip");
        var seedSection = new StackPanel
        {
            Spacing = 7,
            Children =
            {
                Caption("GenSeedLabel"),
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,8,Auto"),
                    Children = { SeedBox, DiceButton },
                },
            },
        };

        // ---- actions ----
        GenerateButton = Localized(new Button
        {
            Name = "GenerateButton",
            Classes = { "fleck", "accent", "shadow2" },
            Height = 44,
            FontFamily = ResourceFont("DisplayFont"),
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        }, ContentControl.ContentProperty, "GenGo");
        RerollButton = Localized(Localized(new Button
        {
            Name = "RerollButton",
            Classes = { "fleck" },
            Height = 34,
            FontFamily = ResourceFont("MonoFont"),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsEnabled = false,
        }, ContentControl.ContentProperty, "GenReroll"), ToolTip.TipProperty, "GenRerollTip");
        var actions = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(0, 4, 0, 0),
            Children = { GenerateButton, RerollButton },
        };

        var sidePanel = new Border
        {
            [Grid.ColumnProperty] = 1,
            [!Border.BorderBrushProperty] = DynamicResource("InkBrush"),
            BorderThickness = new Thickness(1, 0, 0, 0),
            Child = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = new StackPanel
                {
                    Margin = new Thickness(20, 18),
                    Spacing = 18,
                    Children =
                    {
                        modelSection, promptSection, referenceSection, modeSection, sizeSection,
                        paletteSection, stepsSection, styleSection, RefineToggle, seedSection, actions,
                    },
                },
            },
        };

        NoiseOverlay = new Border { Name = "NoiseOverlay", IsHitTestVisible = false, Opacity = 0.05 };
        RootPanel = new Panel
        {
            Name = "RootPanel",
            [!Panel.BackgroundProperty] = DynamicResource("PaperBrush"),
            Children =
            {
                new DockPanel
                {
                    Children =
                    {
                        topBar,
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,328"),
                            Children = { stage, sidePanel },
                        },
                    },
                },
                NoiseOverlay,
            },
        };
        Content = RootPanel;

        var scope = new NameScope();
        foreach (var named in new Control[]
        {
            RootPanel, RawToggle, SaveButton, OpenEditorButton, EmptyState, EmptyGlyph, ResultBox, ResultImage,
            BusyOverlay, BusyText, BusyBar, BackendStat, OutStat, PalStat, StatusFooter, ModelBox, ModelNote,
            PromptBox, RefThumbBox, RefThumb, RefLoadBtn, RefClearBtn, RefStrengthBlock, RefStrengthValue,
            RefStrengthSlider, ModeObjectBtn, ModeSceneBtn, SizePresetHost, WidthBox, HeightBox, CropToggle,
            CropDot, CropPadBlock, CropPadValue, CropPadSlider, PaletteBox, ChipsBorder, ChipsPanel,
            DitherToggle, DitherDot, OutlineToggle, OutlineDot, SymmetryToggle, SymmetryDot, StepsValue,
            StepsSlider, StyleValue, StyleSlider, RefineToggle, RefineDot, SeedBox, DiceButton,
            GenerateButton, RerollButton, NoiseOverlay,
        })
            scope.Register(named.Name!, named);
        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Registers four class-based styles on this view. They reach only descendants that carry the
    /// matching class ("caption", "field" or "fleck").
    /// </summary>
    private void AddStyles()
    {
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("caption"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, ResourceFont("MonoFont")),
                new Setter(TextBlock.FontSizeProperty, 10d),
                new Setter(TextBlock.LetterSpacingProperty, 1.4),
                new Setter(TextBlock.ForegroundProperty, DynamicResource("MutedBrush")),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("field"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, DynamicResource("PaperBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, DynamicResource("InkBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
                new Setter(TemplatedControl.FontFamilyProperty, ResourceFont("MonoFont")),
                new Setter(TemplatedControl.FontSizeProperty, 12.5),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 7)),
            },
        });
        // Targets the template part PART_BorderElement inside a focused "field" TextBox. While
        // focus lasts, its border becomes 2 wide in the deep accent brush.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("field").Class(":focus").Template().OfType<Border>().Name("PART_BorderElement"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, DynamicResource("AccentDeepBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(2)),
            },
        });
        Styles.Add(new Style(x => x.OfType<ProgressBar>().Class("fleck"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 6d),
                new Setter(TemplatedControl.BackgroundProperty, DynamicResource("TrackBrush")),
                new Setter(TemplatedControl.ForegroundProperty, DynamicResource("AccentBrush")),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
            },
        });
    }

    // ---- layout helpers ----

    internal static IBinding DynamicResource(string key) => new DynamicResourceExtension(key);

    /// <summary>
    /// Resolves the font once, at the moment the control is built, not through a dynamic binding. A
    /// FontFamily resource is used as is and a string is parsed. A missing Application, a missing
    /// key or any other type falls back to the default family.
    /// </summary>
    internal static FontFamily ResourceFont(string key) => Application.Current?.FindResource(key) switch
    {
        FontFamily family => family,
        string name => FontFamily.Parse(name),
        _ => FontFamily.Default,
    };

    /// <summary>Sets a localized value (text, content, tooltip, watermark) from the string table.</summary>
    internal static T Localized<T>(T target, AvaloniaProperty property, string key) where T : AvaloniaObject
    {
        // The extension is given a provider that answers null to every service request. Its result
        // is either a binding or a plain value.
        object? value = new TExtension(key).ProvideValue(NoServices.Instance);
        // A binding keeps the property tied to the string-table source, while a plain value is
        // copied in once.
        if (value is IBinding binding) target.Bind(property, binding);
        else target.SetValue(property, value);
        // Returns the same object so calls can nest inside initializers. RerollButton, for
        // example, is wrapped twice: once for its content and once for its tooltip.
        return target;
    }

    private static TextBlock Caption(string key, bool centered = false)
    {
        var caption = new TextBlock { Classes = { "caption" } };
        // Used where the caption shares a grid row with a value or a preset strip, so it lines up
        // vertically with them.
        if (centered) caption.VerticalAlignment = VerticalAlignment.Center;
        return Localized(caption, TextBlock.TextProperty, key);
    }

    private static TextBlock SettingLabel(string key) =>
        Localized(new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold }, TextBlock.TextProperty, key);

    /// <summary>
    /// With no argument the text stays null, for labels whose text is filled in afterwards by
    /// Localized.
    /// </summary>
    private static TextBlock StatLabel(string? text = null) => new()
    {
        Text = text,
        FontFamily = ResourceFont("MonoFont"),
        FontSize = 11,
        [!TextBlock.ForegroundProperty] = DynamicResource("InkMutedBrush"),
    };

    /// <summary>
    /// Shows "—" until the view writes a real value. The name is passed in so the result can be
    /// registered in the name scope.
    /// </summary>
    private static TextBlock StatValue(string name, string brushKey) => new()
    {
        Name = name,
        Text = "—",
        FontFamily = ResourceFont("MonoFont"),
        FontSize = 11,
        FontWeight = FontWeight.SemiBold,
        [!TextBlock.ForegroundProperty] = DynamicResource(brushKey),
    };

    /// <summary>
    /// Goes into column 1 of a "*,Auto" grid, which puts the value at the right edge beside its
    /// caption.
    /// </summary>
    private static TextBlock AccentValue(string name, string text, double fontSize) => new()
    {
        Name = name,
        [Grid.ColumnProperty] = 1,
        Text = text,
        FontFamily = ResourceFont("MonoFont"),
        FontSize = fontSize,
        [!TextBlock.ForegroundProperty] = DynamicResource("AccentDeepBrush"),
    };

    /// <summary>
    /// A 13×13 outlined square whose fill comes from brushKey. DitherDot is built with PaperBrush,
    /// while the other dots start with AccentBrush.
    /// </summary>
    private static Border Dot(string name, string brushKey) => new()
    {
        Name = name,
        Width = 13,
        Height = 13,
        [!Border.BorderBrushProperty] = DynamicResource("InkBrush"),
        BorderThickness = new Thickness(1),
        [!Border.BackgroundProperty] = DynamicResource(brushKey),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>A full-width option button: a coloured dot plus its label.</summary>
    private static Button ToggleRow(string name, Border dot, string labelKey, Thickness margin) => new()
    {
        Name = name,
        Classes = { "fleck" },
        Padding = new Thickness(11, 9),
        HorizontalAlignment = HorizontalAlignment.Stretch,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        Margin = margin,
        Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 11,
            Children =
            {
                dot,
                Localized(new TextBlock
                {
                    FontSize = 12.5,
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                }, TextBlock.TextProperty, labelKey),
            },
        },
    };

    /// <summary>
    /// Localizes both the content and the tooltip. The caller moves ModeSceneBtn to column 2 of a
    /// "*,6,*" grid, leaving a 6-wide gap between the two buttons.
    /// </summary>
    private static Button ModeButton(string name, string contentKey, string tipKey) =>
        Localized(Localized(new Button
        {
            Name = name,
            Classes = { "fleck" },
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Height = 34,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        }, ContentControl.ContentProperty, contentKey), ToolTip.TipProperty, tipKey);

    /// <summary>
    /// An empty service provider handed to TExtension.ProvideValue when no XAML context exists.
    /// </summary>
    private sealed class NoServices : IServiceProvider
    {
        /// <summary>
        /// One shared instance serves every Localized call; it holds no state.
        /// </summary>
        public static readonly NoServices Instance = new();
        public object? GetService(Type serviceType) => null;
    }
}
