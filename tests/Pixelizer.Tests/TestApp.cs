using System.Reflection;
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

    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<Pixelizer.Desktop.App>()
            .UseSkia()
            .WithInterFont()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
        // The headless session sets up each app the way AppBuilder.SetupWithLifetime does, from the
        // builder's lifetime field: give it a desktop lifetime, which App.OnFrameworkInitializationCompleted
        // and ShellWindow.Current look for (Avalonia allows no lifetime change after setup).
        typeof(AppBuilder).GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
            .Single(f => f.FieldType == typeof(IApplicationLifetime))
            .SetValue(builder, new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown, Args = [] });
        return builder;
    }

    /// <summary>The current app's desktop lifetime, with the launch switches to hand to App.</summary>
    public static ClassicDesktopStyleApplicationLifetime Lifetime(params string[] args)
    {
        var lifetime = (ClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;
        lifetime.Args = args;
        return lifetime;
    }

    /// <summary>Closes every window a test left open.</summary>
    public static void CloseAll()
    {
        foreach (var w in Lifetime().Windows.ToList()) w.Close();
    }
}
