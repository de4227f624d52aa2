using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Pixelizer.Desktop.Editor;
using Pixelizer.Desktop.I18n;
using Pixelizer.Desktop.Theming;

namespace Pixelizer.Desktop;

/// <summary>
/// Avalonia application entry point. Installs the Fleck design system,
/// loads persisted state (locale + theme) and picks the initial view of
/// the shell window from the launch arguments:
///
///   - --editor: open the SpriteEditorView.
///   - --room: open the room editor, with the first existing .yyp / .yy
///     file argument if there is one.
///   - --map: open the tilemap editor, with the first existing .fleckmap
///     file argument if there is one.
///   - --palettes: open the palette library.
///   - &lt;path to file&gt;: open the named file directly.
///   - --pixelize: open the pixelize view.
/// </summary>
public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        FleckTheme.Apply(FleckThemes.Default);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Both loads run before the shell window is constructed.
            AppSettings.Load();
            ThemeStore.Load();

            var shell = new ShellWindow();

            // Switches are tested in this order and only the first one present takes effect, so
            // --editor wins over --room, --map and --palettes. A null Args makes every test false.
            if (desktop.Args?.Contains("--editor") == true)
            {
                shell.OpenSpriteEditor(new SpriteEditorView());
            }
            else if (desktop.Args?.Contains("--room") == true)
            {
                // Takes the first existing .yyp or .yy path that is not a switch; when none
                // matches, null is passed on.
                var arg = desktop.Args?.FirstOrDefault(a => !a.StartsWith("--")
                    && (a.EndsWith(".yyp", StringComparison.OrdinalIgnoreCase)
                        || a.EndsWith(".yy", StringComparison.OrdinalIgnoreCase))
                    && File.Exists(a));
                shell.OpenRoomEditor(arg);
            }
            else if (desktop.Args?.Contains("--map") == true)
            {
                var mapArg = desktop.Args?.FirstOrDefault(a => !a.StartsWith("--")
                    && a.EndsWith(".fleckmap", StringComparison.OrdinalIgnoreCase)
                    && File.Exists(a));
                shell.OpenTileMapEditor(mapArg);
            }
            else if (desktop.Args?.Contains("--palettes") == true)
            {
                shell.OpenPaletteLibrary();
            }
            else
            {
                // A path that does not exist is skipped, and a file argument is handled before
                // --pixelize is checked, so a file given with --pixelize still picks its editor by
                // extension.
                var inputArg = desktop.Args?.FirstOrDefault(a => !a.StartsWith("--") && File.Exists(a));
                if (inputArg is not null)
                {
                    // .fleckmap goes to the tilemap editor; native Fleck
                    // documents open in the editor; anything else is
                    // treated as a pixelization target.
                    if (inputArg.EndsWith(".fleckmap", StringComparison.OrdinalIgnoreCase))
                    {
                        shell.OpenTileMapEditor(inputArg);
                    }
                    else if (FleckIO.IsDocument(inputArg))
                    {
                        HomeView.OpenProjectInEditor(inputArg, shell);
                    }
                    else
                    {
                        shell.OpenPixelize(inputArg);
                    }
                }
                else if (desktop.Args?.Contains("--pixelize") == true)
                {
                    shell.OpenPixelize();
                }
            }

            // Set on every path, including when no switch or file matched.
            desktop.MainWindow = shell;
        }

        base.OnFrameworkInitializationCompleted();
    }
}
