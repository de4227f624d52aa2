using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Pixelizer.Desktop.Editor;
using Pixelizer.Desktop.I18n;
using SixLabors.ImageSharp.PixelFormats;
using static Pixelizer.Desktop.GenerateView;

namespace Pixelizer.Desktop;

/// <summary>
/// PALETTE LIBRARY screen (HOME's PALETTE card, <c>--palettes</c>). The left column lists
/// <see cref="FleckPalettes.All"/> (built-ins, then the user's own from <see cref="UserPalettes"/>)
/// with + NEW; the right column shows the picked palette in four sections: its swatches, the picked
/// colour's hex, managing it (a built-in can be duplicated as a custom copy, a custom one edited or
/// deleted — DELETE asks SURE? first) and exporting it (copy hex, copy all, a new sprite in that
/// palette). The layout is built in code like GenerateView's.
/// </summary>
public sealed class PaletteLibraryView : UserControl, IFleckTabView
{
    /// <summary>New and EDIT open this dialog over the view; it returns the draft, the view stores it.</summary>
    private readonly PaletteEditorDialog _editor = new();

    private Panel RootPanel = null!;
    private TextBlock CountText = null!;
    private Button NewButton = null!;
    private StackPanel ListHost = null!;
    private Control DetailHost = null!;
    private TextBlock PalNameText = null!;
    private TextBlock PalSubText = null!;
    private Border CustomBadge = null!;
    private WrapPanel SwatchHost = null!;
    private Border ColorSwatch = null!;
    private TextBlock ColorHexText = null!;
    private Button DuplicateButton = null!;
    private Button EditButton = null!;
    private Button DeleteButton = null!;
    private TextBlock ManageHint = null!;
    private Button CopyHexButton = null!;
    private Button CopyAllButton = null!;
    private Button NewSpriteButton = null!;
    private TextBlock StatusText = null!;
    private Border NoiseOverlay = null!;

    private FleckPalette? _selected;
    private int _colorIndex;
    /// <summary>DELETE was pressed once on the selected custom palette; the next press deletes it.</summary>
    private bool _deleteArmed;
    private string _statusKey = "PalStatusPick";
    private object[] _statusArgs = [];

    public PaletteLibraryView()
    {
        InitializeComponent();
        FleckAssets.ApplyNoise(NoiseOverlay);
        // Added after the dock and the noise layer, so the editor dialog draws above both.
        RootPanel.Children.Add(_editor);

        NewButton.Click += async (_, _) => await CreatePalette();
        DuplicateButton.Click += (_, _) => DuplicateSelected();
        EditButton.Click += async (_, _) => await EditSelected();
        DeleteButton.Click += (_, _) => DeleteSelected();
        CopyHexButton.Click += async (_, _) => await CopyHex();
        CopyAllButton.Click += async (_, _) => await CopyAll();
        NewSpriteButton.Click += (_, _) => OpenNewSprite();

        // Counts, badges, the DELETE/SURE? label and the status line are built in code, so a
        // language switch rebuilds them.
        Localizer.Instance.Changed += () =>
        {
            // BuildList runs first, so the list and the detail pane both use the new language
            // before the status line is rendered again.
            BuildList();
            ShowSelected();
            ShowStatus();
        };

        BuildList();
        ShowSelected();
        ShowStatus();
    }

    /// <summary>Palettes saved elsewhere (the sprite editor's SAVE AS NEW / overwrite) show up when the tab comes back.</summary>
    public void OnTabActivated()
    {
        // The stored record may be stale after an edit or delete elsewhere, so it is looked up
        // again by identity; if the palette is gone, Find returns null and the detail pane hides.
        // _colorIndex is kept, which is why the colour reads below are clamped.
        _selected = Find(_selected);
        BuildList();
        ShowSelected();
    }

    // ---------- list ----------

    private void BuildList()
    {
        // The whole list is rebuilt every time, so the active highlight and the count stay in step
        // with FleckPalettes.All.
        ListHost.Children.Clear();
        var all = FleckPalettes.All;
        CountText.Text = Localizer.T("PalCount", all.Count);
        foreach (var palette in all)
        {
            // Compared with SameEntry rather than by reference, because _selected can be an older
            // record of the same custom palette.
            var active = _selected is not null && SameEntry(palette, _selected);
            var captured = palette;

            var strip = new StackPanel { Orientation = Orientation.Horizontal };
            for (var i = 0; i < palette.Colors.Length; i++)
            {
                strip.Children.Add(new Border
                {
                    Width = i == 0 ? 16 : 17,
                    Height = 16,
                    Background = Brush(palette.Colors[i]),
                    [!Border.BorderBrushProperty] = DynamicResource("InkBrush"),
                    BorderThickness = new Thickness(i == 0 ? 0 : 1, 0, 0, 0),
                });
            }

            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 0, 0, 7) };
            header.Children.Add(new TextBlock { Text = palette.Name, FontFamily = ResourceFont("MonoFont"), FontSize = 12, FontWeight = FontWeight.SemiBold });
            header.Children.Add(new TextBlock
            {
                Text = palette.Subtitle,
                FontFamily = ResourceFont("MonoFont"),
                FontSize = 10,
                [!TextBlock.ForegroundProperty] = DynamicResource("MutedBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            if (palette.IsCustom) header.Children.Add(Badge(Localizer.T("PalCustom")));

            var left = new StackPanel
            {
                Children =
                {
                    header,
                    new Border
                    {
                        [!Border.BorderBrushProperty] = DynamicResource("InkBrush"),
                        BorderThickness = new Thickness(1),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Child = strip,
                    },
                },
            };

            var badge = new Border
            {
                [Grid.ColumnProperty] = 1,
                [!Border.BorderBrushProperty] = DynamicResource("InkBrush"),
                BorderThickness = new Thickness(1),
                [!Border.BackgroundProperty] = DynamicResource(active ? "HalftoneGreen" : "PaperBrush"),
                Padding = new Thickness(9, 5),
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = Localizer.T(active ? "PalActive" : "PalView"),
                    FontFamily = ResourceFont("MonoFont"),
                    FontSize = 9,
                    FontWeight = FontWeight.SemiBold,
                },
            };

            var row = new Border
            {
                Padding = new Thickness(20, 12),
                [!Border.BackgroundProperty] = DynamicResource(active ? "PaperHoverBrush" : "PaperBrush"),
                [!Border.BorderBrushProperty] = DynamicResource("DividerBrush"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { left, badge } },
            };
            row.PointerPressed += (_, e) =>
            {
                // Handled so that the press does not travel on to the parent controls.
                e.Handled = true;
                Select(captured);
            };
            ListHost.Children.Add(row);
        }
    }

    private void Select(FleckPalette? palette)
    {
        _selected = palette;
        _colorIndex = 0;
        // Changing palette always disarms DELETE and starts at the first colour.
        _deleteArmed = false;
        BuildList();
        ShowSelected();
        SetStatus(palette is null ? "PalStatusPick" : "PalStatusHelp");
    }

    // ---------- detail ----------

    private void ShowSelected()
    {
        DetailHost.IsVisible = _selected is not null;
        if (_selected is not { } palette) return;

        PalNameText.Text = palette.Name;
        PalSubText.Text = palette.Subtitle;
        CustomBadge.IsVisible = palette.IsCustom;
        ((TextBlock)CustomBadge.Child!).Text = Localizer.T("PalCustom");

        SwatchHost.Children.Clear();
        for (var i = 0; i < palette.Colors.Length; i++)
        {
            // A copy per iteration, because the handler would otherwise capture the single
            // for-loop variable and every swatch would see its final value.
            var index = i;
            var swatch = new Border
            {
                Width = 40,
                Height = 40,
                Margin = new Thickness(0, 0, 6, 6),
                Background = Brush(palette.Colors[i]),
                [!Border.BorderBrushProperty] = DynamicResource("InkBrush"),
                BorderThickness = new Thickness(i == _colorIndex ? 3 : 1),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            swatch.PointerPressed += (_, e) =>
            {
                e.Handled = true;
                _colorIndex = index;
                // Redrawn so that the 3px border moves to the newly picked swatch and the hex
                // updates.
                ShowSelected();
            };
            SwatchHost.Children.Add(swatch);
        }

        // The index can exceed a palette that shrank since it was picked, so it is clamped to the
        // last colour. This assumes at least one colour: empty Colors gives bounds 0 and -1, which
        // Math.Clamp rejects.
        var color = palette.Colors[Math.Clamp(_colorIndex, 0, palette.Colors.Length - 1)];
        ColorSwatch.Background = Brush(color);
        ColorHexText.Text = Hex(color);

        // A built-in palette is read-only: it can only be duplicated; a custom one is edited or
        // deleted in place.
        DuplicateButton.IsVisible = !palette.IsCustom;
        EditButton.IsVisible = palette.IsCustom;
        DeleteButton.IsVisible = palette.IsCustom;
        DeleteButton.Content = Localizer.T(_deleteArmed ? "PalSure" : "PalDelete");
        ManageHint.Text = Localizer.T(palette.IsCustom ? "PalManageHintCustom" : "PalManageHintBuiltin");
    }

    // ---------- manage ----------

    private async Task CreatePalette()
    {
        // A null draft means the dialog was cancelled; nothing is stored.
        var draft = await _editor.ShowAsync(Localizer.T("PalEdNewTitle"), null);
        if (draft is null) return;
        var created = UserPalettes.Add(draft.Name, draft.Subtitle, draft.Colors);
        Select(created);
        // Set after Select, which would otherwise replace it with the help status.
        SetStatus("PalStatusCreated", created.Name);
    }

    private void DuplicateSelected()
    {
        if (_selected is not { } palette) return;
        // The suffix is translated once, when the copy is made; the name does not follow later
        // language switches.
        var created = UserPalettes.Add(palette.Name + Localizer.T("PalCopySuffix"), palette.Subtitle, palette.Colors);
        Select(created);
        SetStatus("PalStatusCreated", created.Name);
    }

    private async Task EditSelected()
    {
        // Only custom palettes have an id; a built-in is never edited.
        if (_selected is not { Id: { } id } palette) return;
        // Opening the editor cancels a pending SURE? so that closing the dialog cannot leave
        // DELETE armed.
        _deleteArmed = false;
        ShowSelected();
        var draft = await _editor.ShowAsync(Localizer.T("PalEdEditTitle"), palette);
        if (draft is null) return;
        var updated = UserPalettes.Update(id, draft.Name, draft.Subtitle, draft.Colors);
        // A null result means the id no longer exists; the selection and status are left as they
        // were.
        if (updated is null) return;
        Select(updated);
        SetStatus("PalStatusUpdated", updated.Name);
    }

    private void DeleteSelected()
    {
        if (_selected is not { Id: { } id } palette) return;
        // The first press only arms and relabels the button; Select disarms it again whenever the
        // selection changes.
        if (!_deleteArmed)
        {
            _deleteArmed = true;
            ShowSelected();
            SetStatus("PalStatusConfirmDelete", palette.Name);
            return;
        }

        UserPalettes.Delete(id);
        // Clearing the selection hides the detail pane. The status is set afterwards because
        // Select writes its own status.
        Select(null);
        SetStatus("PalStatusDeleted", palette.Name);
    }

    // ---------- export ----------

    private async Task CopyHex()
    {
        // Without a clipboard on the top level, the copy is skipped and the status stays as it
        // was.
        if (_selected is not { } palette || TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard) return;
        var hex = Hex(palette.Colors[Math.Clamp(_colorIndex, 0, palette.Colors.Length - 1)]);
        await clipboard.SetTextAsync(hex);
        SetStatus("PalStatusCopied", hex);
    }

    private async Task CopyAll()
    {
        if (_selected is not { } palette || TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard) return;
        // One hex per line in palette order, for example "#FF0800\n#000000".
        await clipboard.SetTextAsync(string.Join("\n", palette.Colors.Select(Hex)));
        SetStatus("PalStatusCopiedAll", palette.Colors.Length, palette.Name);
    }

    /// <summary>A fresh 32×32 sprite (HOME's default size) in the picked palette.</summary>
    private void OpenNewSprite()
    {
        if (_selected is not { } palette) return;
        var doc = new PixelDocument(32, 32);
        // The new document has this single layer and uses the palette's packed colours.
        doc.AddLayer("Pixels");
        ShellWindow.Current?.OpenSpriteEditor(new SpriteEditorView(doc, (palette.Name, palette.Packed()),
            "untitled_sprite", null, null, palette.Id, palette.Subtitle));
    }

    // ---------- status ----------

    private void SetStatus(string key, params object[] args)
    {
        // Key and arguments are kept rather than the text, so ShowStatus can render the line again
        // in a new language.
        _statusKey = key;
        _statusArgs = args;
        ShowStatus();
    }

    private void ShowStatus() => StatusText.Text = Localizer.T(_statusKey, _statusArgs);

    // ---------- helpers ----------

    /// <summary>Custom palettes are the same entry by id (their record changes on edit), built-ins by name.</summary>
    private static bool SameEntry(FleckPalette a, FleckPalette b) =>
        a.Id is not null || b.Id is not null ? a.Id == b.Id : a.Name == b.Name;

    private static FleckPalette? Find(FleckPalette? palette) =>
        palette is null ? null : FleckPalettes.All.FirstOrDefault(p => SameEntry(p, palette));

    /// <summary>
    /// Alpha is dropped: R=255, G=8, B=0 gives "#FF0800".
    /// </summary>
    private static string Hex(Rgba32 c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>
    /// Always opaque; the colour's alpha is ignored here as well.
    /// </summary>
    private static IBrush Brush(Rgba32 c) => new SolidColorBrush(Color.FromRgb(c.R, c.G, c.B));

    private static Border Badge(string text) => new()
    {
        [!Border.BackgroundProperty] = DynamicResource("InkBrush"),
        Padding = new Thickness(5, 1),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock
        {
            Text = text,
            FontFamily = ResourceFont("MonoFont"),
            FontSize = 8.5,
            FontWeight = FontWeight.SemiBold,
            [!TextBlock.ForegroundProperty] = DynamicResource("PaperBrush"),
        },
    };

    // ---------- layout ----------

    private void InitializeComponent()
    {
        this[!ForegroundProperty] = DynamicResource("InkBrush");
        FontFamily = ResourceFont("BodyFont");

        // ---- top bar ----
        var homeButton = Localized(new Button
        {
            Classes = { "fleck" },
            Height = 34,
            FontFamily = ResourceFont("MonoFont"),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
        }, ContentControl.ContentProperty, "PalHome");
        homeButton.Click += (_, _) => ShellWindow.Current?.OpenHome();
        var topBar = new Border
        {
            [DockPanel.DockProperty] = Dock.Top,
            Height = 52,
            [!Border.BorderBrushProperty] = DynamicResource("InkBrush"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(20, 0),
                Children =
                {
                    Localized(new TextBlock
                    {
                        FontFamily = ResourceFont("DisplayFont"),
                        FontSize = 11,
                        VerticalAlignment = VerticalAlignment.Center,
                    }, TextBlock.TextProperty, "PalLibTitle"),
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 2,
                        Orientation = Orientation.Horizontal,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { homeButton },
                    },
                },
            },
        };

        // ---- status line ----
        StatusText = new TextBlock
        {
            Name = "StatusText",
            FontFamily = ResourceFont("MonoFont"),
            FontSize = 11,
            [!TextBlock.ForegroundProperty] = DynamicResource("MutedBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20, 0),
        };
        var statusBar = new Border
        {
            [DockPanel.DockProperty] = Dock.Bottom,
            Height = 42,
            [!Border.BorderBrushProperty] = DynamicResource("InkBrush"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = StatusText,
        };

        // ---- library column ----
        CountText = new TextBlock
        {
            Name = "CountText",
            FontFamily = ResourceFont("MonoFont"),
            FontSize = 10,
            [!TextBlock.ForegroundProperty] = DynamicResource("MutedFaintBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        NewButton = Localized(new Button
        {
            Name = "NewButton",
            Classes = { "fleck", "accent", "shadow2" },
            [Grid.ColumnProperty] = 1,
            Height = 30,
            FontFamily = ResourceFont("MonoFont"),
            FontSize = 10.5,
            FontWeight = FontWeight.SemiBold,
        }, ContentControl.ContentProperty, "PalNew");
        ListHost = new StackPanel { Name = "ListHost" };
        var libraryColumn = new Border
        {
            [DockPanel.DockProperty] = Dock.Left,
            Width = 400,
            [!Border.BorderBrushProperty] = DynamicResource("InkBrush"),
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = new DockPanel
            {
                Children =
                {
                    new Border
                    {
                        [DockPanel.DockProperty] = Dock.Top,
                        Padding = new Thickness(20, 16),
                        [!Border.BorderBrushProperty] = DynamicResource("InkBrush"),
                        BorderThickness = new Thickness(0, 0, 0, 1),
                        Child = new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                            Children =
                            {
                                new StackPanel
                                {
                                    Spacing = 4,
                                    Children =
                                    {
                                        Localized(new TextBlock { FontFamily = ResourceFont("DisplayFont"), FontSize = 12 },
                                            TextBlock.TextProperty, "PalLibrary"),
                                        Localized(new TextBlock
                                        {
                                            FontFamily = ResourceFont("MonoFont"),
                                            FontSize = 10,
                                            [!TextBlock.ForegroundProperty] = DynamicResource("MutedBrush"),
                                        }, TextBlock.TextProperty, "PalLibrarySub"),
                                        CountText,
                                    },
                                },
                                NewButton,
                            },
                        },
                    },
                    new ScrollViewer
                    {
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        Content = ListHost,
                    },
                },
            },
        };

        // ---- palette header ----
        PalNameText = new TextBlock { Name = "PalNameText", FontFamily = ResourceFont("DisplayFont"), FontSize = 16, VerticalAlignment = VerticalAlignment.Center };
        PalSubText = new TextBlock
        {
            Name = "PalSubText",
            FontFamily = ResourceFont("MonoFont"),
            FontSize = 11,
            [!TextBlock.ForegroundProperty] = DynamicResource("MutedBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        CustomBadge = Badge("");
        var paletteSection = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                SectionHeader("PalSecPalette"),
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { PalNameText, PalSubText, CustomBadge } },
            },
        };

        // ---- 01 swatches ----
        SwatchHost = new WrapPanel { Name = "SwatchHost", MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left };
        var swatchSection = new StackPanel
        {
            Spacing = 10,
            Children = { SectionHeader("PalSecSwatches"), SwatchHost, Hint("PalSwatchHint") },
        };

        // ---- 02 color ----
        ColorSwatch = new Border
        {
            Name = "ColorSwatch",
            Width = 64,
            Height = 64,
            [!Border.BorderBrushProperty] = DynamicResource("InkBrush"),
            BorderThickness = new Thickness(1),
            [!Border.BoxShadowProperty] = DynamicResource("FleckShadow3"),
        };
        ColorHexText = new TextBlock { Name = "ColorHexText", FontFamily = ResourceFont("MonoFont"), FontSize = 18, FontWeight = FontWeight.SemiBold };
        var colorSection = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                SectionHeader("PalSecColor"),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 16,
                    Children =
                    {
                        ColorSwatch,
                        new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center, Children = { ColorHexText } },
                    },
                },
            },
        };

        // ---- 03 manage ----
        DuplicateButton = ActionButton("DuplicateButton", "PalDuplicate");
        EditButton = ActionButton("EditButton", "PalEdit");
        DeleteButton = new Button
        {
            Name = "DeleteButton",
            Classes = { "fleck", "danger" },
            Height = 32,
            Padding = new Thickness(14, 0),
            FontFamily = ResourceFont("MonoFont"),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
        };
        ManageHint = new TextBlock
        {
            Name = "ManageHint",
            FontFamily = ResourceFont("MonoFont"),
            FontSize = 10,
            [!TextBlock.ForegroundProperty] = DynamicResource("MutedFaintBrush"),
        };
        var manageSection = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                SectionHeader("PalSecManage"),
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { DuplicateButton, EditButton, DeleteButton } },
                ManageHint,
            },
        };

        // ---- 04 export ----
        CopyHexButton = ActionButton("CopyHexButton", "PalCopyHex");
        CopyAllButton = ActionButton("CopyAllButton", "PalCopyAll");
        NewSpriteButton = ActionButton("NewSpriteButton", "PalNewSprite");
        NewSpriteButton.Classes.Add("accent");
        NewSpriteButton.Classes.Add("shadow3");
        var exportSection = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                SectionHeader("PalSecExport"),
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { CopyHexButton, CopyAllButton, NewSpriteButton } },
            },
        };

        DetailHost = new ScrollViewer
        {
            Name = "DetailHost",
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new StackPanel
            {
                Margin = new Thickness(32, 26),
                Spacing = 30,
                Children = { paletteSection, swatchSection, colorSection, manageSection, exportSection },
            },
        };

        NoiseOverlay = new Border { Name = "NoiseOverlay", IsHitTestVisible = false, Opacity = 0.05 };
        RootPanel = new Panel
        {
            Name = "RootPanel",
            [!Panel.BackgroundProperty] = DynamicResource("PaperBrush"),
            Children =
            {
                new DockPanel { Children = { topBar, statusBar, libraryColumn, DetailHost } },
                NoiseOverlay,
            },
        };
        Content = RootPanel;
    }

    private static Grid SectionHeader(string key) => new()
    {
        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
        Children =
        {
            Localized(new TextBlock
            {
                FontFamily = ResourceFont("MonoFont"),
                FontSize = 10,
                LetterSpacing = 1.8,
                [!TextBlock.ForegroundProperty] = DynamicResource("MutedBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            }, TextBlock.TextProperty, key),
            new Rectangle
            {
                [Grid.ColumnProperty] = 1,
                Height = 1,
                [!Shape.FillProperty] = DynamicResource("InkBrush"),
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            },
        },
    };

    private static TextBlock Hint(string key) => Localized(new TextBlock
    {
        FontFamily = ResourceFont("MonoFont"),
        FontSize = 10,
        [!TextBlock.ForegroundProperty] = DynamicResource("MutedFaintBrush"),
    }, TextBlock.TextProperty, key);

    private static Button ActionButton(string name, string key) => Localized(new Button
    {
        Name = name,
        Classes = { "fleck" },
        Height = 32,
        Padding = new Thickness(14, 0),
        FontFamily = ResourceFont("MonoFont"),
        FontSize = 11,
        FontWeight = FontWeight.SemiBold,
    }, ContentControl.ContentProperty, key);
}
