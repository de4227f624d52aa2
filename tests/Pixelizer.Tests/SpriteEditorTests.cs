/*
 * Drives the sprite editor end to end in a headless window. Each test opens a SpriteEditorView on
 * a document, feeds it synthetic mouse and key input, then checks either the canvas composite or
 * the document itself. Open builds the window and the Ed record. Ed's helpers turn document cells
 * into window points through the canvas's own mapping, and they flush the UI dispatcher after each
 * gesture so results are in place before any assertion. Colours are compared as packed uints:
 * Primary is the left button's starting colour and Secondary is palette entry 0, which RightPick
 * gives to the right button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Pixelizer.Desktop;
using Pixelizer.Desktop.Editor;
using Pixelizer.Desktop.I18n;

namespace Pixelizer.Tests;

/// <summary>The sprite editor's jobs, driven through SpriteEditorView with mouse and keys.</summary>
public class SpriteEditorTests
{
    /// <summary>
    /// Packed colours of the first built-in palette. Open hands them to every view as its palette,
    /// which is why Secondary, the right-click pick of swatch 0, is Riso[0].
    /// </summary>
    private static readonly uint[] Riso = FleckPalettes.Builtins[0].Packed();
    private static readonly uint Primary = PixelDocument.PackHex("#a9e838"); // the editor's start colour
    private static readonly uint Secondary = Riso[0];                       // right button = palette[0]

    /// <summary>
    /// Holds one test's window, view and document; `using var ed` closes the window through Dispose
    /// when the test ends.
    /// </summary>
    private sealed record Ed(Window Win, SpriteEditorView View, PixelDocument Doc) : IDisposable
    {
        public void Dispose() => Win.Close();

        public EditorCanvas Canvas => View.FindControl<EditorCanvas>("EdCanvas")!;
        public T Find<T>(string name) where T : Control => View.FindControl<T>(name)!;

        /// <summary>Window point at the centre of document cell (x, y).</summary>
        public Point Cell(int x, int y)
        {
            // Maps two canvas points 100 px apart into document coordinates to recover the
            // canvas's offset and scale, then inverts that linear mapping at the cell centre.
            // Example: if (0,0) maps to (-2,-1) and (100,100) maps to (8,9), there are 10 cells
            // per 100 px, so cell (3,4) lands at ((3.5+2)*10, (4.5+1)*10) = (55,55) on the canvas.
            // That point is then translated into window coordinates, which the headless input
            // expects.
            var (ax, ay) = Canvas.DocPointAt(new Point(0, 0));
            var (bx, by) = Canvas.DocPointAt(new Point(100, 100));
            var p = new Point((x + 0.5 - ax) * 100 / (bx - ax), (y + 0.5 - ay) * 100 / (by - ay));
            return Canvas.TranslatePoint(p, Win)!.Value;
        }

        /// <summary>
        /// Moves to the start cell first and presses there. It then makes a single move to the end
        /// cell carrying the held button's modifier, as a real drag reports it, and releases. When
        /// from equals to, the result is a one-cell click stroke.
        /// </summary>
        public void Drag((int X, int Y) from, (int X, int Y) to, MouseButton button = MouseButton.Left)
        {
            var mod = button == MouseButton.Left ? RawInputModifiers.LeftMouseButton : RawInputModifiers.RightMouseButton;
            Win.MouseMove(Cell(from.X, from.Y));
            Win.MouseDown(Cell(from.X, from.Y), button);
            Win.MouseMove(Cell(to.X, to.Y), mod);
            Win.MouseUp(Cell(to.X, to.Y), button);
            Dispatcher.UIThread.RunJobs();
        }

        public void Click(Control c)
        {
            var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), Win)!.Value;
            Win.MouseDown(p, MouseButton.Left);
            Win.MouseUp(p, MouseButton.Left);
            Dispatcher.UIThread.RunJobs();
        }

        public void Key(Key key, RawInputModifiers mods = RawInputModifiers.None)
        {
            Win.KeyPress(key, mods, PhysicalKey.None, null);
            Win.KeyRelease(key, mods, PhysicalKey.None, null);
            Dispatcher.UIThread.RunJobs();
        }

        /// <summary>
        /// Reads the row-major composite at y*Width+x; in the default 16×16 document, cell (7,3) is
        /// index 55.
        /// </summary>
        public uint Shown(int x, int y) => Canvas.CompositePixels![y * Doc.Width + x];
    }

    private static Ed Open(PixelDocument? doc = null)
    {
        // A 16×16 default, with a "Pixels" layer added only when the document has none, so tests
        // can pass in prepared multi-frame documents unchanged.
        doc ??= new PixelDocument(16, 16);
        if (doc.Layers.Count == 0) doc.AddLayer("Pixels");
        var view = new SpriteEditorView(doc, ("RISO-16", Riso), "test");
        var win = new Window { Width = 1000, Height = 700, Content = view };
        win.Show();
        Dispatcher.UIThread.RunJobs();
        view.OnTabActivated();
        return new Ed(win, view, doc);
    }

    /// <summary>Right-clicks palette swatch i: the right button's colour (opaque).</summary>
    private static void RightPick(Ed ed, int i)
    {
        var swatch = (Control)ed.Find<WrapPanel>("PalettePanel").Children[i];
        var p = swatch.TranslatePoint(new Point(5, 5), ed.Win)!.Value;
        ed.Win.MouseDown(p, MouseButton.Right);
        ed.Win.MouseUp(p, MouseButton.Right);
    }

    private static void Press(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public void Line_then_right_button_fill_stops_at_the_line()
    {
        using var ed = Open();
        RightPick(ed, 0);
        ed.Key(Key.L);
        // L picks the line tool and the stroke covers all 16 columns of row 3 in Primary; G then
        // picks fill, and a right click at (0,0) fills with Secondary.
        ed.Drag((0, 3), (15, 3));
        ed.Key(Key.G);
        ed.Drag((0, 0), (0, 0), MouseButton.Right);

        // The full-width line splits the canvas: row 1 above it is filled, row 10 below it stays
        // transparent, and the line itself keeps Primary.
        Assert.Equal(Primary, ed.Shown(7, 3));
        Assert.Equal(Secondary, ed.Shown(9, 1));
        Assert.Equal(0u, ed.Shown(9, 10));
    }

    [AvaloniaFact]
    public void Moving_a_layer_down_changes_the_composite()
    {
        using var ed = Open();
        RightPick(ed, 0);
        ed.Drag((2, 2), (2, 2));                              // pencil on "Pixels"
        Press(ed.Find<Button>("AddLayerBtn"));                // new front layer, active
        ed.Drag((2, 2), (2, 2), MouseButton.Right);
        Assert.Equal(Secondary, ed.Shown(2, 2));

        // Takes the first enabled ▼ among the layer rows. After pressing it, the primary pixel on
        // "Pixels" is the one shown at (2,2), so the layer order changed.
        var down = ed.Find<StackPanel>("LayersPanel").GetLogicalDescendants().OfType<Button>()
            .First(b => "▼".Equals(b.Content) && b.IsEnabled);
        Press(down);

        Assert.Equal(Primary, ed.Shown(2, 2));
    }

    [AvaloniaFact]
    public void Undo_and_redo_step_through_history()
    {
        using var ed = Open();
        ed.Drag((1, 1), (4, 1));
        // One drag is one history step: a single Ctrl+Z clears cell 3 of the four-cell stroke, and
        // Ctrl+Y brings it back.
        ed.Key(Key.Z, RawInputModifiers.Control);
        Assert.Equal(0u, ed.Shown(3, 1));
        ed.Key(Key.Y, RawInputModifiers.Control);
        Assert.Equal(Primary, ed.Shown(3, 1));
    }

    [AvaloniaFact]
    public void Select_all_and_rotate_moves_the_pixels()
    {
        using var ed = Open();
        ed.Drag((1, 0), (1, 0));
        ed.Key(Key.A, RawInputModifiers.Control);
        ed.Key(Key.R);
        Assert.Equal(0u, ed.Shown(1, 0));
        // Ctrl+A then R moves the pixel at (1,0) to (15,1) and empties its old cell. This matches
        // a clockwise quarter turn of the 16×16 selection, which maps (x,y) to (15−y, x).
        Assert.Equal(Primary, ed.Shown(15, 1));
    }

    [AvaloniaFact]
    public void Swap_recolours_every_frame()
    {
        var doc = new PixelDocument(8, 8);
        doc.AddLayer("Pixels");
        doc.InsertFrame(1);
        doc.ActiveFrameIndex = 0;
        foreach (var layer in doc.AllLayers) doc.SetPixel(layer, 1, 1, Primary);
        using var ed = Open(doc);

        // Both frames got Primary at (1,1) before the view opened. Replace mode is entered first,
        // and the swatch click then supplies Secondary, which is checked on every layer of every
        // frame, the inactive frame included.
        Press(ed.Find<Button>("PalReplaceBtn"));
        ed.Click((Control)ed.Find<WrapPanel>("PalettePanel").Children[0]);

        Assert.All(doc.AllLayers, l => Assert.Equal(Secondary, l.Get(1, 1)));
    }

    [AvaloniaFact]
    public void Load_palette_snaps_each_colour_and_keeps_its_alpha()
    {
        var doc = new PixelDocument(4, 4);
        doc.AddLayer("Pixels").Set(1, 1, PixelDocument.Pack(250, 10, 10, 128));
        using var ed = Open(doc);

        Press(ed.Find<Button>("PalLoadBtn"));
        ed.Win.UpdateLayout();
        var dialog = ed.View.GetLogicalDescendants().OfType<LoadPaletteDialog>().Single();
        ed.Click((Control)dialog.FindControl<Panel>("PaletteList")!.Children[0]);
        Press(dialog.FindControl<Button>("ApplyBtn")!);
        Dispatcher.UIThread.RunJobs();

        var p = doc.Layers[0].Get(1, 1);
        // Alpha 128 survives the load while the colour itself is snapped: with full alpha put back
        // it must be one of the first palette's colours.
        Assert.Equal(128u, p >> 24);
        Assert.Contains(p | 0xFF000000, FleckPalettes.All[0].Packed());
    }

    [AvaloniaTheory]
    [InlineData(AnimDirection.PingPong, 0, new[] { 0, 1, 2, 1, 0 })]
    [InlineData(AnimDirection.Reverse, 0, new[] { 0, 2, 1, 0 })]
    [InlineData(AnimDirection.Forward, 1, new[] { 0, 1, 2 })]
    public void A_pinned_tag_plays_its_direction_and_repeats(AnimDirection dir, int repeat, int[] expected)
    {
        var doc = new PixelDocument(8, 8);
        doc.AddLayer("Pixels");
        doc.InsertFrame(1);
        doc.InsertFrame(2);
        doc.ActiveFrameIndex = 0;
        doc.Tags.Add(new AnimTag { Name = "t", From = 0, To = 2, Direction = dir, Repeat = repeat });
        using var ed = Open(doc);

        ed.Click((Control)ed.Find<Canvas>("TagBand").Children[0]);   // pin the tag
        var playback = ed.Find<StackPanel>("PlaybackPanel");
        bool Playing() => Equals(ToolTip.GetTip(playback.Children[1]), Localizer.T("EdFramePauseTip"));
        Press((Button)playback.Children[1]);                          // play
        // While playing, "next" takes the playback timer's own step (Advance(1)). Pressed here with
        // no dispatcher run in between, so the timer never ticks and the order is exact.
        var seen = new List<int> { doc.ActiveFrameIndex };
        for (int i = 0; i < 8 && Playing(); i++)
        {
            Press((Button)playback.Children[2]);
            if (Playing()) seen.Add(doc.ActiveFrameIndex);
        }

        // With Repeat 0 playback keeps going, so only the first expected.Length of up to nine
        // recorded frames are compared. A positive Repeat stops play after its run, so the whole
        // list must match: Forward once gives 0,1,2 and nothing more. Reverse starts at the active
        // frame 0 and then plays 2,1,0.
        Assert.Equal(expected, repeat > 0 ? seen : seen.Take(expected.Length));
    }

    [AvaloniaFact]
    public void Properties_dialog_Esc_cancels_and_Enter_applies()
    {
        using var ed = Open();
        var dialog = ed.Find<Panel>("RootPanel").Children.OfType<SpritePropertiesDialog>().Single();

        ed.Click(ed.Find<Border>("DocNameButton"));
        Assert.True(dialog.IsVisible);
        ed.Key(Key.Escape);
        Assert.False(dialog.IsVisible);
        Assert.Equal("test", ed.View.DocName);

        ed.Click(ed.Find<Border>("DocNameButton"));
        dialog.FindControl<TextBox>("NameBox")!.Text = "hero";
        dialog.FindControl<TextBox>("WidthBox")!.Text = "20";
        ed.Key(Key.Enter);
        Assert.Equal("hero", ed.View.DocName);
        Assert.Equal(20, ed.Doc.Width);
    }
}
