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
        TestApp.CloseAll();
        TestApp.Lifetime();
        var shell = new ShellWindow();
        shell.Show();
        Dispatcher.UIThread.RunJobs();
        return shell;
    }

    private static T Find<T>(Control scope, string name) where T : Control => scope.FindControl<T>(name)!;

    private static T Descendant<T>(Visual root) => root.GetVisualDescendants().OfType<T>().First();

    private static Control ActiveView(ShellWindow shell) => Find<Panel>(shell, "ContentHost").Children.Single(c => c.IsVisible);

    private static List<string> TabTitles(ShellWindow shell) => Find<StackPanel>(shell, "TabStrip").Children
        .OfType<Button>().Select(b => ((TextBlock)((StackPanel)b.Content!).Children[0]).Text!).ToList();

    private static void Click(Button button)
    {
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The ✕ of the tab at <paramref name="index"/>.</summary>
    private static void CloseTab(ShellWindow shell, int index)
    {
        var header = (Button)Find<StackPanel>(shell, "TabStrip").Children[index];
        Click((Button)((StackPanel)header.Content!).Children[1]);
    }

    // ---------- issue 4: start ----------

    [AvaloniaFact]
    public void Start_path_opens_the_shell_on_home()
    {
        TestApp.CloseAll();
        var life = TestApp.Lifetime();
        Application.Current!.OnFrameworkInitializationCompleted();
        var shell = Assert.IsType<ShellWindow>(life.MainWindow);
        shell.Show();
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(["HOME"], TabTitles(shell));
        Assert.IsType<HomeView>(ActiveView(shell));
    }

    [AvaloniaFact]
    public void Language_switch_changes_bound_texts_on_home()
    {
        var shell = NewShell();
        var home = (HomeView)ActiveView(shell);
        bool Shows(string text) => home.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text);
        Assert.True(Shows("PROJECTS"));
        try
        {
            AppSettings.SetLanguage(AppLang.Ru);
            Dispatcher.UIThread.RunJobs();
            Assert.True(Shows("ПРОЕКТЫ"));
            Assert.False(Shows("PROJECTS"));
        }
        finally { AppSettings.SetLanguage(AppLang.En); }
    }

    [AvaloniaFact]
    public void AppSettings_round_trip_through_their_file()
    {
        var file = Path.Combine(TestApp.ConfigDir, "Fleck", "settings.json");
        AppSettings.SetShowGrain(false);
        AppSettings.SetAiModelProfileId("profile-a");
        var saved = File.ReadAllText(file);
        AppSettings.SetShowGrain(true);
        AppSettings.SetAiModelProfileId("profile-b");

        File.WriteAllText(file, saved);
        AppSettings.Load();
        Assert.False(AppSettings.ShowGrain);
        Assert.Equal("profile-a", AppSettings.AiModelProfileId);

        File.WriteAllText(file, "{ not json");
        AppSettings.Load();                       // a broken file gives the defaults
        Assert.True(AppSettings.ShowGrain);
        Assert.Equal(AppLang.En, Localizer.Instance.Language);
    }
}
