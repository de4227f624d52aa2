using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Pixelizer.Tests.TestApp))]

namespace Pixelizer.Tests;

/// <summary>
/// Headless app for the [AvaloniaFact] tests: the real App (App.axaml resources, Fleck theme),
/// Skia rendering, and a classic desktop lifetime so ShellWindow.Current finds open windows.
/// The app-data folder (%APPDATA%/Fleck) is redirected to a temp folder for the whole run.
/// </summary>
public static class TestApp
{
    public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "pixelizer-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void RedirectAppData()
    {
        Directory.CreateDirectory(ConfigDir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigDir);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<Pixelizer.Desktop.App>()
        .UseSkia()
        .WithInterFont()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    private static ClassicDesktopStyleApplicationLifetime? _lifetime;

    /// <summary>The desktop lifetime App.OnFrameworkInitializationCompleted and ShellWindow.Current
    /// look for; created once, on the UI thread of the headless session.</summary>
    public static ClassicDesktopStyleApplicationLifetime Lifetime(params string[] args)
    {
        _lifetime ??= new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        _lifetime.Args = args;
        Application.Current!.ApplicationLifetime = _lifetime;
        return _lifetime;
    }

    /// <summary>Closes every window a test left open.</summary>
    public static void CloseAll()
    {
        foreach (var w in _lifetime?.Windows.ToList() ?? []) w.Close();
    }
}
