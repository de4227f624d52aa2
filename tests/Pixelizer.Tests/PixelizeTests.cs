/*
 * Drives the pixelize view, the palette library view, the export scale dialog and the generate
 * view's palette combo headless, each hosted by Show in a 1400×900 window. File pickers are
 * replaced by a DispatchProxy over IStorageProvider that answers with the fixed open and save
 * paths of a Files instance. Run reads the view's private _resultImage and waits until it is a new
 * image and _running, _pendingRun and the debounce timer are all idle, then clones it. Saved
 * palettes are checked in palettes.json under the user's application data folder.
 */
using System.Reflection;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.LogicalTree;
using Pixelizer.Desktop;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Tests;

/// <summary>PIXELIZE tab and the palette library, driven headless through their own buttons.</summary>
public class PixelizeTests : IDisposable
{
    /// <summary>
    /// The colours of the built-in palette with that name; later results must stay within them.
    /// </summary>
    private static readonly Rgba32[] GameBoy = FleckPalettes.Builtins.First(p => p.Name == "Game Boy").Colors;

    [AvaloniaFact]
    public async Task Pixelize_ImportedPhoto_FollowsGridPaletteAndDither()
    {
        // Import opens the 64×48 photo that DrawPhoto writes, through the open picker.
        var view = Show(new PixelizeView(), Files.With(open: DrawPhoto()));
        var result = await Run(view, () => Click(view, "ImportButton"));
        // Default grid 6 px: 64×48 → 10×8, every colour from RISO-16.
        Assert.Equal((10, 8), (result.Width, result.Height));
        Assert.Subset(FleckPalettes.Riso16.ToHashSet(), Colors(result));

        // A slider change starts a run only after the debounce, and Run waits for it.
        result = await Run(view, () => Find<Slider>(view, "PxSlider").Value = 4);
        Assert.Equal((16, 12), (result.Width, result.Height));

        // The colour count is set without waiting; the extract-mode click then starts the run that
        // uses it.
        Find<Slider>(view, "ColorsSlider").Value = 3;
        result = await Run(view, () => Click(view, "ModeExtractBtn"));
        Assert.InRange(Colors(result).Count, 1, 3);

        Click(view, "LibraryButton");
        var rows = Find<StackPanel>(view, "LibListPanel").Children;
        // Library rows follow FleckPalettes.All, so a palette's index there is also its row index.
        var gameBoyRow = (Control)rows[FleckPalettes.All.ToList().FindIndex(p => p.Name == "Game Boy")];
        // Pressing a row applies that palette and closes the library modal.
        result = await Run(view, () => PressAt(view, gameBoyRow));
        Assert.False(Find<Grid>(view, "LibModal").IsVisible);
        Assert.Subset(GameBoy.ToHashSet(), Colors(result));

        var nearest = await Run(view, () => Click(view, "AlgoNearestBtn"));
        // Same palette and grid with a different algorithm: nearest and error diffusion must give
        // different pixels.
        var diffused = await Run(view, () => Click(view, "AlgoFsBtn"));
        Assert.Subset(GameBoy.ToHashSet(), Colors(diffused));
        Assert.NotEqual(Pixels(nearest), Pixels(diffused));
    }

    [AvaloniaFact]
    public async Task Export_WritesPngOfChosenScale()
    {
        // A unique temp path, which the save picker returns.
        var target = Path.Combine(Path.GetTempPath(), $"px-export-{Guid.NewGuid():N}.png");
        var view = Show(new PixelizeView(), Files.With(open: DrawPhoto(), save: target));
        var result = await Run(view, () => Click(view, "ImportButton"));

        Click(view, "ExportButton");
        var dialog = view.GetLogicalDescendants().OfType<ExportScaleDialog>().Single();
        Assert.True(dialog.IsVisible);
        // Scale 3 must give a PNG three times the result in each dimension.
        dialog.FindControl<TextBox>("ScaleBox")!.Text = "3";
        Click(dialog, "ExportBtn");
        await Until(() => File.Exists(target));

        using var png = SixLabors.ImageSharp.Image.Load<Rgba32>(target);
        Assert.Equal((result.Width * 3, result.Height * 3), (png.Width, png.Height));
        File.Delete(target);
    }

    [AvaloniaFact]
    public async Task PaletteLibrary_ListsCreatesEditsCopiesAndDeletes()
    {
        var view = Show(new PaletteLibraryView(), Files.With());
        // The random suffix keeps the name unique in the user palettes file, which lives outside
        // the test.
        var name = "T" + Guid.NewGuid().ToString("N")[..8];
        // There is one row per palette in FleckPalettes.All before anything is added.
        Assert.Equal(FleckPalettes.All.Count, Find<StackPanel>(view, "ListHost").Children.Count);

        // + NEW → the editor dialog → SAVE stores it in the user palettes file.
        Click(view, "NewButton");
        var editor = view.GetLogicalDescendants().OfType<PaletteEditorDialog>().Single();
        editor.FindControl<TextBox>("NameBox")!.Text = name;
        Click(editor, "SaveBtn");
        await Until(() => StoredNames().Contains(name));

        // Edit opens the same dialog on the saved palette. Renaming must replace the old name, not
        // add a second entry.
        Click(view, "EditButton");
        editor.FindControl<TextBox>("NameBox")!.Text = name + "b";
        Click(editor, "SaveBtn");
        await Until(() => StoredNames().Contains(name + "b") && !StoredNames().Contains(name));

        var palette = UserPalettes.All.Single(p => p.Name == name + "b");
        Click(view, "CopyHexButton");
        var c = palette.Colors[0];
        // Copy hex puts the first colour on the clipboard as # and upper-case RRGGBB.
        await Until(() => Clipboard(view) == $"#{c.R:X2}{c.G:X2}{c.B:X2}");

        Click(view, "DeleteButton");
        Assert.Contains(name + "b", StoredNames()); // first press only asks SURE?
        Click(view, "DeleteButton");
        Assert.DoesNotContain(name + "b", StoredNames());
    }

    [AvaloniaFact]
    public async Task PaletteFile_ImportedThroughAiGenPaletteCombo()
    {
        // A three-colour palette file that the combo's import entry loads through the open picker.
        var gpl = Path.Combine(Path.GetTempPath(), $"px-{Guid.NewGuid():N}.gpl");
        File.WriteAllText(gpl, "GIMP Palette\nName: t\n#\n255 0 0 red\n0 255 0 green\n0 0 255 blue\n");
        var view = Show(new GenerateView(), Files.With(open: gpl));
        var combo = view.GetLogicalDescendants().OfType<ComboBox>().Single(b => b.Name == "PaletteBox");
        // Index 2 is the combo's import entry. Picking it opens the picker, and the combo then
        // shows ⤓ and the file name.
        combo.SelectedIndex = 2;
        var chips = view.GetLogicalDescendants().OfType<WrapPanel>().Single(p => p.Name == "ChipsPanel");
        // The chips appear once the three colours have loaded.
        await Until(() => chips.Children.Count == 3);
        Assert.Equal("⤓ " + Path.GetFileName(gpl), combo.SelectedItem);
        File.Delete(gpl);
    }

    [AvaloniaTheory]
    [InlineData("0")]
    [InlineData("2.5")]
    [InlineData("28")] // 8192 px / 300 px = 27 is the largest scale for a 300 px side
    public void ExportScale_RefusesScalesOutsideOneToMax(string scale)
    {
        var dialog = Show(new ExportScaleDialog(), Files.With());
        // The task from ShowAsync(300, 40) must stay pending while the typed scale is rejected,
        // and the error must name 27 as the limit.
        var chosen = dialog.ShowAsync(300, 40);
        dialog.FindControl<TextBox>("ScaleBox")!.Text = scale;
        Click(dialog, "ExportBtn");
        Assert.False(chosen.IsCompleted);
        Assert.Equal(Pixelizer.Desktop.I18n.Localizer.T("ExpErrScale", 27), dialog.FindControl<TextBlock>("ErrorText")!.Text);
    }

    /// <summary>
    /// Closes every window a test opened so the next test starts without them.
    /// </summary>
    public void Dispose() => TestApp.CloseAll();

    // ---------- helpers ----------

    private static T Show<T>(T view, Files files) where T : Control
    {
        // The view needs a real window, because its pickers and clipboard come from its TopLevel.
        var window = new Window { Width = 1400, Height = 900, Content = view };
        // Replacing the private _storageProvider field before Show sends every picker call to
        // files.
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(window, files.Provider());
        window.Show();
        return view;
    }

    /// <summary>A 64×48 photo-like gradient.</summary>
    private static string DrawPhoto()
    {
        // Each call writes a newly named file. The channels stay within a byte: 63*4 = 252, 47*5 =
        // 235 and 255 - 126 = 129.
        var path = Path.Combine(Path.GetTempPath(), $"px-photo-{Guid.NewGuid():N}.png");
        using var image = new Image<Rgba32>(64, 48);
        for (var y = 0; y < 48; y++)
            for (var x = 0; x < 64; x++)
                image[x, y] = new Rgba32((byte)(x * 4), (byte)(y * 5), (byte)(255 - x * 2));
        image.SaveAsPng(path);
        return path;
    }

    private static Image<Rgba32>? Result(PixelizeView view) => (Image<Rgba32>?)Field(view, "_resultImage");

    /// <summary>Does <paramref name="change"/> and waits for the pixelization it starts.</summary>
    private static async Task<Image<Rgba32>> Run(PixelizeView view, Action change)
    {
        var before = Result(view);
        change();
        // The { } pattern skips a null result. The result must be a different object from before,
        // and the view idle, before it counts as done.
        await Until(() => Result(view) is { } now && now != before && Idle(view));
        return Result(view)!.Clone(); // the view disposes its result on the next run
    }

    /// <summary>No pixelization running, queued or waiting out the slider debounce.</summary>
    private static bool Idle(PixelizeView view) =>
        !(bool)Field(view, "_running")! && !(bool)Field(view, "_pendingRun")!
        && !((Avalonia.Threading.DispatcherTimer)Field(view, "_debounceTimer")!).IsEnabled;

    /// <summary>
    /// Reads private view state by reflection; a missing field name fails with a
    /// NullReferenceException.
    /// </summary>
    private static object? Field(PixelizeView view, string name) =>
        typeof(PixelizeView).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(view);

    private static HashSet<Rgba32> Colors(Image<Rgba32> image) => Pixels(image).ToHashSet();

    private static Rgba32[] Pixels(Image<Rgba32> image)
    {
        // Copies the pixels row by row into a flat array, so two same-size images compare pixel by
        // pixel.
        var pixels = new Rgba32[image.Width * image.Height];
        image.CopyPixelDataTo(pixels);
        return pixels;
    }

    private static async Task Until(Func<bool> done)
    {
        // Waits up to 400 times 25 ms, about 10 s, then asserts so a timeout fails the test.
        for (var i = 0; i < 400 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    /// <summary>
    /// Takes the first logical descendant with that name and throws if there is none.
    /// </summary>
    private static T Find<T>(Control root, string name) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().First(c => c.Name == name);

    private static void Click(Control root, string button) =>
        Find<Button>(root, button).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// A layout pass first keeps the target's position current. Then the left button is pressed and
    /// released 8 px inside it.
    /// </summary>
    private static void PressAt(Control root, Control target)
    {
        var window = (Window)TopLevel.GetTopLevel(root)!;
        window.UpdateLayout();
        var at = target.TranslatePoint(new Avalonia.Point(8, 8), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
    }

    private static string? Clipboard(Control view) =>
        TopLevel.GetTopLevel(view)!.Clipboard!.GetTextAsync().GetAwaiter().GetResult();

    /// <summary>
    /// Reads the names straight from the saved JSON array, so the checks see what reached the file,
    /// not an in-memory list.
    /// </summary>
    private static List<string> StoredNames()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fleck", "palettes.json");
        using var json = JsonDocument.Parse(File.ReadAllText(path));
        return json.RootElement.EnumerateArray().Select(e => e.GetProperty("Name").GetString()!).ToList();
    }

    /// <summary>Stands in for the OS file pickers: "opens" and "saves" fixed paths. Avalonia's storage
    /// interfaces are not implementable in code, so the provider is a runtime proxy and the files are
    /// Avalonia's own local-file items.</summary>
    internal sealed class Files
    {
        /// <summary>
        /// A null path makes the open picker return an empty list and the save picker return null.
        /// </summary>
        private string? _open;
        private string? _save;

        public static Files With(string? open = null, string? save = null) => new() { _open = open, _save = save };

        public IStorageProvider Provider()
        {
            // DispatchProxy.Create takes no arguments, so Files is set on the proxy afterwards.
            var provider = DispatchProxy.Create<IStorageProvider, Picker>();
            ((Picker)(object)provider).Files = this;
            return provider;
        }

        private static IStorageFile File(string path) => (IStorageFile)Activator.CreateInstance(
            typeof(IStorageFile).Assembly.GetType("Avalonia.Platform.Storage.FileIO.BclStorageFile")!, new FileInfo(path))!;

        public class Picker : DispatchProxy
        {
            internal Files Files = null!;

            /// <summary>
            /// CanOpen and CanSave report true so the views offer both pickers; any other member
            /// throws.
            /// </summary>
            protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
            {
                "get_CanOpen" or "get_CanSave" => true,
                "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(
                    Files._open is { } open ? [File(open)] : []),
                "SaveFilePickerAsync" => Task.FromResult(Files._save is { } save ? File(save) : null),
                _ => throw new NotSupportedException(method.Name),
            };
        }
    }
}
