using Avalonia;
using System;

namespace Pixelizer.Desktop;

public sealed record PaletteDraft
{
    /// <summary>
    /// Stores the caller's array itself, not a copy, so later writes to that array show up in
    /// Colors.
    /// </summary>
    public PaletteDraft(string Name, string Subtitle, SixLabors.ImageSharp.PixelFormats.Rgba32[] Colors)
    {
        this.Name = Name;
        this.Subtitle = Subtitle;
        this.Colors = Colors;
    }

    public string Name { get; init; }

    public string Subtitle { get; init; }

    public SixLabors.ImageSharp.PixelFormats.Rgba32[] Colors { get; init; }

    /// <summary>
    /// Out parameters follow the constructor's order, so a draft splits with var (name, subtitle,
    /// colors) = draft.
    /// </summary>
    public void Deconstruct(out string Name, out string Subtitle, out SixLabors.ImageSharp.PixelFormats.Rgba32[] Colors)
    {
        Name = this.Name;
        Subtitle = this.Subtitle;
        Colors = this.Colors;
    }
}

class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp()
        .StartWithClassicDesktopLifetime(args);

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
