/*
 * Builds the home screen as Avalonia controls created in code: a projects list, a row of create
 * cards, a grid of recent files and a row of plugin tiles. BuildAll clears and refills all four
 * host panels, and it runs again whenever the localizer or the theme raises Changed, so texts and
 * brushes are read at build time. OnTabActivated rebuilds only the projects and recent sections.
 * Clicks carry action strings or entries to handlers that call the shell window to open editors.
 * Opening a file goes by extension and kind to the tile map editor, the document loader, the
 * animation importer or ImageSharp image import, and three overlay dialogs are awaited for user
 * choices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Pixelizer.Core;
using Pixelizer.Desktop.Editor;
using Pixelizer.Desktop.I18n;
using Pixelizer.Desktop.Projects;
using Pixelizer.Desktop.Theming;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using Image = Avalonia.Controls.Image;
using Rectangle = Avalonia.Controls.Shapes.Rectangle;
using Rgba = SixLabors.ImageSharp.PixelFormats.Rgba32;

namespace Pixelizer.Desktop;

// Главный экран: проекты, область создания, Recent, быстрый доступ к плагинам.
public partial class HomeView : UserControl, IFleckTabView
{
    /// <summary>
    /// Each create card has a title key, a description key, an icon name, an accent flag and the
    /// action string passed to OnCreate. Only the first entry is accent-styled, so it becomes the
    /// hero card.
    /// </summary>
    private static readonly (string Title, string Desc, string Icon, bool Accent, string Action)[] Creates =
    {
        ("CreateFileTitle", "CreateFileDesc", "pencil", true, "sprite"),
        ("CreateTilesetTitle", "CreateTilesetDesc", "grid", false, "tileset"),
        ("CreateTilemapTitle", "CreateTilemapDesc", "map", false, "tilemap"),
        ("CreateOpenTitle", "CreateOpenDesc", "photo", false, "open"),
    };
    /// <summary>
    /// OpenPngInEditor compares the longer side with this value. A 300×200 image has 300 &gt; 256,
    /// so the large-image dialog is shown; a 256×256 image opens directly.
    /// </summary>
    private const int PixelArtMaxSide = 256;   // больше — спросим, как открыть
    /// <summary>
    /// OpenImageDocument shrinks any image whose longer side is above this, keeping the aspect
    /// ratio: 2048×1024 becomes 1024×512.
    /// </summary>
    private const int EditorMaxSide = 1024;

    /// <summary>
    /// Plugin titles are shown as written, while Desc is a localization key. The "soon" action
    /// draws the tile muted and has no case in OnPlugin, so clicking it shows the in-development
    /// toast.
    /// </summary>
    private static readonly (string Title, string Desc, string Icon, string Action)[] Plugins =
    {
        ("GAME MAKER", "PluginGameMakerDesc", "map", "gamemaker"),
        ("PIXELIZE", "PluginPixelizeDesc", "photo", "pixelize"),
        ("AI GEN", "PluginAiGenDesc", "spark", "aigen"),
        ("PALETTE", "PluginPaletteDesc", "chips", "palette"),
        ("3D TEXTURE", "PluginTextureDesc", "cube", "soon"),
    };

    /// <summary>
    /// These are properties rather than cached fields, so each rebuild after a theme change reads
    /// the current brushes.
    /// </summary>
    private static IBrush Ink => FleckTheme.InkBrush;
    private static IBrush Cream => FleckTheme.PaperBrush;
    private static IBrush Muted => FleckTheme.MutedBrush;
    private static IBrush Faint => FleckTheme.MutedFaintBrush;
    private static IBrush IconBg => FleckTheme.SurfaceSunkenBrush;
    private static IBrush Body => FleckTheme.InkMutedBrush;
    private static IBrush HeroDesc => FleckTheme.AccentDeepBrush;
    private static IBrush ThumbBg => FleckTheme.SurfaceSunkenBrush;
    /// <summary>
    /// Can be null. Every navigation call uses ?., so a click does nothing when there is no current
    /// shell window.
    /// </summary>
    private static ShellWindow? Shell => ShellWindow.Current;
    private const string ImportedPaletteName = "Imported";

    /// <summary>
    /// Fonts are read from the application resources once, at construction, and are not read again
    /// on a theme rebuild.
    /// </summary>
    private readonly FontFamily _display = (FontFamily)Application.Current!.Resources["DisplayFont"]!;
    private readonly FontFamily _mono = (FontFamily)Application.Current!.Resources["MonoFont"]!;
    /// <summary>
    /// Hides the toast 2.2 seconds after a non-sticky ShowToast. The Tick handler stops the timer,
    /// so it fires only once per start.
    /// </summary>
    private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(2.2) };
    /// <summary>
    /// The three dialogs are added to RootPanel in the constructor and used through their awaited
    /// ShowAsync calls.
    /// </summary>
    private readonly NewCanvasDialog _newCanvas = new();
    private readonly NewProjectDialog _newProject = new();
    private readonly LargeImageDialog _largeImage = new();
    // The recent cards' thumbnails, disposed when the cards are rebuilt.
    private readonly List<Bitmap> _thumbs = new();

    public HomeView()
    {
        // Must run first: it creates the named controls (NoiseOverlay, RootPanel, Toast and the
        // host panels) that the next lines and BuildAll use.
        InitializeComponent();
        FleckAssets.ApplyNoise(NoiseOverlay);
        RootPanel.Children.Add(_newCanvas);
        RootPanel.Children.Add(_newProject);
        RootPanel.Children.Add(_largeImage);
        _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); Toast.IsVisible = false; };
        BuildAll();
        // A language or theme switch rebuilds every section, so labels and brushes follow the
        // change.
        Localizer.Instance.Changed += BuildAll;
        FleckTheme.Changed += BuildAll;
    }

    /// <summary>
    /// Each builder clears its own host before adding controls, so BuildAll can run any number of
    /// times without duplicating cards.
    /// </summary>
    private void BuildAll()
    {
        BuildProjects();
        BuildCreate();
        BuildRecent();
        BuildPlugins();
    }

    // ---------- Projects: управляемые папки-проекты ----------

    private int _recentVisibleRows = 1;
    /// <summary>
    /// Both counters keep their value across rebuilds. _recentVisibleRows counts rows of three
    /// recent cards and _projectVisibleRows counts project rows.
    /// </summary>
    private int _projectVisibleRows = 4;  // сколько проектов показано; «+» раскрывает ещё 4

    /// <summary>
    /// Fills ProjectsHost with the new/open buttons, then up to _projectVisibleRows entries from
    /// ProjectMru, then an expand row if entries are left over.
    /// </summary>
    private void BuildProjects()
    {
        ProjectsHost.Children.Clear();
        var list = ProjectMru.List();
        ProjectsMeta.Text = list.Count == 0 ? Localizer.T("PrNoRecent") : Localizer.T("PrRecentCount", list.Count);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 0, 0, 16) };  // отступ перед списком проектов
        actions.Children.Add(ActionButton(Localizer.T("PrNewProject"), true, NewProject));
        actions.Children.Add(ActionButton(Localizer.T("PrOpenProject"), false, OpenProjectFolder));
        ProjectsHost.Children.Add(actions);

        // With no projects, a 110-high placeholder replaces the list and no expand row is added.
        if (list.Count == 0)
        {
            ProjectsHost.Children.Add(EmptyBox("PrRecentEmpty", 110));
            return;
        }

        // Example: with 6 projects and the counter at 4, rows 0–3 are shown with an expand row.
        // One click raises the counter to 8, min(8, 6) = 6, and the expand row disappears.
        var visible = Math.Min(_projectVisibleRows, list.Count);
        var col = new StackPanel();
        // The last row gets no bottom divider because the surrounding Border already draws the
        // outer edge.
        for (int i = 0; i < visible; i++) col.Children.Add(BuildProjectRow(list[i], i < visible - 1));
        ProjectsHost.Children.Add(new Border { BorderBrush = Ink, BorderThickness = new Thickness(1), Child = col });

        if (visible < list.Count)
            ProjectsHost.Children.Add(ExpandRow(() => { _projectVisibleRows += 4; BuildProjects(); }));
    }

    /// <summary>
    /// One clickable row: name, a badge when this is the open project, the folder path, and the
    /// file count on the right.
    /// </summary>
    private Control BuildProjectRow(ProjectMruEntry e, bool divider)
    {
        var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        title.Children.Add(new TextBlock { Text = e.Name, FontFamily = _mono, FontSize = 13, FontWeight = FontWeight.SemiBold });
        var current = ProjectManager.Current;
        // The badge compares normalized paths, so different spellings of the same folder still
        // match the current project.
        if (current is not null && PathEquals(current.Dir, e.Dir))
            title.Children.Add(new Border
            {
                Background = Ink,
                Padding = new Thickness(6, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = Localizer.T("HomeProjectOpen"), FontFamily = _mono, FontSize = 8.5, FontWeight = FontWeight.SemiBold, LetterSpacing = 0.7, Foreground = Cream },
            });
        var left = new StackPanel { Spacing = 4 };
        left.Children.Add(title);
        left.Children.Add(new TextBlock { Text = e.Dir, FontFamily = _mono, FontSize = 10, Foreground = Faint, TextTrimming = TextTrimming.CharacterEllipsis });
        var count = new TextBlock
        {
            Text = Localizer.T("PrFileCount", e.FileCount),
            FontFamily = _mono,
            FontSize = 10.5,
            Foreground = Muted,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        g.Children.Add(left);
        Grid.SetColumn(count, 1); g.Children.Add(count);

        var row = new Border
        {
            Padding = new Thickness(16, 13),
            BorderBrush = FleckTheme.DividerBrush,
            BorderThickness = new Thickness(0, 0, 0, divider ? 1 : 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = g,
        };
        row.Classes.Add("projrow");
        ToolTip.SetTip(row, e.Dir);
        var captured = e;
        // The press is marked handled so it does not bubble further. OpenProjectDir only switches
        // view when this project is already open.
        row.PointerPressed += (_, ev) => { ev.Handled = true; OpenProjectDir(captured.Dir); };
        return row;
    }

    // ---------- Create ----------

    private void BuildCreate()
    {
        CreateHost.Children.Clear();
        // For four cards this gives "*,16,*,16,*,16,*": equal star columns with 16-pixel gutters,
        // so card i goes in column i*2.
        CreateHost.ColumnDefinitions = new ColumnDefinitions(string.Join(",16,", Enumerable.Repeat("*", Creates.Length)));
        for (int i = 0; i < Creates.Length; i++)
        {
            var (tKey, dKey, icon, hero, action) = Creates[i];
            var title = Localizer.T(tKey);
            var desc = Localizer.T(dKey);
            var icoBox = new Border
            {
                Width = 40,
                Height = 40,
                BorderBrush = Ink,
                BorderThickness = new Thickness(1),
                Background = hero ? Cream : IconBg,
                Margin = new Thickness(0, 0, 0, 16),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = MakeIcon(icon, 22),
            };
            var body = new StackPanel();
            body.Children.Add(icoBox);
            body.Children.Add(new TextBlock { Text = title, FontSize = 14.5, FontWeight = FontWeight.Bold, Margin = new Thickness(0, 0, 0, 4) });
            body.Children.Add(new TextBlock { Text = desc, FontFamily = _mono, FontSize = 10.5, Foreground = hero ? HeroDesc : Muted });

            var btn = new Button { Padding = new Thickness(16), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Content = body };
            btn.Classes.Add("fleck");
            btn.Classes.Add("homecard");
            // Only the hero card gets the accent class, which matches its cream icon box and
            // accent description colour.
            if (hero) btn.Classes.Add("accent");
            var captured = action;
            // The loop variable is copied so each click handler keeps its own action.
            btn.Click += (_, _) => OnCreate(captured);
            Grid.SetColumn(btn, i * 2);
            CreateHost.Children.Add(btn);
        }
    }

    // ---------- Recent ----------

    private const int RecentColumns = 3;

    // Показываем целые строки карточек; «+» добавляет ещё одну строку.
    private void BuildRecent()
    {
        // The old thumbnails are disposed before new cards load new ones, so bitmaps do not pile
        // up across rebuilds.
        RecentHost.Children.Clear();
        foreach (var thumb in _thumbs) thumb.Dispose();
        _thumbs.Clear();
        // Definitions are reset so the empty state sits in a single cell with no leftover rows or
        // columns.
        RecentHost.ColumnDefinitions = new ColumnDefinitions();
        RecentHost.RowDefinitions = new RowDefinitions();
        var list = RecentProjects.List();
        RecentMeta.Text = list.Count == 0 ? Localizer.T("RecentNoFiles") : Localizer.T("RecentCount", list.Count);

        if (list.Count == 0)
        {
            RecentHost.Children.Add(BuildRecentEmptyState());
            return;
        }

        // Rounds up: 7 recent files give (7 + 2) / 3 = 3 rows. With the counter at 1, this shows 1
        // row of 3 cards and hasMore is true.
        var totalRows = (list.Count + RecentColumns - 1) / RecentColumns;
        var rowsToShow = Math.Min(_recentVisibleRows, totalRows);
        var visible = Math.Min(list.Count, rowsToShow * RecentColumns);
        var hasMore = visible < list.Count;

        RecentHost.ColumnDefinitions = new ColumnDefinitions("*,18,*,18,*");
        // Two shown rows give "Auto,18,Auto". With more files waiting, ",18,Auto" adds a gutter
        // and a row for the expand control.
        var rows = string.Join(",18,", Enumerable.Repeat("Auto", rowsToShow));
        if (hasMore) rows += ",18,Auto";
        RecentHost.RowDefinitions = new RowDefinitions(rows);

        for (int i = 0; i < visible; i++)
        {
            var card = BuildRecentCard(list[i]);
            // Even columns and rows hold cards and odd ones are the 18-pixel gutters. Card 4 lands
            // in column (4 % 3) * 2 = 2 and row (4 / 3) * 2 = 2.
            Grid.SetColumn(card, i % RecentColumns * 2);
            Grid.SetRow(card, i / RecentColumns * 2);
            RecentHost.Children.Add(card);
        }

        if (hasMore)
        {
            var expand = ExpandRow(() => { _recentVisibleRows++; BuildRecent(); });
            // The expand row goes right after the last card row and spans all five columns.
            Grid.SetRow(expand, rowsToShow * 2);
            Grid.SetColumn(expand, 0);
            Grid.SetColumnSpan(expand, RecentHost.ColumnDefinitions.Count);
            RecentHost.Children.Add(expand);
        }
    }

    /// <summary>
    /// A "+" button between two divider lines. The callback raises a counter and rebuilds its
    /// section.
    /// </summary>
    private Control ExpandRow(Action onExpand)
    {
        var line = FleckTheme.DividerBrush;
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*"), Margin = new Thickness(0, 6, 0, 0) };
        row.Children.Add(new Rectangle { Height = 1, Fill = line, VerticalAlignment = VerticalAlignment.Center });
        var btn = new Button { Padding = new Thickness(14, 5), Content = new TextBlock { Text = "+", FontFamily = _display, FontSize = 13 } };
        btn.Classes.Add("fleck");
        btn.Click += (_, _) => onExpand();
        Grid.SetColumn(btn, 1);
        row.Children.Add(btn);
        var line2 = new Rectangle { Height = 1, Fill = line, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(line2, 2);
        row.Children.Add(line2);
        return row;
    }

    private Control BuildRecentEmptyState()
    {
        var state = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 9,
        };
        state.Children.Add(new TextBlock
        {
            Text = Localizer.T("RecentEmptyTitle"),
            FontFamily = _display,
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        state.Children.Add(new TextBlock
        {
            Text = Localizer.T("RecentEmptyBody"),
            FontFamily = _mono,
            FontSize = 11,
            Foreground = Muted,
            HorizontalAlignment = HorizontalAlignment.Center,
        });

        return new Border
        {
            Height = 168,
            BorderBrush = FleckTheme.DividerBrush,
            BorderThickness = new Thickness(1),
            Background = IconBg,
            Child = state,
        };
    }

    /// <summary>
    /// A bordered box of the given height with one centred, wrapped, localized line.
    /// </summary>
    private Control EmptyBox(string bodyKey, double height)
    {
        var box = new Border { Height = height, BorderBrush = FleckTheme.DividerBrush, BorderThickness = new Thickness(1), Background = IconBg };
        var h = new TextBlock { Text = Localizer.T(bodyKey), FontFamily = _mono, FontSize = 11, Foreground = Muted, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(16, 0) };
        box.Child = h;
        return box;
    }

    private Button ActionButton(string text, bool accent, Action onClick)
    {
        // Not focusable, so clicking it does not move keyboard focus away from the view.
        var b = new Button { Height = 38, Padding = new Thickness(20, 0), Focusable = false, Content = new TextBlock { Text = text, FontFamily = _mono, FontSize = 11.5, FontWeight = FontWeight.SemiBold } };
        b.Classes.Add("fleck");
        if (accent) { b.Classes.Add("accent"); b.Classes.Add("shadow2"); }
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// A clickable card: the thumbnail with a kind chip over its corner, the name and size, and the
    /// time since the last edit.
    /// </summary>
    private Control BuildRecentCard(RecentProject r)
    {

        // Превью — пиксельный арт без сглаживания.
        var image = new Image { Stretch = Stretch.Uniform };
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.None);
        // If the thumbnail cannot be loaded, the card shows no image. A loaded bitmap is kept in
        // _thumbs so the next BuildRecent can dispose it.
        try { var bitmap = new Bitmap(r.ThumbPath); _thumbs.Add(bitmap); image.Source = bitmap; } catch { }
        var kindChip = new Border
        {
            Background = Ink,
            Padding = new Thickness(6, 3),
            Margin = new Thickness(8),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock { Text = r.Kind.ToUpperInvariant(), FontFamily = _mono, FontSize = 8.5, FontWeight = FontWeight.SemiBold, LetterSpacing = 0.7, Foreground = Cream },
        };
        var thumb = new Border
        {
            Height = 200,
            Background = ThumbBg,
            BorderBrush = Ink,
            BorderThickness = new Thickness(0, 0, 0, 1),
            ClipToBounds = true,
            Child = new Panel { Children = { image, kindChip } },
        };

        // A square 32×32 entry shows "32²"; a 48×32 entry shows "48×32".
        var size = r.Width == r.Height ? $"{r.Width}²" : $"{r.Width}×{r.Height}";
        var nameRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(13, 11, 13, 0) };
        nameRow.Children.Add(new TextBlock { Text = r.Name, FontFamily = _mono, FontSize = 12.5, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        var sizeTb = new TextBlock { Text = size, FontFamily = _mono, FontSize = 10, Foreground = Muted, VerticalAlignment = VerticalAlignment.Bottom };
        Grid.SetColumn(sizeTb, 1); nameRow.Children.Add(sizeTb);

        var col = new StackPanel();
        col.Children.Add(thumb);
        col.Children.Add(nameRow);
        col.Children.Add(new TextBlock { Text = Localizer.T("RecentEdited", Ago(r.UpdatedUtc)), FontFamily = _mono, FontSize = 10, Foreground = Faint, Margin = new Thickness(13, 2, 13, 11) });

        var card = new Button { Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Content = col };
        card.Classes.Add("fleck");
        card.Classes.Add("recentcard");
        var captured = r;
        card.Click += (_, _) => OnRecent(captured);
        return card;
    }

    // ---------- Plugins (quick access) ----------

    private void BuildPlugins()
    {
        PluginHost.Children.Clear();
        for (int i = 0; i < Plugins.Length; i++)
        {
            var (name, dKey, icon, action) = Plugins[i];
            var desc = Localizer.T(dKey);
            // A tile is marked unavailable only by its action string, not by a separate flag.
            var soon = action == "soon";
            var icoBox = new Border
            {
                Width = 40,
                Height = 40,
                BorderBrush = Ink,
                BorderThickness = new Thickness(1),
                Background = Cream,
                Child = MakeIcon(icon, 24),
            };
            var body = new StackPanel();
            var headRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 0, 0, 16) };
            headRow.Children.Add(icoBox);
            body.Children.Add(headRow);
            body.Children.Add(new TextBlock { Text = name, FontFamily = _display, FontSize = 12, LetterSpacing = 0.5, Margin = new Thickness(0, 0, 0, 9) });
            body.Children.Add(new TextBlock { Text = desc, FontSize = 12, LineHeight = 18, Foreground = Body, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) });
            body.Children.Add(new TextBlock { Text = Localizer.T(soon ? "HomeSoon" : "HomeOpen"), FontFamily = _mono, FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = soon ? Muted : Ink });

            var cell = new Border
            {
                Padding = new Thickness(20),
                BorderBrush = Ink,
                BorderThickness = new Thickness(i > 0 ? 1 : 0, 0, 0, 0),  // сепараторы между колонками
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = body,
            };
            cell.Classes.Add("plugincol");
            var capturedAction = action;
            var capturedName = name;
            // Copies of the action and name are captured so each column opens its own plugin.
            cell.PointerPressed += (_, ev) => { ev.Handled = true; OnPlugin(capturedAction, capturedName); };
            Grid.SetColumn(cell, i);
            PluginHost.Children.Add(cell);
        }
    }

    private static Image MakeIcon(string name, double size)
    {
        var img = new Image
        {
            Width = size,
            Height = size,
            Source = FleckAssets.ToBitmap(HomeArt.Icon(name)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Nearest-neighbour scaling keeps the pixel-art icons sharp at 22 or 24 pixels.
        RenderOptions.SetBitmapInterpolationMode(img, BitmapInterpolationMode.None);
        return img;
    }

    // ---------- actions ----------

    private async void NewProject()
    {
        // A null spec means the dialog was cancelled. A spec with a clone URL clones a repository
        // instead of creating an empty project.
        var spec = await _newProject.ShowAsync("untitled_project");
        if (spec is null) return;

        if (spec.CloneUrl is { } url)
        {
            await CloneProject(url, spec.ParentFolder, spec.Name);
            return;
        }
        try
        {
            ProjectManager.Create(spec.ParentFolder, spec.Name, spec.Palette);
        }
        catch (Exception ex)
        {
            // When creation fails, the message stays on the home screen and the shell does not
            // switch.
            ShowToast(Localizer.T("PrCreateFailed", ex.Message), false); return;
        }
        EnterProject();
    }

    private async Task CloneProject(string url, string parentFolder, string folderName)
    {
        // The sticky toast stays up for the whole clone. The later failure or done toast replaces
        // it and starts the hide timer.
        ShowToast(Localizer.T("GitCloning"), true);
        var (result, dir) = await ProjectGit.CloneAsync(url, parentFolder, folderName);
        if (!result.Ok || dir is null)
        {
            ShowToast(Localizer.T("GitCloneFailed", result.FirstError), false);
            return;
        }
        // Even after a successful clone, the shell opens the project only if the folder loads.
        try { ProjectManager.OpenFolder(dir); }
        catch { ShowToast(Localizer.T("PrOpenFailed"), false); return; }
        ShowToast(Localizer.T("GitCloneDone", Path.GetFileName(dir)), false);
        EnterProject();
    }

    private async void OpenProjectFolder()
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;
        var opts = new FolderPickerOpenOptions { Title = Localizer.T("PrOpenFolderTitle"), AllowMultiple = false };
        // Only the first picked folder is used. If it has no local path, nothing happens.
        var picked = (await top.StorageProvider.OpenFolderPickerAsync(opts)).FirstOrDefault();
        var folder = picked?.TryGetLocalPath();
        if (folder is not null) OpenProjectDir(folder);
    }

    // Уже открытый проект — просто переходим к нему.
    private void OpenProjectDir(string dir)
    {
        var current = ProjectManager.Current;
        // When this folder is already the current project, the shell just switches to it and
        // nothing is reloaded.
        if (current is not null && PathEquals(current.Dir, dir))
        {
            Shell?.OpenProject();
            return;
        }
        try { ProjectManager.OpenFolder(dir); }
        catch { ShowToast(Localizer.T("PrOpenFailed"), false); return; }
        EnterProject();
    }

    // Вход в проект (создан/открыт): обновить список и показать проект.
    private void EnterProject()
    {
        // The list is rebuilt before the switch, so the MRU order and the open badge match the
        // newly entered project.
        BuildProjects();
        Shell?.OpenProject();
    }

    private static bool PathEquals(string a, string b)
    {
        // Compares full paths without regard to case. If GetFullPath throws for a malformed path,
        // it falls back to comparing the raw strings.
        try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// Tilemap and open skip the canvas dialog. Sprite and tileset ask for a canvas, then open a
    /// new one-layer document in the sprite editor.
    /// </summary>
    private async void OnCreate(string action)
    {
        if (action == "tilemap")
        {
            Shell?.OpenTileMapEditor();
            return;
        }
        if (action == "open")
        {
            await OpenExistingFile();
            return;
        }
        // All defaults are 32×32; only the suggested name changes. The default arm is not reached
        // by the current Creates entries.
        var (defName, defW, defH) = action switch
        {
            "sprite" => ("untitled_sprite", 32, 32),  // типичный игровой спрайт, не 16×16
            "tileset" => ("untitled_tiles", 32, 32),
            _ => ("untitled", 32, 32),
        };
        var isTileset = action == "tileset";

        // отмена диалога — ничего не делаем.
        var spec = await _newCanvas.ShowAsync(defName, defW, defH, isTileset, null, true);
        if (spec is null) return;
        // The editor gets a blank document with a single layer, sized from the dialog.
        var doc = new PixelDocument(spec.Width, spec.Height);
        doc.AddLayer("Pixels");
        // The palette is passed as its name plus the packed colour array, together with its id and
        // subtitle.
        var view = new SpriteEditorView(doc, (spec.Palette.Name, spec.Palette.Packed()), spec.Name, spec.Folder, null, spec.Palette.Id, spec.Palette.Subtitle, spec.Tile);
        Shell?.OpenSpriteEditor(view);
    }

    private async Task OpenExistingFile()
    {
        // Without a top-level window there is no storage provider, so nothing can be picked.
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;
        var opts = new FilePickerOpenOptions
        {
            Title = Localizer.T("CreateOpenTitle2"),
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("png · jpg · gif · fleck · xfleck · fleckmap") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.gif", "*.fleck", "*.xfleck", "*.fleckmap" } } },
        };
        var picked = (await top.StorageProvider.OpenFilePickerAsync(opts)).FirstOrDefault();
        var path = picked?.TryGetLocalPath();
        if (path is null) return;
        // Dispatch order: tile maps first, then files the document loader recognizes, then
        // animation import, and last plain image import.
        if (path.EndsWith(".fleckmap", StringComparison.OrdinalIgnoreCase))
            Shell?.OpenTileMapEditor(path);
        else if (FleckIO.IsDocument(path))
            OpenProjectInEditor(path);
        else
        {
            // внешняя анимация: .gif или .png со sheet-сайдкаром.
            if (TryOpenAnimation(path)) return;
            await OpenPngInEditor(path, Path.GetFileNameWithoutExtension(path));
        }
    }

    // Анимационный импорт: false → это обычная картинка (или сайдкар не читается),
    // дальше OpenPngInEditor.
    private bool TryOpenAnimation(string path)
    {
        // A GIF is checked first. Otherwise only a .png with a readable sheet sidecar beside it
        // counts as an animation. The listed exceptions return false so the caller falls back to a
        // still image; any other exception propagates.
        try
        {
            if (AnimImport.IsGif(path))
            {
                OpenLoaded(AnimImport.LoadGif(path));
                return true;
            }
            var sidecar = path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                ? SheetSidecar.BesideSheet(path) : null;
            if (sidecar is null) return false;
            // The frame rectangles and durations are split into two lists in the same order, so
            // index k of each describes frame k.
            OpenLoaded(AnimImport.LoadSheet(path,
                sidecar.Frames.Select(f => f.Frame).ToList(),
                sidecar.Frames.Select(f => f.Duration).ToList(),
                sidecar.Meta.FrameTags));
            return true;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or NotSupportedException or ImageFormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Opens with no save folder and no file path, so the imported animation is not tied to a file
    /// on disk.
    /// </summary>
    private void OpenLoaded(LoadedDocument loaded) =>
        Shell?.OpenSpriteEditor(new SpriteEditorView(loaded.Document, loaded.Palette, loaded.Name, null, null, loaded.PaletteId, loaded.PaletteSubtitle, loaded.Tile));

    private async void OnRecent(RecentProject r)
    {
        // Dispatch goes by the stored kind first and by extension after that. A tilemap entry that
        // is neither .fleckmap nor .yy/.yyp opens as an image.
        if (r.Kind == "pixelize")
            Shell?.OpenPixelize(r.FilePath);
        else if (r.Kind == "tilemap")
        {
            if (r.FilePath.EndsWith(".fleckmap", StringComparison.OrdinalIgnoreCase))
                Shell?.OpenTileMapEditor(r.FilePath);
            else if (r.FilePath.EndsWith(".yy", StringComparison.OrdinalIgnoreCase)
                     || r.FilePath.EndsWith(".yyp", StringComparison.OrdinalIgnoreCase))
                Shell?.OpenRoomEditor(r.FilePath);
            else
                await OpenPngInEditor(r.FilePath, r.Name);
        }
        else if (FleckIO.IsDocument(r.FilePath))
            OpenProjectInEditor(r.FilePath);
        else
        {
            if (TryOpenAnimation(r.FilePath)) return;
            await OpenPngInEditor(r.FilePath, r.Name);
        }
    }

    internal static void OpenProjectInEditor(string path, ShellWindow? shell = null, string? projectId = null)
    {
        // An explicit shell wins over the current one. projectId is passed only when loading
        // succeeds.
        var target = shell ?? Shell;
        try
        {
            // If the file cannot be loaded, an empty editor opens instead, showing the error.
            var loaded = FleckIO.Load(path);
            target?.OpenSpriteEditor(new SpriteEditorView(loaded.Document, loaded.Palette, loaded.Name, null, path, loaded.PaletteId, loaded.PaletteSubtitle,
                loaded.Tile), projectId);
        }
        catch (Exception ex)
        {
            // The fallback editor opens first, and then it shows the load error as a hint.
            var empty = new SpriteEditorView();
            target?.OpenSpriteEditor(empty);
            empty.FlashHint(Localizer.T("EdOpenFailed", ex.Message));
        }
    }

    /// <summary>
    /// The name becomes the document name. Any failure, including an unreadable image, opens a
    /// blank editor with no message.
    /// </summary>
    private async Task OpenPngInEditor(string path, string name)
    {
        try
        {
            // The image is disposed when this method ends. OpenImageDocument copies every pixel it
            // needs into the document before that.
            using var img = SixLabors.ImageSharp.Image.Load<Rgba>(path);

            // >256px — спросить, как открывать (пиксель-арт оставить / сжать в пиксель-арт).
            if (Math.Max(img.Width, img.Height) > PixelArtMaxSide)
            {
                var choice = await _largeImage.ShowAsync(img.Width, img.Height);
                // Compress hands the path to the pixelize tool. OpenAsIs goes on to import. Any
                // other result, such as a dismissed dialog, stops here.
                if (choice == LargeImageChoice.Compress) { Shell?.OpenPixelize(path); return; }
                if (choice != LargeImageChoice.OpenAsIs) return;
            }

            OpenImageDocument(img, name);
        }
        catch
        {
            Shell?.OpenSpriteEditor(new SpriteEditorView());
        }
    }

    internal static void OpenImageDocument(Image<Rgba> img, string name, string? projectId = null, string? saveFolder = null, FleckPalette? palette = null)
    {
        // Downscaling changes the caller's image in place, so the caller sees the new size after
        // this returns.
        if (Math.Max(img.Width, img.Height) > EditorMaxSide)
            img.Mutate(ctx => ctx.Resize(new ResizeOptions { Size = new SixLabors.ImageSharp.Size(EditorMaxSide, EditorMaxSide), Mode = ResizeMode.Max, Sampler = KnownResamplers.Box }));

        var w = img.Width;
        var h = img.Height;
        var doc = new PixelDocument(w, h);
        var layer = doc.AddLayer("Pixels");

        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            var p = img[x, y];
            // Alpha is a byte, so this skips only fully transparent pixels and leaves them at the
            // layer's initial value.
            if (p.A <= 0) continue;
            // Pixels are stored row by row: in a 32-wide image, pixel (3, 2) goes to index 2 * 32
            // + 3 = 67.
            layer.Pixels[y * w + x] = PixelDocument.Pack(p.R, p.G, p.B, p.A);
        }
        // A given palette is used as it is. Without one, colours are taken from the possibly
        // downscaled image and named Imported.
        var paletteData = palette is null
            ? (Name: ImportedPaletteName, Packed: ExtractPalette(img))
            : (Name: palette.Name, Packed: palette.Packed());

        var view = new SpriteEditorView(doc, paletteData, name, saveFolder, null, palette?.Id, palette?.Subtitle ?? "", null);
        Shell?.OpenSpriteEditor(view, projectId);
    }

    private static uint[] ExtractPalette(Image<Rgba> img)
    {
        // Images with 1 to 64 distinct colours keep their exact colours. Larger or empty results
        // are reduced to 32 colours by Extract.
        var distinct = Palette.FromImage(img);
        var colors = distinct.Count > 0 && distinct.Count <= 64
            ? distinct
            : Palette.Extract(img, 32);
        // If neither step finds any colour, the first built-in palette is used, so the editor
        // never gets an empty palette.
        if (colors.Count == 0) return FleckPalettes.All[0].Packed();

        // Alpha is forced to 255, so palette entries are opaque even when the image pixels are
        // translucent.
        return colors.Select(c => PixelDocument.Pack(c.R, c.G, c.B, 255)).ToArray();
    }

    private static string Ago(DateTime utc)
    {
        var d = DateTime.UtcNow - utc;
        // A timestamp in the future counts as zero and reads as "just now".
        if (d < TimeSpan.Zero) d = TimeSpan.Zero;
        if (d.TotalMinutes < 1) return Localizer.T("AgoJustNow");
        // Whole units are truncated: 90 minutes gives 1 hour, 36 hours gives "yesterday", 10 days
        // gives "a week", and 20 days gives 20 / 7 = 2 weeks.
        if (d.TotalMinutes < 60) return Localizer.T("AgoMin", (int)d.TotalMinutes);
        if (d.TotalHours < 24) return Localizer.T("AgoHour", (int)d.TotalHours);
        if (d.TotalDays < 2) return Localizer.T("AgoYesterday");
        if (d.TotalDays < 7) return Localizer.T("AgoDays", (int)d.TotalDays);
        if (d.TotalDays < 14) return Localizer.T("AgoWeek");
        return Localizer.T("AgoWeeks", (int)(d.TotalDays / 7));
    }

    public void OnTabActivated()
    {
        // Only the two sections fed by the recent and MRU lists are rebuilt; the create and plugin
        // cards do not change between activations.
        BuildProjects();
        BuildRecent();
        Focus();
    }

    private void OnPlugin(string action, string name)
    {
        // Переходы к инструментам шелла.
        switch (action)
        {
            case "gamemaker":
                Shell?.OpenRoomEditor();
                return;
            case "pixelize":
                Shell?.OpenPixelize();
                return;
            case "aigen":
                Shell?.OpenGenerate();
                return;
            case "palette":
                Shell?.OpenPaletteLibrary();
                return;
            default:
                // Both "soon" and any unknown action end here, and the toast uses the tile's
                // display name.
                ShowToast(Localizer.T("PluginInDevelopment", name));
                return;
        }
    }

    private void ShowToast(string text, bool sticky = false)
    {
        ToastText.Text = text;
        Toast.IsVisible = true;
        // Stopping first restarts the countdown, so each new toast gets the full 2.2 seconds. A
        // sticky toast leaves the timer stopped and stays until a later non-sticky one.
        _toastTimer.Stop();
        if (!sticky) _toastTimer.Start(); // sticky = следует за событием, напр. «клонирование…»
    }
}
