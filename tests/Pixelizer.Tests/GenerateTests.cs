/*
 * Drives the AI generation view headless inside a ShellWindow. It covers model presets, generating
 * a result at the target size, re-cutting that result after edits with the model removed, PNG
 * saving, a reference image, opening the result in the sprite editor, and the install dialog
 * downloading from a local HTTP file server. The constructor wipes the model folder, and Install
 * writes three bytes under each asset name, which the view accepts as an installed model. Serve
 * points HF_ENDPOINT at a FileServer on a free loopback port; the xUnit collection keeps classes
 * that share that variable from running in parallel, and Dispose clears it. File pickers are
 * replaced by a DispatchProxy written into TopLevel's private storage provider field.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ModelServer;
using Pixelizer.Ai;
using Pixelizer.Desktop;
using Pixelizer.Desktop.Editor;
using Pixelizer.Desktop.I18n;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Tests;

/// <summary>The AI GEN tab (issue 8), with the stand-in diffusion runtime and the stand-in model hub.</summary>
[Collection("HF_ENDPOINT")]
public class GenerateTests : IDisposable
{
    /// <summary>
    /// This is the same folder a fresh ModelStore resolves to. The constructor deletes it so every
    /// test starts with no model installed.
    /// </summary>
    private readonly string _models = new ModelStore().RootDir; // the app-data folder TestApp redirects
    private readonly string _tmp = Directory.CreateTempSubdirectory("pxgen").FullName;

    public GenerateTests()
    {
        if (Directory.Exists(_models)) Directory.Delete(_models, true);
    }

    public void Dispose()
    {
        // Clearing the variable keeps later code from trying to reach a server that was already
        // disposed.
        Environment.SetEnvironmentVariable("HF_ENDPOINT", null);
        Directory.Delete(_tmp, true);
    }

    // ---------- helpers ----------

    private static void Install(string folder)
    {
        Directory.CreateDirectory(folder);
        // Only the file names matter here: every asset of the profile gets the same three bytes.
        foreach (var a in AiModelCatalog.Sd15Profile.Assets) File.WriteAllBytes(Path.Combine(folder, a.FileName), [1, 2, 3]);
    }

    internal static FileServer Serve(string folder)
    {
        // Port 0 lets the OS pick a free loopback port. The probe is stopped so FileServer can
        // bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new FileServer(folder, port);
        server.Start();
        // Download requests go to the address in HF_ENDPOINT, so they reach this server.
        Environment.SetEnvironmentVariable("HF_ENDPOINT", $"http://127.0.0.1:{port}");
        return server;
    }

    private static (ShellWindow Shell, GenerateView View) Open(bool polish = false)
    {
        // Closes any earlier windows and resets the app lifetime so each test starts from one new
        // shell.
        TestApp.CloseAll();
        TestApp.Lifetime();
        var shell = new ShellWindow();
        shell.Show();
        shell.OpenGenerate();
        // Runs queued UI work so the generate view is in the visual tree before it is searched
        // for.
        Dispatcher.UIThread.RunJobs();
        var view = shell.GetVisualDescendants().OfType<GenerateView>().Single();
        Get<ComboBox>(view, "ModelBox").SelectedIndex = 0; // SD 1.5
        // The toggle is clicked once to turn polish off, so it stays on only when polish is true.
        if (!polish) Click(view, "RefineToggle");
        // The chained assignment sets both boxes to 32.
        Get<TextBox>(view, "WidthBox").Text = Get<TextBox>(view, "HeightBox").Text = "32";
        return (shell, view);
    }

    private static T Get<T>(Control scope, string name) where T : Control => scope.FindControl<T>(name)!;

    private static void Click(Control scope, string name) => Get<Button>(scope, name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Polls up to 600 times at 50 ms, about 30 s, running dispatcher jobs between checks so
    /// UI-thread work can finish. The final assert turns a timeout into a failure.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 600 && !done(); i++)
        {
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.True(done());
    }

    private static bool Busy(GenerateView v) => Get<Border>(v, "BusyOverlay").IsVisible;

    private static async Task Generate(GenerateView v)
    {
        Get<TextBox>(v, "PromptBox").Text = "a red apple";
        Click(v, "GenerateButton");
        // Waits until the overlay hides and the result box shows, which means the whole job has
        // finished.
        await Until(() => !Busy(v) && Get<Border>(v, "ResultBox").IsVisible);
    }

    private static async Task Recut(GenerateView v, Action change)
    {
        var before = Get<Image>(v, "ResultImage").Source;
        change();
        // Completion is seen only when ResultImage gets a new source, so change must cause a
        // re-render.
        await Until(() => Get<Image>(v, "ResultImage").Source != before);
    }

    /// <summary>Stands in for the OS file picker: every pick returns the one given path.</summary>
    public class Picker : DispatchProxy
    {
        public string Path = "";

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Each call builds a file item for Path from Avalonia's BclStorageFile type, reached
            // by name through reflection. Only the save and open pickers are answered; any other
            // member throws.
            var file = (IStorageFile)Activator.CreateInstance(typeof(IStorageFile).Assembly
                .GetType("Avalonia.Platform.Storage.FileIO.BclStorageFile")!, new FileInfo(Path))!;
            return method!.Name switch
            {
                "SaveFilePickerAsync" => Task.FromResult<IStorageFile?>(file),
                "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>([file]),
                _ => throw new NotSupportedException(method.Name),
            };
        }
    }

    private static void PickerReturns(TopLevel top, string path)
    {
        // DispatchProxy.Create takes no arguments, so Path is set on the proxy afterwards.
        var picker = DispatchProxy.Create<IStorageProvider, Picker>();
        ((Picker)(object)picker).Path = path;
        // Replacing TopLevel's private _storageProvider field sends the view's picker calls to
        // this proxy.
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(top, picker);
    }

    private async Task<SixLabors.ImageSharp.Image<Rgba32>> Save(ShellWindow shell, GenerateView v)
    {
        var path = Path.Combine(_tmp, Guid.NewGuid() + ".png");
        PickerReturns(shell, path);
        Click(v, "SaveButton");
        // Waits until the save has registered path in RecentProjects before loading the PNG.
        await Until(() => RecentProjects.List().Any(r => r.FilePath == path));
        return SixLabors.ImageSharp.Image.Load<Rgba32>(path);
    }

    // ---------- jobs ----------

    [AvaloniaTheory]
    [InlineData(0, "sd15", 22, 0.6, "")]
    [InlineData(1, "sdxl", 22, 1.0, "⚠")] // the tooltip: SDXL is the slow one
    [InlineData(2, "zimage", 8, 1.0, "⚡")]
    public void Model_preset_persists_and_sets_steps_style_and_note(int index, string id, int steps, double style, string note)
    {
        var (_, v) = Open();
        // Another index is selected first, so setting index raises a change even if it was already
        // selected.
        Get<ComboBox>(v, "ModelBox").SelectedIndex = (index + 1) % 3;
        Get<ComboBox>(v, "ModelBox").SelectedIndex = index;
        // The choice is stored in AppSettings, and a newly built GenerateView reads it back.
        Assert.Equal(id, AppSettings.AiModelProfileId);
        Assert.Equal(index, Get<ComboBox>(new GenerateView(), "ModelBox").SelectedIndex);
        Assert.Equal(steps, Get<Slider>(v, "StepsSlider").Value);
        Assert.Equal(style, Get<Slider>(v, "StyleSlider").Value, 3);
        var shown = Get<TextBlock>(v, "ModelNote");
        // The note shows only for presets that have one, and its text starts with that preset's
        // symbol.
        Assert.Equal(note != "", shown.IsVisible);
        Assert.StartsWith(note, shown.Text);
    }

    [AvaloniaFact]
    public async Task Generate_shows_the_result_at_target_size_and_edits_recut_it_without_the_model()
    {
        Install(_models);
        var (shell, v) = Open(polish: true);
        // With an empty prompt nothing starts, which the Busy and focus checks confirm.
        Click(v, "GenerateButton"); // an empty prompt only focuses the box
        Assert.False(Busy(v));
        Assert.True(Get<TextBox>(v, "PromptBox").IsFocused);

        await Generate(v);
        Assert.Equal("32²", Get<TextBlock>(v, "OutStat").Text);
        Assert.Equal(new PixelSize(32, 32), ((Bitmap)Get<Image>(v, "ResultImage").Source!).PixelSize);
        Assert.Contains("native", Get<TextBlock>(v, "StatusFooter").Text); // AI POLISH drew it on a known grid
        var steps = (int)Get<Slider>(v, "StepsSlider").Value;
        // After the job BusyText still shows the last phase, step N of N.
        Assert.Equal(Localizer.T("GenPhaseStep", steps, steps), Get<TextBlock>(v, "BusyText").Text);

        // With the model gone, a new generation would open the install dialog: these edits only re-cut.
        Directory.Delete(_models, true);
        // The seed is recorded so the check after the re-cuts can prove they kept it.
        var seed = Get<TextBox>(v, "SeedBox").Text;
        // Width 48 with height 32 gives the non-square stat 48×32.
        await Recut(v, () => Get<TextBox>(v, "WidthBox").Text = "48");
        Assert.Equal("48×32", Get<TextBlock>(v, "OutStat").Text);
        // Combo index 4 is FleckPalettes.All[1]. Those colours, made opaque, are the only ones
        // allowed in the saved PNG's visible pixels.
        await Recut(v, () => Get<ComboBox>(v, "PaletteBox").SelectedIndex = 4);
        using var png = await Save(shell, v);
        var gameBoy = FleckPalettes.All[1].Colors.Select(c => c with { A = 255 }).ToHashSet();
        for (int y = 0; y < png.Height; y++)
            for (int x = 0; x < png.Width; x++)
                if (png[x, y].A > 0) Assert.Contains(png[x, y], gameBoy);
        Assert.Equal(seed, Get<TextBox>(v, "SeedBox").Text);
        // The install dialog stays hidden, which shows the re-cuts never needed the model.
        Assert.False(v.GetVisualDescendants().OfType<ModelInstallDialog>().Single().IsVisible);
    }

    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Save_png_has_transparent_corners_only_with_transparent_background(bool keep)
    {
        Install(_models);
        var (shell, v) = Open();
        // ModeSceneBtn keeps the render's background, so the corners are opaque. Without it they
        // must be fully transparent.
        if (keep) Click(v, "ModeSceneBtn");
        await Generate(v);
        using var png = await Save(shell, v);
        Assert.Equal((32, 32), (png.Width, png.Height));
        Assert.Equal(keep ? 255 : 0, png[0, 0].A);
        Assert.Equal(keep ? 255 : 0, png[31, 31].A);
    }

    [AvaloniaFact]
    public async Task Reference_image_carries_into_the_render_until_cleared()
    {
        Install(_models);
        var (shell, v) = Open();
        Click(v, "ModeSceneBtn"); // KEEP: the render's corner stays in the sprite
        var blue = Path.Combine(_tmp, "blue.png");
        // An all-blue 8×8 reference image, saved for the open picker to return.
        using (var img = new SixLabors.ImageSharp.Image<Rgba32>(8, 8, new Rgba32(0, 0, 255))) SixLabors.ImageSharp.ImageExtensions.SaveAsPng(img, blue);
        PickerReturns(shell, blue);
        Click(v, "RefLoadBtn");
        await Until(() => Get<Border>(v, "RefThumbBox").IsVisible);
        await Generate(v);
        // With the reference loaded the corner must lean blue by more than 40; the message prints
        // the pixel if it does not.
        using (var png = await Save(shell, v)) Assert.True(png[0, 0].B > png[0, 0].R + 40, png[0, 0].ToString());

        Click(v, "RefClearBtn");
        await Generate(v);
        // After clearing, the corner has equal red and blue, so the reference no longer tints it.
        using (var png = await Save(shell, v)) Assert.Equal(png[0, 0].R, png[0, 0].B);
    }

    [AvaloniaFact]
    public async Task In_editor_opens_a_sprite_editor_tab_with_the_result_and_its_palette()
    {
        Install(_models);
        var (shell, v) = Open();
        Get<ComboBox>(v, "PaletteBox").SelectedIndex = 4;
        await Generate(v);
        Click(v, "OpenEditorButton");
        Dispatcher.UIThread.RunJobs();
        // The jobs and the layout pass make the new editor tab visible before it is checked.
        shell.UpdateLayout();
        var editor = shell.GetVisualDescendants().OfType<SpriteEditorView>().Single();
        Assert.True(editor.IsVisible);
        Assert.Equal("ai_sprite", editor.DocName);
        // The editor shows the name of the palette chosen in the combo.
        Assert.Contains(editor.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == FleckPalettes.All[1].Name);
    }

    [AvaloniaFact]
    public async Task Install_dialog_shows_a_failed_download_then_fetches_the_files_from_the_hub()
    {
        // The hub starts empty, so the first download fails with a 404 in the status text.
        var hub = Directory.CreateDirectory(Path.Combine(_tmp, "hub")).FullName;
        using var server = Serve(hub);
        var (_, v) = Open();
        Get<TextBox>(v, "PromptBox").Text = "a red apple";
        Click(v, "GenerateButton");
        var dialog = v.GetVisualDescendants().OfType<ModelInstallDialog>().Single();
        Assert.True(dialog.IsVisible);

        Click(dialog, "DownloadBtn"); // the hub has nothing yet
        // The download button is enabled again once the attempt ends, whether it failed or was
        // cancelled.
        await Until(() => Get<Button>(dialog, "DownloadBtn").IsEnabled);
        Assert.Contains("404", Get<TextBlock>(dialog, "StatusText").Text);

        Install(hub);
        Click(dialog, "DownloadBtn");
        // After a good download the dialog closes and the pending generation carries on by itself.
        await Until(() => !dialog.IsVisible && !Busy(v) && Get<Border>(v, "ResultBox").IsVisible);
        Assert.All(AiModelCatalog.Sd15Profile.Assets, a => Assert.True(File.Exists(Path.Combine(_models, a.FileName))));
    }

    [AvaloniaTheory]
    [InlineData("CloseBtn")]
    [InlineData("Scrim")]
    public async Task Install_dialog_dismiss_cancels_the_download_then_closes_without_generating(string how)
    {
        var hub = Directory.CreateDirectory(Path.Combine(_tmp, "hub")).FullName;
        // The hub holds every file, so only the cancel stops the download.
        Install(hub);
        using var server = Serve(hub);
        var (shell, v) = Open();
        Get<TextBox>(v, "PromptBox").Text = "a red apple";
        Click(v, "GenerateButton");
        var dialog = v.GetVisualDescendants().OfType<ModelInstallDialog>().Single();
        shell.UpdateLayout();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick(); // hit-testing the scrim needs a rendered frame
        Dispatcher.UIThread.RunJobs();
        void Dismiss()
        {
            // The close button is clicked directly. The scrim case presses and releases the left
            // button 20 px in from the dialog's left edge at mid-height, translated to window
            // coordinates.
            if (how != "Scrim") Click(dialog, how);
            else
            {
                var at = dialog.TranslatePoint(new Point(20, dialog.Bounds.Height / 2), shell)!.Value;
                shell.MouseDown(at, MouseButton.Left);
                shell.MouseUp(at, MouseButton.Left);
            }
        }

        Click(dialog, "DownloadBtn");
        Dismiss(); // while downloading: cancels only
        await Until(() => Get<Button>(dialog, "DownloadBtn").IsEnabled);
        Assert.True(dialog.IsVisible);
        // Cancelling must leave no base model file in the model folder.
        Assert.False(File.Exists(Path.Combine(_models, AiModelCatalog.Sd15Profile.BaseModel.FileName)));

        // With nothing downloading, a second dismiss closes the dialog and starts no generation.
        Dismiss();
        Dispatcher.UIThread.RunJobs();
        Assert.False(dialog.IsVisible);
        Assert.False(Busy(v));
        Assert.False(Get<Border>(v, "ResultBox").IsVisible);
    }
}
