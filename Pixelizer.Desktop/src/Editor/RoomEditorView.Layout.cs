/*
 * Builds the Room Editor tab's whole visual tree in code instead of markup, then resolves the
 * named controls into the fields below. InitializeComponent runs BuildLayout first. BuildLayout
 * creates one NameScope, fills it while assembling a header, a three-column body (tool rail,
 * canvas area, side panel), a noise overlay and corner ticks, then attaches and completes the
 * scope. Only after that can the named controls be looked up. Each string passed to Named must
 * match the name and control type looked up in InitializeComponent. Fonts are read once from
 * application resources, while brushes are bound dynamically so they follow resource changes.
 */
using Pixelizer.Desktop.I18n;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Pixelizer.Desktop.Editor;

/// <summary>Room Editor tab — a tile-layer GameMaker room (.yy + .yyp): open a
/// room, paint tiles from its tilesets, flip/rotate, undo/redo, save back.</summary>
public partial class RoomEditorView : UserControl, IFleckTabView
{
    // The named controls of the code-built layout (see BuildLayout).
    private Panel RootPanel = null!;
    /// <summary>
    /// Borders and text blocks the layout registers by name. Many text blocks start out holding a
    /// placeholder such as "—".
    /// </summary>
    private Border NoiseOverlay = null!, HeaderBar = null!, EmptyState = null!, WarnBox = null!;
    private TextBlock DocNameText = null!, DocSizeBadge = null!, CornerStamp = null!, ToolNameText = null!,
        CoordsText = null!, StatusText = null!, ZoomText = null!, LayerInfoText = null!, RoomNameText = null!,
        RoomPathText = null!, WarnText = null!, TilesetNameText = null!, TilesetMetaText = null!,
        BrushIndexText = null!, BrushFlagsText = null!;
    /// <summary>
    /// Starts hidden; BuildHeader creates it with IsVisible false.
    /// </summary>
    private ComboBox RoomSelector = null!;
    /// <summary>
    /// All are built with FleckButton, so each carries the "fleck" style class. NewRoomButton
    /// starts disabled.
    /// </summary>
    private Button OpenButton = null!, OpenBigButton = null!, NewRoomButton = null!, UndoButton = null!,
        RedoButton = null!, ExportButton = null!, SaveButton = null!, FlipXBtn = null!, FlipYBtn = null!,
        RotateBtn = null!, AutotileBtn = null!, GridToggleBtn = null!, AddLayerButton = null!;
    /// <summary>
    /// Both panels are created empty by the layout code; nothing here adds children to them.
    /// </summary>
    private StackPanel ToolRailPanel = null!, LayersPanel = null!;
    /// <summary>
    /// Sits underneath EmptyState in the same stage panel, so it is hidden while EmptyState is
    /// visible.
    /// </summary>
    private TilemapCanvas MapCanvas = null!;
    private TilePicker Picker = null!;
    /// <summary>
    /// Shown inside the 56×56 brush swatch, scaled with Uniform stretch and no bitmap smoothing.
    /// </summary>
    private Image BrushImage = null!;

    /// <summary>Builds the layout in code and takes its named controls into the fields above.</summary>
    private void InitializeComponent()
    {
        BuildLayout();
        INameScope s = NameScope.GetNameScope(this)!;
        RootPanel = s.Get<Panel>("RootPanel");
        NoiseOverlay = s.Get<Border>("NoiseOverlay");
        HeaderBar = s.Get<Border>("HeaderBar");
        EmptyState = s.Get<Border>("EmptyState");
        WarnBox = s.Get<Border>("WarnBox");
        DocNameText = s.Get<TextBlock>("DocNameText");
        DocSizeBadge = s.Get<TextBlock>("DocSizeBadge");
        CornerStamp = s.Get<TextBlock>("CornerStamp");
        ToolNameText = s.Get<TextBlock>("ToolNameText");
        CoordsText = s.Get<TextBlock>("CoordsText");
        StatusText = s.Get<TextBlock>("StatusText");
        ZoomText = s.Get<TextBlock>("ZoomText");
        LayerInfoText = s.Get<TextBlock>("LayerInfoText");
        RoomNameText = s.Get<TextBlock>("RoomNameText");
        RoomPathText = s.Get<TextBlock>("RoomPathText");
        WarnText = s.Get<TextBlock>("WarnText");
        TilesetNameText = s.Get<TextBlock>("TilesetNameText");
        TilesetMetaText = s.Get<TextBlock>("TilesetMetaText");
        BrushIndexText = s.Get<TextBlock>("BrushIndexText");
        BrushFlagsText = s.Get<TextBlock>("BrushFlagsText");
        RoomSelector = s.Get<ComboBox>("RoomSelector");
        OpenButton = s.Get<Button>("OpenButton");
        OpenBigButton = s.Get<Button>("OpenBigButton");
        NewRoomButton = s.Get<Button>("NewRoomButton");
        UndoButton = s.Get<Button>("UndoButton");
        RedoButton = s.Get<Button>("RedoButton");
        ExportButton = s.Get<Button>("ExportButton");
        SaveButton = s.Get<Button>("SaveButton");
        FlipXBtn = s.Get<Button>("FlipXBtn");
        FlipYBtn = s.Get<Button>("FlipYBtn");
        RotateBtn = s.Get<Button>("RotateBtn");
        AutotileBtn = s.Get<Button>("AutotileBtn");
        GridToggleBtn = s.Get<Button>("GridToggleBtn");
        AddLayerButton = s.Get<Button>("AddLayerButton");
        ToolRailPanel = s.Get<StackPanel>("ToolRailPanel");
        LayersPanel = s.Get<StackPanel>("LayersPanel");
        MapCanvas = s.Get<TilemapCanvas>("MapCanvas");
        Picker = s.Get<TilePicker>("Picker");
        BrushImage = s.Get<Image>("BrushImage");
    }

    /// <summary>
    /// Assembles the control tree and sets it as Content. Every Named call must run before the
    /// scope is completed at the end of this method, so all builders are called from here.
    /// </summary>
    private void BuildLayout()
    {
        // Holds every registration for this view. It is filled first and attached to the view only
        // once the tree is complete.
        var scope = new NameScope();

        // Bound dynamically on the view itself. Text blocks built with a null brush key inherit
        // this foreground and follow the same resource.
        DynamicResource(this, ForegroundProperty, "InkBrush");
        // Lets the view itself take keyboard focus.
        Focusable = true;
        // Read once as a static resource. If the key cannot be found when this runs, the default
        // font stays in place.
        StaticResource(this, FontFamilyProperty, "BodyFont");

        // A plain Panel stacks its children in the same space, so the dock, the noise overlay and
        // the corner ticks all cover the whole view in add order.
        var rootPanel = Named(scope, new Panel(), "RootPanel");
        DynamicResource(rootPanel, Panel.BackgroundProperty, "PaperBrush");
        Content = rootPanel;

        // The header is docked to the top inside BuildHeader. The body is added last and fills the
        // remaining space through DockPanel's last-child fill.
        var dock = new DockPanel();
        rootPanel.Children.Add(dock);
        // Order matters: the header must be added before the body, or the body would become the
        // filling last child and the header would not sit above it.
        dock.Children.Add(BuildHeader(scope));
        dock.Children.Add(BuildBody(scope));

        // Added after the dock, so it draws over everything. No background is set here, so its
        // appearance has to come from elsewhere.
        var noise = Named(scope, new Border(), "NoiseOverlay");
        // Hit testing is switched off so pointer input passes through the overlay to the canvas
        // and buttons beneath it.
        noise.IsHitTestVisible = false;
        // At 5% opacity the overlay only lightly tints what lies under it.
        noise.Opacity = 0.05;
        rootPanel.Children.Add(noise);

        // Added last, so the ticks draw above even the noise overlay. Their panel also ignores hit
        // testing.
        rootPanel.Children.Add(BuildCornerTicks());

        // The scope is attached before it is completed, and the tree is already fully built at
        // this point. InitializeComponent then reads the scope back from the view.
        NameScope.SetNameScope(this, scope);
        // Completing the scope closes it to further registrations, which is why every builder runs
        // earlier in this method.
        scope.Complete();
    }

    /// <summary>
    /// Builds the 52-pixel top bar with a 1-pixel bottom rule. Its grid uses Auto,*,Auto columns:
    /// the left stack sits in column 0, the star column stays empty as a stretching gap, and the
    /// actions land in column 2, flush right.
    /// </summary>
    private static Border BuildHeader(INameScope scope)
    {
        var header = Named(scope, new Border { Height = 52, BorderThickness = new Thickness(0, 0, 0, 1) }, "HeaderBar");
        DockPanel.SetDock(header, Dock.Top);
        DynamicResource(header, Border.BackgroundProperty, "PaperBrush");
        DynamicResource(header, Border.BorderBrushProperty, "InkBrush");

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(20, 0, 20, 0)
        };
        header.Child = grid;

        var left = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 18,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(left, 0);
        grid.Children.Add(left);

        var title = Text("ROOM", "DisplayFont", 10, "AccentDeepBrush");
        title.LetterSpacing = 1;
        title.VerticalAlignment = VerticalAlignment.Center;
        left.Children.Add(title);

        var docName = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The document name placeholder is followed by a fixed gold ".yy" suffix, so the name text
        // should not include the extension itself.
        docName.Children.Add(Named(scope, Text("—", "MonoFont", 12, "InkMutedBrush"), "DocNameText"));
        docName.Children.Add(Text(".yy", "MonoFont", 12, "GoldBrush"));
        left.Children.Add(docName);

        var sizeBadge = new Border
        {
            BorderThickness = new Thickness(1),
            Padding = new Thickness(7, 3, 7, 3),
            VerticalAlignment = VerticalAlignment.Center
        };
        DynamicResource(sizeBadge, Border.BorderBrushProperty, "DividerBrush");
        // The placeholder stays until other code writes real room dimensions into DocSizeBadge.
        sizeBadge.Child = Named(scope, Text("— × —", "MonoFont", 10, "MutedBrush"), "DocSizeBadge");
        left.Children.Add(sizeBadge);

        // Created hidden, so it takes no space in the left stack until it is made visible.
        var roomSelector = Named(scope, new ComboBox
        {
            MinWidth = 150,
            IsVisible = false,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        }, "RoomSelector");
        // TemplatedControl's FontFamily property is set here because the combo box renders its
        // text through its template.
        StaticResource(roomSelector, TemplatedControl.FontFamilyProperty, "MonoFont");
        left.Children.Add(roomSelector);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        // The header buttons share a height of 34 so they line up with the 52-pixel bar.
        var openButton = Named(scope, FleckButton("OPEN…"), "OpenButton");
        openButton.Height = 34;
        StaticResource(openButton, TemplatedControl.FontFamilyProperty, "MonoFont");
        openButton.FontSize = 11;
        openButton.FontWeight = FontWeight.SemiBold;
        actions.Children.Add(openButton);

        var newRoomButton = Named(scope, FleckButton("＋ROOM"), "NewRoomButton");
        newRoomButton.Height = 34;
        StaticResource(newRoomButton, TemplatedControl.FontFamilyProperty, "MonoFont");
        newRoomButton.FontSize = 11;
        newRoomButton.FontWeight = FontWeight.SemiBold;
        // Starts disabled and stays so until code elsewhere enables it.
        newRoomButton.IsEnabled = false;
        // Unlike the neighbouring buttons, whose tooltips are fixed English strings, this tooltip
        // comes from the localization lookup.
        Localized(newRoomButton, ToolTip.TipProperty, "RoomNewTip");
        actions.Children.Add(newRoomButton);

        // A 1×20 divider drawn between the file actions and the history buttons.
        var separator = new Rectangle
        {
            Width = 1,
            Height = 20,
            VerticalAlignment = VerticalAlignment.Center
        };
        DynamicResource(separator, Shape.FillProperty, "DividerBrush");
        actions.Children.Add(separator);

        // Square 34×34 with zero padding, so the single glyph centres within the button.
        var undoButton = Named(scope, FleckButton("↺"), "UndoButton");
        undoButton.Width = 34;
        undoButton.Height = 34;
        undoButton.Padding = new Thickness(0);
        undoButton.FontSize = 16;
        ToolTip.SetTip(undoButton, "Undo (Ctrl+Z)");
        actions.Children.Add(undoButton);

        var redoButton = Named(scope, FleckButton("↻"), "RedoButton");
        redoButton.Width = 34;
        redoButton.Height = 34;
        redoButton.Padding = new Thickness(0);
        redoButton.FontSize = 16;
        ToolTip.SetTip(redoButton, "Redo (Ctrl+Y)");
        actions.Children.Add(redoButton);

        var exportButton = Named(scope, FleckButton("PNG"), "ExportButton");
        exportButton.Height = 34;
        StaticResource(exportButton, TemplatedControl.FontFamilyProperty, "MonoFont");
        exportButton.FontSize = 11;
        exportButton.FontWeight = FontWeight.SemiBold;
        ToolTip.SetTip(exportButton, "Export room as PNG");
        actions.Children.Add(exportButton);

        var saveButton = Named(scope, FleckButton("SAVE .YY"), "SaveButton");
        // The "accent" and "shadow3" classes act only as style selectors. Their look depends on
        // styles defined outside this layout.
        saveButton.Classes.Add("accent");
        saveButton.Classes.Add("shadow3");
        saveButton.Height = 34;
        saveButton.Padding = new Thickness(15, 0, 15, 0);
        StaticResource(saveButton, TemplatedControl.FontFamilyProperty, "DisplayFont");
        saveButton.FontSize = 10;
        // The 3-pixel right margin leaves room beside the button, likely for a drawn shadow.
        saveButton.Margin = new Thickness(0, 0, 3, 0);
        ToolTip.SetTip(saveButton, "Save tiles back into the GameMaker room (Ctrl+S)");
        actions.Children.Add(saveButton);

        return header;
    }

    /// <summary>
    /// Each builder places its own result with Grid.SetColumn, so the add order here does not
    /// decide position. The rail and the side panel are fixed at 70 and 312 pixels, and the canvas
    /// takes the rest. For example, at 1280 wide the canvas column is 1280 − 70 − 312 = 898.
    /// </summary>
    private static Grid BuildBody(INameScope scope)
    {
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("70,*,312") };
        body.Children.Add(BuildToolRail(scope));
        body.Children.Add(BuildCanvasArea(scope));
        body.Children.Add(BuildSidePanel(scope));
        return body;
    }

    /// <summary>
    /// Builds the 70-pixel left rail with a right-hand rule. It holds the empty ToolRailPanel, then
    /// a 36-pixel divider, then the fixed brush buttons.
    /// </summary>
    private static Border BuildToolRail(INameScope scope)
    {
        var rail = new Border { BorderThickness = new Thickness(0, 0, 1, 0) };
        Grid.SetColumn(rail, 0);
        DynamicResource(rail, Border.BorderBrushProperty, "InkBrush");

        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 16, 0, 16),
            Spacing = 18
        };
        rail.Child = stack;

        // Registered empty. Anything shown in it has to be added later through the ToolRailPanel
        // field.
        stack.Children.Add(Named(scope, new StackPanel { Spacing = 8 }, "ToolRailPanel"));

        var divider = new Rectangle { Width = 36, Height = 1 };
        DynamicResource(divider, Shape.FillProperty, "DividerBrush");
        stack.Children.Add(divider);

        var brushTools = new StackPanel { Spacing = 8 };
        stack.Children.Add(brushTools);

        brushTools.Children.Add(RailButton(scope, "FlipXBtn", "⇄", 15, "Brush flip X (X)"));
        brushTools.Children.Add(RailButton(scope, "FlipYBtn", "⇅", 15, "Brush flip Y (Y)"));
        brushTools.Children.Add(RailButton(scope, "RotateBtn", "⟳", 15, "Brush rotate 90° (R)"));

        // A null tip skips the fixed English tooltip so the localized one set next is the only
        // tooltip.
        var autotileButton = RailButton(scope, "AutotileBtn", "▚", 15, null);
        Localized(autotileButton, ToolTip.TipProperty, "RoomAutotileTip");
        brushTools.Children.Add(autotileButton);

        var gridToggleButton = RailButton(scope, "GridToggleBtn", "#", 14, "Tile grid (H)");
        // This is the one rail button given the "accent" class.
        gridToggleButton.Classes.Add("accent");
        brushTools.Children.Add(gridToggleButton);

        return rail;
    }

    /// <summary>
    /// Builds a two-row grid: a stretching stage over a 38-pixel status bar. Inside the stage,
    /// children overlap in add order, canvas first, then the empty-state cover, then the corner
    /// stamp.
    /// </summary>
    private static Grid BuildCanvasArea(INameScope scope)
    {
        var area = new Grid { RowDefinitions = new RowDefinitions("*,38") };
        Grid.SetColumn(area, 1);

        var stage = new Panel();
        Grid.SetRow(stage, 0);
        area.Children.Add(stage);

        stage.Children.Add(Named(scope, new TilemapCanvas(), "MapCanvas"));

        // Given the paper background, it covers the map canvas completely while visible.
        var emptyState = Named(scope, new Border(), "EmptyState");
        DynamicResource(emptyState, Border.BackgroundProperty, "PaperBrush");
        stage.Children.Add(emptyState);

        var emptyContent = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 18,
            MaxWidth = 420
        };
        emptyState.Child = emptyContent;

        var emptyTitle = Text("ROOM EDITOR", "DisplayFont", 16, "InkBrush");
        emptyTitle.LetterSpacing = 1.5;
        emptyTitle.HorizontalAlignment = HorizontalAlignment.Center;
        emptyContent.Children.Add(emptyTitle);

        // A null text leaves the Text property unset, so the localized binding added next supplies
        // the content.
        var emptyBody = Text(null, "BodyFont", 13.5, "MutedBrush");
        Localized(emptyBody, TextBlock.TextProperty, "RoomEmptyBody");
        emptyBody.TextWrapping = TextWrapping.Wrap;
        emptyBody.TextAlignment = TextAlignment.Center;
        emptyBody.LineHeight = 20;
        emptyContent.Children.Add(emptyBody);

        var openBigButton = Named(scope, FleckButton("OPEN GAMEMAKER PROJECT"), "OpenBigButton");
        openBigButton.Classes.Add("accent");
        openBigButton.Classes.Add("shadow3");
        openBigButton.Height = 42;
        openBigButton.Padding = new Thickness(22, 0, 22, 0);
        StaticResource(openBigButton, TemplatedControl.FontFamilyProperty, "DisplayFont");
        openBigButton.FontSize = 10;
        openBigButton.HorizontalAlignment = HorizontalAlignment.Center;
        emptyContent.Children.Add(openBigButton);

        // Added after EmptyState, so it stays visible above both the cover and the canvas.
        var cornerStamp = Named(scope, Text("FLECK STUDIO / ROOM EDITOR", "DisplayFont", 8, "MutedFaintBrush"), "CornerStamp");
        cornerStamp.LetterSpacing = 1.1;
        cornerStamp.HorizontalAlignment = HorizontalAlignment.Left;
        cornerStamp.VerticalAlignment = VerticalAlignment.Bottom;
        cornerStamp.Margin = new Thickness(22, 0, 0, 14);
        // Hit testing is off so clicks near the bottom-left corner still reach the canvas.
        cornerStamp.IsHitTestVisible = false;
        stage.Children.Add(cornerStamp);

        var statusBar = new Border { BorderThickness = new Thickness(0, 1, 0, 0) };
        Grid.SetRow(statusBar, 1);
        DynamicResource(statusBar, Border.BorderBrushProperty, "InkBrush");
        area.Children.Add(statusBar);

        var statusGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(20, 0, 20, 0)
        };
        statusBar.Child = statusGrid;

        var statusLeft = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 20,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(statusLeft, 0);
        statusGrid.Children.Add(statusLeft);

        var tool = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        statusLeft.Children.Add(tool);

        // A small 9×9 accent swatch placed before the tool name.
        var toolSwatch = new Border { Width = 9, Height = 9, BorderThickness = new Thickness(1) };
        DynamicResource(toolSwatch, Border.BackgroundProperty, "AccentBrush");
        DynamicResource(toolSwatch, Border.BorderBrushProperty, "InkBrush");
        tool.Children.Add(toolSwatch);

        // Starts with the text "STAMP" until other code updates ToolNameText.
        var toolName = Named(scope, Text("STAMP", "MonoFont", 11, "InkBrush"), "ToolNameText");
        toolName.FontWeight = FontWeight.SemiBold;
        tool.Children.Add(toolName);

        // Placeholder coordinates shown before any position has been set.
        statusLeft.Children.Add(Named(scope, StatusLabel("x — · y —", "MutedBrush"), "CoordsText"));
        // Starts empty and takes up almost no width until text is written to it.
        statusLeft.Children.Add(Named(scope, StatusLabel("", "AccentDeepBrush"), "StatusText"));

        var statusRight = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 20,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(statusRight, 2);
        statusGrid.Children.Add(statusRight);

        // The right-hand group is zoom, a "·" separator, then layer info, in that order.
        statusRight.Children.Add(Named(scope, StatusLabel("ZOOM 100%", "MutedBrush"), "ZoomText"));
        statusRight.Children.Add(StatusLabel("·", "MutedBrush"));
        statusRight.Children.Add(Named(scope, StatusLabel("—", "MutedBrush"), "LayerInfoText"));

        return area;
    }

    /// <summary>
    /// Builds the 312-pixel right column as a vertical scroller of four padded sections. The first
    /// three sections get a bottom rule and the last, the layers section, gets none.
    /// </summary>
    private static Border BuildSidePanel(INameScope scope)
    {
        var side = new Border { BorderThickness = new Thickness(1, 0, 0, 0) };
        Grid.SetColumn(side, 2);
        DynamicResource(side, Border.BorderBrushProperty, "InkBrush");

        // Horizontal scrolling is disabled, so sections are measured to the column width and
        // wrapping text wraps instead of widening the panel.
        var scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        side.Child = scroller;

        var sections = new StackPanel();
        scroller.Content = sections;

        sections.Children.Add(Section(BuildRoomSection(scope), true));
        sections.Children.Add(Section(BuildTilesetSection(scope), true));
        sections.Children.Add(Section(BuildBrushSection(scope), true));
        sections.Children.Add(Section(BuildLayersSection(scope), false));

        return side;
    }

    /// <summary>
    /// Builds the room caption, its name and wrapping path, and a gold-bordered warning box that
    /// starts hidden.
    /// </summary>
    private static StackPanel BuildRoomSection(INameScope scope)
    {
        var room = new StackPanel();

        var caption = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(0, 0, 0, 12)
        };
        caption.Children.Add(Caption("ROOM"));
        room.Children.Add(caption);

        // A null brush key leaves the foreground unbound, so the name inherits the view's
        // InkBrush.
        var roomName = Named(scope, Text("—", "MonoFont", 14, null), "RoomNameText");
        roomName.FontWeight = FontWeight.SemiBold;
        room.Children.Add(roomName);

        var roomPath = Named(scope, Text("", "MonoFont", 9.5, "GoldBrush"), "RoomPathText");
        roomPath.TextWrapping = TextWrapping.Wrap;
        roomPath.Margin = new Thickness(0, 4, 0, 0);
        room.Children.Add(roomPath);

        // Hidden by default, so its top margin and border only appear once the box is made
        // visible.
        var warnBox = Named(scope, new Border
        {
            IsVisible = false,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(9, 7, 9, 7),
            Margin = new Thickness(0, 10, 0, 0)
        }, "WarnBox");
        DynamicResource(warnBox, Border.BackgroundProperty, "SurfaceSunkenBrush");
        DynamicResource(warnBox, Border.BorderBrushProperty, "GoldBrush");
        room.Children.Add(warnBox);

        var warnText = Named(scope, Text(null, "MonoFont", 10, "GoldBrush"), "WarnText");
        warnText.TextWrapping = TextWrapping.Wrap;
        warnText.LineHeight = 15;
        warnBox.Child = warnText;

        return room;
    }

    /// <summary>
    /// Builds a header row with the caption on the left and the tileset name on the right. Below it
    /// sits the tile picker in a framed scroller, then a metadata line.
    /// </summary>
    private static StackPanel BuildTilesetSection(INameScope scope)
    {
        var tileset = new StackPanel();

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 12)
        };
        tileset.Children.Add(header);

        var caption = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        caption.Children.Add(Caption("TILESET"));
        header.Children.Add(caption);

        var tilesetName = Named(scope, Text("—", "MonoFont", 9.5, "GoldBrush"), "TilesetNameText");
        Grid.SetColumn(tilesetName, 1);
        header.Children.Add(tilesetName);

        // MaxHeight 300 caps the frame. A taller picker scrolls vertically inside it instead of
        // pushing the sections below further down.
        var pickerFrame = new Border { BorderThickness = new Thickness(1), MaxHeight = 300 };
        DynamicResource(pickerFrame, Border.BorderBrushProperty, "InkBrush");
        DynamicResource(pickerFrame, Border.BackgroundProperty, "SurfaceSunkenBrush");
        pickerFrame.Child = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = Named(scope, new TilePicker(), "Picker")
        };
        tileset.Children.Add(pickerFrame);

        var meta = Named(scope, Text("", "MonoFont", 9.5, "MutedBrush"), "TilesetMetaText");
        meta.Margin = new Thickness(0, 7, 0, 0);
        tileset.Children.Add(meta);

        return tileset;
    }

    /// <summary>
    /// Builds the brush preview: a 56×56 swatch beside two lines of text for the tile index and the
    /// flip state.
    /// </summary>
    private static StackPanel BuildBrushSection(INameScope scope)
    {
        var brush = new StackPanel();

        var caption = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(0, 0, 0, 13)
        };
        caption.Children.Add(Caption("BRUSH"));
        brush.Children.Add(caption);

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        brush.Children.Add(row);

        var swatch = new Border { Width = 56, Height = 56, BorderThickness = new Thickness(1) };
        DynamicResource(swatch, Border.BorderBrushProperty, "InkBrush");
        DynamicResource(swatch, Border.BackgroundProperty, "SurfaceSunkenBrush");
        DynamicResource(swatch, Border.BoxShadowProperty, "FleckShadow3");
        row.Children.Add(swatch);

        var brushImage = Named(scope, new Image { Stretch = Stretch.Uniform }, "BrushImage");
        // Interpolation is off so small tiles scaled up in the swatch keep hard pixel edges
        // instead of blurring.
        RenderOptions.SetBitmapInterpolationMode(brushImage, BitmapInterpolationMode.None);
        swatch.Child = brushImage;

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 5 };
        row.Children.Add(info);

        // Shows the placeholder "tile #0" and, below it, "no flip" until other code writes brush
        // details.
        var brushIndex = Named(scope, Text("tile #0", "MonoFont", 15, null), "BrushIndexText");
        brushIndex.FontWeight = FontWeight.SemiBold;
        info.Children.Add(brushIndex);

        info.Children.Add(Named(scope, Text("no flip", "MonoFont", 10.5, "MutedBrush"), "BrushFlagsText"));

        return brush;
    }

    /// <summary>
    /// Builds the layers caption with a 22×22 "+" button, a framed empty LayersPanel, and a
    /// localized hint below.
    /// </summary>
    private static StackPanel BuildLayersSection(INameScope scope)
    {
        var layers = new StackPanel();

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 13)
        };
        layers.Children.Add(header);

        var caption = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        caption.Children.Add(Caption("TILE LAYERS"));
        header.Children.Add(caption);

        var addLayerButton = Named(scope, FleckButton("+"), "AddLayerButton");
        Grid.SetColumn(addLayerButton, 1);
        addLayerButton.Width = 22;
        addLayerButton.Height = 22;
        addLayerButton.Padding = new Thickness(0);
        addLayerButton.FontSize = 14;
        Localized(addLayerButton, ToolTip.TipProperty, "RoomAddLayerTip");
        header.Children.Add(addLayerButton);

        var layersFrame = new Border { BorderThickness = new Thickness(1) };
        DynamicResource(layersFrame, Border.BorderBrushProperty, "InkBrush");
        // The frame draws a border around an empty panel until layer rows are added through the
        // LayersPanel field.
        layersFrame.Child = Named(scope, new StackPanel(), "LayersPanel");
        layers.Children.Add(layersFrame);

        var hint = Text(null, "MonoFont", 11, "GoldBrush");
        Localized(hint, TextBlock.TextProperty, "RoomLayersHint");
        hint.TextWrapping = TextWrapping.Wrap;
        hint.LineHeight = 16.5;
        hint.Margin = new Thickness(0, 16, 0, 0);
        layers.Children.Add(hint);

        return layers;
    }

    /// <summary>
    /// Builds eight rectangles, two per corner: a 9×1 bar and a 1×9 bar aligned to the same corner,
    /// which together form an L-shaped mark.
    /// </summary>
    private static Panel BuildCornerTicks()
    {
        var ticks = new Panel { IsHitTestVisible = false };
        var corners = new[]
        {
            (HorizontalAlignment.Left, VerticalAlignment.Top),
            (HorizontalAlignment.Right, VerticalAlignment.Top),
            (HorizontalAlignment.Left, VerticalAlignment.Bottom),
            (HorizontalAlignment.Right, VerticalAlignment.Bottom)
        };
        foreach (var (horizontal, vertical) in corners)
        {
            ticks.Children.Add(Tick(9, 1, horizontal, vertical));
            ticks.Children.Add(Tick(1, 9, horizontal, vertical));
        }
        return ticks;
    }

    /// <summary>
    /// Size and alignment alone place each tick. No margin is set, so ticks sit flush against the
    /// edges of the view.
    /// </summary>
    private static Rectangle Tick(double width, double height, HorizontalAlignment horizontal, VerticalAlignment vertical)
    {
        var tick = new Rectangle
        {
            Width = width,
            Height = height,
            HorizontalAlignment = horizontal,
            VerticalAlignment = vertical
        };
        DynamicResource(tick, Shape.FillProperty, "InkBrush");
        return tick;
    }

    /// <summary>
    /// Wraps content in 20/18 padding. When divider is true, only a 1-pixel bottom border is drawn.
    /// </summary>
    private static Border Section(Control content, bool divider)
    {
        var section = new Border { Padding = new Thickness(20, 18, 20, 18), Child = content };
        if (divider)
        {
            DynamicResource(section, Border.BorderBrushProperty, "InkBrush");
            section.BorderThickness = new Thickness(0, 0, 0, 1);
        }
        return section;
    }

    private static TextBlock Caption(string text)
    {
        var caption = Text(text, "MonoFont", 9.5, "MutedBrush");
        caption.LetterSpacing = 1.5;
        return caption;
    }

    /// <summary>
    /// Builds a text block in the 11-point monospaced font, vertically centred so it lines up in
    /// the 38-pixel status bar.
    /// </summary>
    private static TextBlock StatusLabel(string text, string brushKey)
    {
        var status = Text(text, "MonoFont", 11, brushKey);
        status.VerticalAlignment = VerticalAlignment.Center;
        return status;
    }

    /// <summary>
    /// The shared text factory. A null text leaves Text unset for a later binding, and a null brush
    /// key leaves Foreground to be inherited.
    /// </summary>
    private static TextBlock Text(string? text, string fontKey, double fontSize, string? brushKey)
    {
        var block = new TextBlock();
        if (text != null)
            block.Text = text;
        StaticResource(block, TextBlock.FontFamilyProperty, fontKey);
        block.FontSize = fontSize;
        if (brushKey != null)
            DynamicResource(block, TextBlock.ForegroundProperty, brushKey);
        return block;
    }

    /// <summary>
    /// Every button built here carries the "fleck" class, which styles can select on.
    /// </summary>
    private static Button FleckButton(object content)
    {
        var button = new Button { Content = content };
        button.Classes.Add("fleck");
        return button;
    }

    /// <summary>
    /// Builds a 40×40 named rail button with a bold monospaced glyph and zero padding. The tooltip
    /// is set only when a tip is given.
    /// </summary>
    private static Button RailButton(INameScope scope, string name, string glyph, double fontSize, string? tip)
    {
        var button = Named(scope, FleckButton(glyph), name);
        button.Width = 40;
        button.Height = 40;
        button.Padding = new Thickness(0);
        StaticResource(button, TemplatedControl.FontFamilyProperty, "MonoFont");
        button.FontSize = fontSize;
        button.FontWeight = FontWeight.Bold;
        if (tip != null)
            ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>
    /// Sets the control's Name and registers it in the scope. Registering one name for two
    /// different elements throws, so each name must be unique within the view.
    /// </summary>
    private static T Named<T>(INameScope scope, T element, string name) where T : StyledElement
    {
        element.Name = name;
        scope.Register(name, element);
        return element;
    }

    private static void DynamicResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // The dynamic resource binding looks up the key in the target's resource tree. Unlike
        // StaticResource, it updates when the resource changes.
        target.Bind(property, new DynamicResourceExtension(key));
    }

    private static void StaticResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // This is a single lookup at build time. Without a current application or a matching key,
        // the property is left unchanged and no error is raised.
        if (Application.Current is { } app && app.TryFindResource(key, out var value))
            target.SetValue(property, value);
    }

    private static void Localized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // The extension is called directly with a null service provider. What it returns decides
        // the path: a binding is attached, and any other value is set once.
        object value = new TExtension(key).ProvideValue(null!);
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
