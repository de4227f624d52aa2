/*
 * Drives the real ShellWindow headlessly. Most tests reset windows and the lifetime through
 * TestApp and show a fresh shell. They then raise clicks and pointer presses directly on named
 * controls and flush the dispatcher, so posted work lands before any assertion. Tab titles are
 * read from the TabStrip buttons, whose content panel holds the title text first and the close
 * button second. The active view is the single visible child of ContentHost. Settings, theme,
 * hotkey and recent-file stores write under TestApp.ConfigDir. Tests that change the language,
 * theme or hotkeys restore them in finally blocks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Pixelizer.Desktop;
using Pixelizer.Desktop.Editor;
using Pixelizer.Desktop.I18n;
using Pixelizer.Desktop.Theming;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Tests;

/// <summary>The shell (issues 4 and 5): start on HOME, tabs, prompts, detach, settings.</summary>
public class ShellTests
{
    // ---------- helpers ----------

    private static ShellWindow NewShell()
    {
        // Drops windows left over from earlier tests so this shell is the only one.
        TestApp.CloseAll();
        TestApp.Lifetime();
        var shell = new ShellWindow();
        shell.Show();
        // Lets the initial layout and posted work finish before the shell is inspected.
        Dispatcher.UIThread.RunJobs();
        return shell;
    }

    /// <summary>
    /// FindControl returns null for an unknown name; the null-forgiving operator lets that surface
    /// later as a null reference.
    /// </summary>
    private static T Find<T>(Control scope, string name) where T : Control => scope.FindControl<T>(name)!;

    /// <summary>
    /// First throws when there is no match, so a missing dialog fails the test right here.
    /// </summary>
    private static T Descendant<T>(Visual root) => root.GetVisualDescendants().OfType<T>().First();

    /// <summary>
    /// Single also asserts that exactly one view is visible at a time.
    /// </summary>
    private static Control ActiveView(ShellWindow shell) => Find<Panel>(shell, "ContentHost").Children.Single(c => c.IsVisible);

    /// <summary>
    /// Relies on each tab header's content being a StackPanel whose first child is the title
    /// TextBlock.
    /// </summary>
    private static List<string> TabTitles(ShellWindow shell) => Find<StackPanel>(shell, "TabStrip").Children
        .OfType<Button>().Select(b => ((TextBlock)((StackPanel)b.Content!).Children[0]).Text!).ToList();

    private static void Press(Control target)
    {
        // Builds a left-button press from mouse pointer 1 and raises it straight on the target,
        // with no hit testing, so controls that react to presses rather than clicks can be driven.
        target.RaiseEvent(new PointerPressedEventArgs(target, new Pointer(1, PointerType.Mouse, true), target, default, 0,
            new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed),
            KeyModifiers.None) { RoutedEvent = InputElement.PointerPressedEvent });
        Dispatcher.UIThread.RunJobs();
    }

    private static void Click(Button button)
    {
        // Raises Click without any pointer input, so the button's Click handlers run; the flush
        // then applies whatever they posted.
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The ✕ of the tab at <paramref name="index"/>.</summary>
    private static void CloseTab(ShellWindow shell, int index)
    {
        // Tab headers are buttons in TabStrip order; the second child of a header's content panel
        // is its ✕ button.
        var header = (Button)Find<StackPanel>(shell, "TabStrip").Children[index];
        Click((Button)((StackPanel)header.Content!).Children[1]);
    }

    // ---------- issue 4: start ----------

    [AvaloniaTheory]
    [InlineData(null, "HOME")]
    [InlineData("--editor", "forest_hero")]
    [InlineData("--room", "ROOM")]
    [InlineData("--map", "TILEMAP")]
    public void Start_path_opens_the_shell_on_home_and_the_switch_tab(string? launchSwitch, string activeTab)
    {
        TestApp.CloseAll();
        // The launch switch goes in as the lifetime's command-line arguments, and an empty array
        // stands for a plain start.
        var life = TestApp.Lifetime(launchSwitch is null ? [] : [launchSwitch]);
        // Framework initialisation is called by hand so the app builds its main window from those
        // arguments.
        Application.Current!.OnFrameworkInitializationCompleted();
        var shell = Assert.IsType<ShellWindow>(life.MainWindow);
        shell.Show();
        Dispatcher.UIThread.RunJobs();

        // HOME is always the first tab and the switch's tab is the last and active one; with no
        // switch, HOME is both.
        Assert.Equal("HOME", TabTitles(shell)[0]);
        Assert.Equal(activeTab, TabTitles(shell).Last());
        Assert.Same(Find<Panel>(shell, "ContentHost").Children.Last(), ActiveView(shell));
    }

    [AvaloniaFact]
    public void Language_switch_changes_bound_texts_on_home()
    {
        var shell = NewShell();
        var home = (HomeView)ActiveView(shell);
        // Matches exact text in any TextBlock under the home view.
        bool Shows(string text) => home.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text);
        Assert.True(Shows("PROJECTS"));
        try
        {
            // The finally block puts English back, because the language setting is shared with
            // other tests.
            AppSettings.SetLanguage(AppLang.Ru);
            Dispatcher.UIThread.RunJobs();
            Assert.True(Shows("ПРОЕКТЫ"));                     // {i18n:T} in HomeView.axaml
            Assert.False(Shows("PROJECTS"));
            Assert.True(Shows("НОВЫЙ ПРОЕКТ ▸"));              // built in code, rebuilt on Changed
        }
        finally { AppSettings.SetLanguage(AppLang.En); }
    }

    [AvaloniaFact]
    public void AppSettings_round_trip_through_their_file()
    {
        var file = Path.Combine(TestApp.ConfigDir, "Fleck", "settings.json");
        AppSettings.SetShowGrain(false);
        AppSettings.SetAiModelProfileId("profile-a");
        // Captures the file as written after the first set of values; the later setters overwrite
        // it.
        var saved = File.ReadAllText(file);
        AppSettings.SetShowGrain(true);
        AppSettings.SetAiModelProfileId("profile-b");

        // Writing the captured file back and reloading proves the values come from the file, not
        // from memory.
        File.WriteAllText(file, saved);
        AppSettings.Load();
        Assert.False(AppSettings.ShowGrain);
        Assert.Equal("profile-a", AppSettings.AiModelProfileId);

        File.WriteAllText(file, "{ not json");
        AppSettings.Load();                       // a broken file gives the defaults
        Assert.True(AppSettings.ShowGrain);
        // A file that cannot be parsed also resets the language to English.
        Assert.Equal(AppLang.En, Localizer.Instance.Language);
    }

    // ---------- issue 5 ----------

    [AvaloniaFact]
    public void Home_lists_recent_projects_first_and_its_cards_open_their_tools()
    {
        // projB is recorded last, so it is expected at the top of the list.
        foreach (var name in new[] { "projA", "projB" })
            ProjectMru.Record(name, Directory.CreateDirectory(Path.Combine(TestApp.ConfigDir, name)).FullName, 3);
        var shell = NewShell();
        var home = (HomeView)ActiveView(shell);
        var rows = home.GetVisualDescendants().OfType<Border>().Where(b => b.Classes.Contains("projrow"))
            .Select(r => r.GetVisualDescendants().OfType<TextBlock>().First().Text).ToList();
        Assert.Equal(["projB", "projA"], rows.Take(2));

        // The last plugin column is the one that only shows a toast.
        Press(home.GetVisualDescendants().OfType<Border>().Where(b => b.Classes.Contains("plugincol")).Last());
        Assert.True(Find<Border>(home, "Toast").IsVisible);         // 3D TEXTURE: "soon"
        // The third home card opens TILEMAP as a new tab next to HOME.
        Click(home.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("homecard")).ElementAt(2));
        Assert.Equal(["HOME", "TILEMAP"], TabTitles(shell));
        // The second plugin column switches the active view to Pixelize.
        Press(home.GetVisualDescendants().OfType<Border>().Where(b => b.Classes.Contains("plugincol")).ElementAt(1));
        Assert.IsType<PixelizeView>(ActiveView(shell));
    }

    [AvaloniaFact]
    public void Window_chrome_maximises_restores_minimises_and_closes_both_window_kinds()
    {
        var shell = NewShell();
        shell.OpenPixelize();
        Click(Find<Button>(shell, "DetachButton"));
        // Detaching creates exactly one DetachedWindow; both window kinds then run the same chrome
        // sequence.
        var detached = TestApp.Lifetime().Windows.OfType<DetachedWindow>().Single();
        foreach (Window w in new Window[] { detached, shell })
        {
            // The maximise button toggles, so the second click restores Normal.
            Click(Find<Button>(w, "MaximizeButton"));
            Assert.Equal(WindowState.Maximized, w.WindowState);
            Click(Find<Button>(w, "MaximizeButton"));
            Assert.Equal(WindowState.Normal, w.WindowState);
            Click(Find<Button>(w, "MinimizeButton"));
            Assert.Equal(WindowState.Minimized, w.WindowState);
            // Closing removes the window from the lifetime's window list.
            Click(Find<Button>(w, "CloseButton"));
            Assert.DoesNotContain(w, TestApp.Lifetime().Windows);
        }
    }

    [AvaloniaFact]
    public void Singleton_tabs_are_reused_editor_tabs_open_anew_and_close()
    {
        var shell = NewShell();
        shell.OpenPixelize();
        // A default SpriteEditorView is titled forest_hero, as the assertion below shows.
        shell.OpenSpriteEditor(new SpriteEditorView());
        shell.OpenPixelize();
        shell.OpenSpriteEditor(new SpriteEditorView());
        // PIXELIZE appears once while the two editors each get their own tab.
        Assert.Equal(["HOME", "PIXELIZE", "forest_hero", "forest_hero"], TabTitles(shell));

        shell.OpenPixelize();                                  // reused and activated
        Assert.IsType<PixelizeView>(ActiveView(shell));
        CloseTab(shell, 1);                                    // ✕ closes; the left neighbour takes over
        Assert.Equal(["HOME", "forest_hero", "forest_hero"], TabTitles(shell));
        Assert.IsType<HomeView>(ActiveView(shell));
        // ContentHost child 2 is the second editor once PIXELIZE is closed; SetTitle takes the
        // view and updates the header of its tab.
        ShellWindow.SetTitle((Control)Find<Panel>(shell, "ContentHost").Children[2], "renamed");
        Assert.Equal("renamed", TabTitles(shell)[2]);
    }

    [AvaloniaTheory]
    [InlineData("SaveBtn")]
    [InlineData("DiscardBtn")]
    [InlineData("Escape")]
    public void Closing_a_changed_tab_asks_and_does_what_was_chosen(string answer)
    {
        var shell = NewShell();
        // A file name per theory row keeps the rows apart; deleting first clears any copy left by
        // a previous run.
        var path = Path.Combine(TestApp.ConfigDir, $"unsaved-{answer}.fleck");
        File.Delete(path);
        var doc = new PixelDocument(8, 8);
        doc.AddLayer("Pixels");
        var editor = new SpriteEditorView(doc, ("p", [0xFF000000u, 0xFFFFFFFFu]), "doc", null, path);
        shell.OpenSpriteEditor(editor);
        Dispatcher.UIThread.RunJobs();
        ((Pixelizer.Desktop.Projects.IProjectDocument)editor).ApplyProjectPalette(FleckPalettes.All[0]);
        Assert.Equal("doc ●", TabTitles(shell)[1]);

        CloseTab(shell, 1);
        var prompt = Descendant<UnsavedChangesDialog>(shell);
        Assert.True(prompt.IsVisible);
        // Escape goes to the shell as a key press, standing in for dismissing the prompt.
        if (answer == "Escape") shell.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        else Click(Find<Button>(prompt, answer));
        Dispatcher.UIThread.RunJobs();

        Assert.False(prompt.IsVisible);
        // Escape keeps the tab open (HOME plus the editor), while Save and Discard both close it.
        Assert.Equal(answer == "Escape" ? 2 : 1, TabTitles(shell).Count);
        // Only Save writes the file to disk.
        Assert.Equal(answer == "SaveBtn", File.Exists(path));
    }

    [AvaloniaFact]
    public void A_tab_detaches_into_its_own_window_and_comes_back()
    {
        var shell = NewShell();
        shell.OpenPixelize();
        Click(Find<Button>(shell, "DetachButton"));
        // The detached Pixelize view leaves the tab strip and becomes the window's View.
        var window = TestApp.Lifetime().Windows.OfType<DetachedWindow>().Single();
        Assert.Equal(["HOME"], TabTitles(shell));
        Assert.IsType<PixelizeView>(window.View);

        shell.OpenPixelize();                                  // focuses the detached one, no new tab
        Assert.Equal(["HOME"], TabTitles(shell));

        Click(Find<Button>(window, "AttachButton"));
        Assert.Equal(["HOME", "PIXELIZE"], TabTitles(shell));
        // Attaching puts the same view instance back and makes it active, and the detached window
        // goes away.
        Assert.Same(window.View, ActiveView(shell));
        Assert.Empty(TestApp.Lifetime().Windows.OfType<DetachedWindow>());
    }

    [AvaloniaFact]
    public void Settings_themes_apply_at_once_previews_are_undone_customs_save_and_grain_toggles()
    {
        var shell = NewShell();
        // Reads the live PaperBrush resource, so it reflects whatever theme or preview is applied
        // right now.
        Color Paper() => ((ISolidColorBrush)Application.Current!.Resources["PaperBrush"]!).Color;
        Click(Find<Button>(shell, "SettingsButton"));
        var settings = Descendant<SettingsDialog>(shell);
        var picker = Descendant<ColorPickerDialog>(settings);
        void EditPaper(string hex)
        {
            // The paper swatch is located as the first 48×30 border in the dialog.
            Press(settings.GetVisualDescendants().OfType<Border>().First(b => b.Width == 48 && b.Height == 30));
            Find<TextBox>(picker, "HexBox").Text = hex;
            Dispatcher.UIThread.RunJobs();                 // TextChanged is posted
            Click(Find<Button>(picker, "OkBtn"));
        }
        try
        {
            // Starts from the known dark theme so each change can be compared against its Paper
            // colour.
            ThemeStore.SetActive("dark");
            Assert.Equal(FleckThemes.Dark.Paper, Paper());

            EditPaper("#102030");                          // live preview
            Assert.Equal(Color.Parse("#102030"), Paper());
            Click(Find<Button>(settings, "CloseBtn"));     // closed unsaved: the stored theme is back
            Assert.Equal(FleckThemes.Dark.Paper, Paper());

            Click(Find<Button>(shell, "SettingsButton"));
            EditPaper("#203040");
            Find<TextBox>(settings, "ThemeNameBox").Text = "Mine";
            // Saving under the name "Mine" stores and activates a custom theme with id
            // custom-mine.
            Click(Find<Button>(settings, "ThemeSaveBtn"));
            Assert.Equal("custom-mine", ThemeStore.ActiveId);
            Assert.Equal(Color.Parse("#203040"), Paper());
            Assert.Contains("custom-mine", File.ReadAllText(Path.Combine(TestApp.ConfigDir, "Fleck", "themes.json")));

            // Deleting the active custom theme falls back to the default theme and its paper
            // colour.
            Click(Find<Button>(settings, "ThemeDeleteBtn"));
            Assert.Equal(FleckThemes.DefaultId, ThemeStore.ActiveId);
            Assert.Equal(FleckThemes.Default.Paper, Paper());

            // The grain overlay lives in the home view and follows the settings buttons at once.
            var grain = Find<Border>((HomeView)ActiveView(shell), "NoiseOverlay");
            Click(Find<Button>(settings, "GrainOffBtn"));
            Assert.False(grain.IsVisible);
            Click(Find<Button>(settings, "GrainOnBtn"));
            Assert.True(grain.IsVisible);
        }
        finally { ThemeStore.SetActive(FleckThemes.DefaultId); }
    }

    [AvaloniaFact]
    public void A_hotkey_rebound_in_settings_is_saved()
    {
        var shell = NewShell();
        Click(Find<Button>(shell, "SettingsButton"));
        var settings = Descendant<SettingsDialog>(shell);
        try
        {
            Press(Find<Grid>(settings, "HotkeysHeader"));
            // The first button in the hotkey panel is the one bound to ToolPencil, as the checks
            // below confirm.
            var pencil = Find<StackPanel>(settings, "HotkeysPanel").GetVisualDescendants().OfType<Button>().First();
            Click(pencil);
            // The key goes wherever keyboard focus is, as a person's would.
            shell.KeyPress(Key.E, RawInputModifiers.None, PhysicalKey.E, "e");   // taken by the eraser
            // A key already in use only shows the conflict note and does not rebind the pencil.
            Assert.True(Find<TextBlock>(settings, "HotkeyConflictText").IsVisible);
            shell.KeyPress(Key.K, RawInputModifiers.None, PhysicalKey.K, "k");
            Dispatcher.UIThread.RunJobs();

            // K is free, so it is bound to the pencil and written to hotkeys.json.
            Assert.Equal("K", Hotkeys.Display("ToolPencil"));
            Assert.Contains("\"ToolPencil\"", File.ReadAllText(Path.Combine(TestApp.ConfigDir, "Fleck", "hotkeys.json")));
        }
        finally { Hotkeys.ResetDefaults(); }
    }

    [AvaloniaTheory]
    [InlineData("CompressBtn")]
    [InlineData("OpenAsIsBtn")]
    public void A_large_recent_image_asks_how_to_open_and_routes(string answer)
    {
        var path = Path.Combine(TestApp.ConfigDir, $"large-{answer}.png");
        // A 300×20 solid image is recorded as a recent sprite, with the image supplying its
        // thumbnail.
        using (var img = new SixLabors.ImageSharp.Image<Rgba32>(300, 20, new Rgba32(200, 40, 40)))
        {
            SixLabors.ImageSharp.ImageExtensions.SaveAsPng(img, path);
            RecentProjects.Record(path, "sprite", img);
        }
        var shell = NewShell();
        var home = (HomeView)ActiveView(shell);
        // The first recent card opens the image, and its size brings up the LargeImageDialog.
        Click(home.GetVisualDescendants().OfType<Button>().First(b => b.Classes.Contains("recentcard")));
        var prompt = Descendant<LargeImageDialog>(home);
        Assert.True(prompt.IsVisible);

        Click(Find<Button>(prompt, answer));
        // Compress hands the image to Pixelize, while open-as-is opens an editor tab titled with
        // the file name without its extension.
        if (answer == "CompressBtn")
            Assert.IsType<PixelizeView>(ActiveView(shell));
        else
            Assert.Equal(["HOME", $"large-{answer}"], TabTitles(shell));
    }

    [AvaloniaFact]   // on the UI thread, like the other tests that write recents.json
    public void Recording_a_file_again_replaces_its_recent_entry_and_thumbnail()
    {
        var path = Path.Combine(TestApp.ConfigDir, "again.png");
        using var img = new SixLabors.ImageSharp.Image<Rgba32>(4, 4);
        SixLabors.ImageSharp.ImageExtensions.SaveAsPng(img, path);
        RecentProjects.Record(path, "sprite", img);
        var firstThumb = RecentProjects.List().Single(e => e.FilePath == path).ThumbPath;

        // Recording the same path again keeps one entry, gives it a new thumbnail path and deletes
        // the old thumbnail file.
        RecentProjects.Record(path, "sprite", img);
        Assert.NotEqual(firstThumb, RecentProjects.List().Single(e => e.FilePath == path).ThumbPath);
        Assert.False(File.Exists(firstThumb));
    }
}
