/*
 * Headless tests of the tile-map editor, the room editor for .yyp projects, and the tile picker
 * and map canvas on their own. Most tests save a small map or write a project fixture around a
 * 64×16 atlas of four coloured 16 px tiles. They open it through Open, which hosts the window,
 * opens the path and activates the tab. They then tap, drag and press keys at cell centres that
 * CellPoint computes from the canvas's zoom and centring. Results are read from the canvas
 * composite, the map model or the file on disk. Private view methods are reached by reflection
 * through Call.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Pixelizer.Core.Tiles;
using Pixelizer.Desktop.Editor;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Point = Avalonia.Point;

namespace Pixelizer.Tests;

/// <summary>The tile-map editor (issue 9) and the GameMaker room editor (issue 10), headless.</summary>
public class TileEditorTests
{
    // Tile colours of the test atlas: tile 0 is opaque grey so that a cell wrongly read as tile #0 shows.
    private static readonly Rgba32[] TileColors =
        { new(128, 128, 128), new(255, 0, 0), new(0, 0, 255), new(0, 255, 0) };

    // ---------- helpers ----------

    private static string TempDir()
    {
        // A fresh GUID-named folder per call keeps the saved maps and projects of different tests
        // apart.
        string dir = Path.Combine(Path.GetTempPath(), "pixelizer-tiles-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A 4×1 atlas of 16 px tiles in <see cref="TileColors"/>.</summary>
    private static Image<Rgba32> Atlas()
    {
        // Each pixel takes the colour of the tile its column falls in, x/16: x = 20 belongs to
        // tile 1, which is red.
        var img = new Image<Rgba32>(64, 16);
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 64; x++)
                img[x, y] = TileColors[x / 16];
        return img;
    }

    /// <summary>
    /// Columns 4 and Count 4 match the single row of the 64×16 atlas.
    /// </summary>
    private static Tileset NewTileset() => new()
    { Atlas = Atlas(), Name = "t", TileWidth = 16, TileHeight = 16, Columns = 4, Count = 4 };

    private static Window Host(Control view)
    {
        // A fixed 1280×860 window gives each view the same room to fit its map into; RunJobs lets
        // the first layout happen.
        var window = new Window { Width = 1280, Height = 860, Content = view };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    private static T Find<T>(Control view, string name) where T : Control => view.FindControl<T>(name)!;

    private static void Click(Button button)
    {
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Finds a non-public instance method whose parameters fit the runtime types of args and
    /// invokes it. Overloads are therefore told apart by what the test actually passes.
    /// </summary>
    private static object? Call(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, args.Select(a => a.GetType()).ToArray())!
            .Invoke(target, args);

    /// <summary>Window point at the middle of a map cell (the canvas centres the fitted map).</summary>
    private static Point CellPoint(Window w, TilemapCanvas canvas, TileMap map, int cx, int cy)
    {
        // The map is fitted and centred, so its origin sits half the leftover space in from each
        // edge. At 500%, a 64×48 map in a 400×300 canvas starts at ((400−320)/2, (300−240)/2) =
        // (40,30), and cell (2,1) is centred at (40+2.5·80, 30+1.5·80) = (240,150).
        double z = canvas.ZoomPercent / 100.0;
        double ox = (canvas.Bounds.Width - map.PixelWidth * z) / 2, oy = (canvas.Bounds.Height - map.PixelHeight * z) / 2;
        var local = new Point(ox + (cx + 0.5) * canvas.TileWidth * z, oy + (cy + 0.5) * canvas.TileHeight * z);
        // Checks the computed point against the canvas's own hit test, so a layout mismatch fails
        // here rather than as a wrong cell later.
        Assert.Equal((cx, cy), canvas.CellAt(local));
        return canvas.TranslatePoint(local, w)!.Value;
    }

    private static void Tap(Window w, Point p, MouseButton button = MouseButton.Left)
    {
        w.MouseDown(p, button);
        w.MouseUp(p, button);
        Dispatcher.UIThread.RunJobs();
    }

    private static void Drag(Window w, Point from, Point to, MouseButton button)
    {
        w.MouseDown(from, button);
        // Besides the end point, one move lands at the midpoint; neither move carries a button
        // modifier.
        w.MouseMove(new Point((from.X + to.X) / 2, (from.Y + to.Y) / 2));
        w.MouseMove(to);
        w.MouseUp(to, button);
        Dispatcher.UIThread.RunJobs();
    }

    private static void Press(Window w, Key key, RawInputModifiers mods = RawInputModifiers.None)
    {
        w.KeyPress(key, mods);
        w.KeyRelease(key, mods);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Clicks tile <paramref name="index"/> of the (single-row) picker.</summary>
    private static void PickTile(Window w, TilePicker picker, int index)
    {
        // The picker here shows a single row of four tiles, so each tile takes a quarter of its
        // width; the tap lands in the middle of the column given by index.
        double cell = picker.Bounds.Width / 4;
        Tap(w, picker.TranslatePoint(new Point((index + 0.5) * cell, picker.Bounds.Height / 2), w)!.Value);
    }

    /// <summary>
    /// Samples the centre pixel of a 16 px cell in the row-major composite: cell (1,1) of a 64 px
    /// wide map is index 24·64 + 24 = 1560.
    /// </summary>
    private static uint PixelAt(TilemapCanvas canvas, TileMap map, int cx, int cy) =>
        canvas.CompositePixels![(cy * 16 + 8) * map.PixelWidth + cx * 16 + 8];

    private static string SaveMap(string dir, params uint[] cells)
    {
        // A 64×48 px map with one 4×3 layer of 16 px tiles, which is 12 cells. With no cells
        // given, every cell is 0, which the export test shows renders transparent, unlike tile 0's
        // grey.
        var map = new TileMap(64, 48) { Name = "m" };
        map.Layers.Add(new TileLayer { Name = "A", Width = 4, Height = 3, Tileset = NewTileset(), Cells = cells.Length > 0 ? cells : new uint[12] });
        string path = Path.Combine(dir, "m.fleckmap");
        FleckTileMap.Save(path, map);
        return path;
    }

    /// <summary>Hosts the view, opens a file in it and returns its canvas and map.</summary>
    private static (T View, Window W, TilemapCanvas Canvas, TileMap Map) Open<T>(T view, Action<T> open)
        where T : Control, Pixelizer.Desktop.IFleckTabView
    {
        // Hosts the view first so it has bounds, then opens the file, activates the view as a tab
        // and flushes; the canvas's Map is read only after that.
        var w = Host(view);
        open(view);
        view.OnTabActivated();
        Dispatcher.UIThread.RunJobs();
        var canvas = Find<TilemapCanvas>(view, "MapCanvas");
        return (view, w, canvas, canvas.Map!);
    }

    private static (TileMapEditorView View, Window W, TilemapCanvas Canvas, TileMap Map) OpenMap(string path) =>
        Open(new TileMapEditorView(), v => v.OpenPath(path));

    // ---------- tile-map editor (issue 9) ----------

    [AvaloniaFact]
    public void New_map_dialog_checks_its_sizes_and_starts_a_layer_with_the_linked_tileset()
    {
        var linked = NewTileset();
        var view = new TileMapEditorView(linked);
        var w = Host(view);
        // The new-map dialog is up as soon as the view is hosted. A column count of 0 is refused
        // with an error text, and the dialog stays open.
        Assert.True(Find<Control>(view, "NewMapOverlay").IsVisible);
        Find<TextBox>(view, "NewMapCols").Text = "0";
        Click(Find<Button>(view, "NewMapOkButton"));
        Assert.NotEqual("", Find<TextBlock>(view, "NewMapErrText").Text);
        Assert.True(Find<Control>(view, "NewMapOverlay").IsVisible);

        Find<TextBox>(view, "NewMapCols").Text = "5";
        Find<TextBox>(view, "NewMapRows").Text = "2";
        Click(Find<Button>(view, "NewMapOkButton"));
        var map = Find<TilemapCanvas>(view, "MapCanvas").Map!;
        // 5×2 cells of the linked tileset's 16 px tiles give 80×32 px.
        Assert.Equal((80, 32), (map.PixelWidth, map.PixelHeight));
        Assert.Equal((5, 2, "t"), (map.Layers.Single().Width, map.Layers[0].Height, map.Layers[0].Tileset.Name));

        // Edits of the linked atlas in the sprite editor reach the map through TilesetSync.
        var canvas = Find<TilemapCanvas>(view, "MapCanvas");
        PickTile(w, Find<TilePicker>(view, "Picker"), 1);
        Tap(w, CellPoint(w, canvas, map, 0, 0));
        // Pixel (20,8) of the atlas lies in tile 1 (x 16–31), at (4,8) within the tile. After
        // Notify, the map's composite pixel (4,8), index 8·80+4, shows the new colour in cell
        // (0,0).
        linked.Atlas[20, 8] = new Rgba32(1, 2, 3);
        TilesetSync.Notify(linked);
        Assert.Equal(new Rgba32(1, 2, 3).PackedValue, canvas.CompositePixels![8 * 80 + 4]);
    }

    [AvaloniaFact]
    public void Stamp_and_fill_then_save_and_reopen_give_the_same_cells()
    {
        string path = SaveMap(TempDir());
        var (view, w, canvas, map) = OpenMap(path);

        PickTile(w, Find<TilePicker>(view, "Picker"), 1);
        Drag(w, CellPoint(w, canvas, map, 0, 0), CellPoint(w, canvas, map, 3, 0), MouseButton.Left);  // stamp red
        Drag(w, CellPoint(w, canvas, map, 3, 0), CellPoint(w, canvas, map, 1, 0), MouseButton.Right); // erase 1-3
        Press(w, Avalonia.Input.Key.G);                                 // fill tool
        PickTile(w, Find<TilePicker>(view, "Picker"), 2);
        Tap(w, CellPoint(w, canvas, map, 3, 2));                       // fill the empty rest blue
        Press(w, Avalonia.Input.Key.S, RawInputModifiers.Control);

        // After the right drag, only cell 0 keeps tile 1. The fill from (3,2) floods the connected
        // empty cells, including row 0's erased ones, so the saved file holds a 1 followed by
        // eleven 2s.
        var cells = FleckTileMap.Load(path).Layers[0].Cells;
        Assert.Equal(1u, cells[0]);
        Assert.All(cells.Skip(1), c => Assert.Equal(2u, c));
        Assert.Equal(TileColors[1].PackedValue, PixelAt(canvas, map, 0, 0));
    }

    [AvaloniaFact]
    public async Task Png_tileset_is_sliced_and_painted()
    {
        string dir = TempDir(), png = Path.Combine(dir, "atlas.png");
        using (var atlas = Atlas()) atlas.SaveAsPng(png);
        var view = new TileMapEditorView();
        var w = Host(view);
        Click(Find<Button>(view, "EmptyNewButton"));
        Find<TextBox>(view, "NewMapCols").Text = "4";
        Find<TextBox>(view, "NewMapRows").Text = "3";
        Click(Find<Button>(view, "NewMapOkButton"));

        // The private AddTilesetAsync is started by reflection and left running while the slice
        // dialog is answered. It is awaited only after valid tile sizes are confirmed.
        var adding = (Task)Call(view, "AddTilesetAsync", png)!;
        Dispatcher.UIThread.RunJobs();
        Assert.True(Find<Control>(view, "SliceOverlay").IsVisible);
        Find<TextBox>(view, "SliceTileW").Text = "65";                 // wider than the atlas
        Click(Find<Button>(view, "SliceOkButton"));
        Assert.NotEqual("", Find<TextBlock>(view, "SliceErrText").Text);
        Find<TextBox>(view, "SliceTileW").Text = "16";
        Find<TextBox>(view, "SliceTileH").Text = "16";
        Click(Find<Button>(view, "SliceOkButton"));
        await adding;
        Dispatcher.UIThread.RunJobs();

        var canvas = Find<TilemapCanvas>(view, "MapCanvas");
        var map = canvas.Map!;
        // 16×16 slices of the 64×16 atlas give 4 columns and 4 tiles.
        Assert.Equal((4, 4), (map.Layers.Single().Tileset.Columns, map.Layers[0].Tileset.Count));
        PickTile(w, Find<TilePicker>(view, "Picker"), 3);
        Tap(w, CellPoint(w, canvas, map, 1, 1));
        Assert.Equal(TileColors[3].PackedValue, PixelAt(canvas, map, 1, 1));
    }

    [AvaloniaFact]
    public void Paths_autotile_paints_the_tile_of_each_neighbour_mask()
    {
        string path = SaveMap(TempDir());
        var (view, w, canvas, map) = OpenMap(path);
        // isolated → tile 1, east neighbour → tile 2, west neighbour → tile 3
        var terrain = new int[16];
        terrain[0] = 1; terrain[Autotiler.East] = 2; terrain[Autotiler.West] = 3;
        map.Layers[0].Tileset.Terrain = terrain;
        Press(w, Avalonia.Input.Key.T);
        Drag(w, CellPoint(w, canvas, map, 1, 1), CellPoint(w, canvas, map, 2, 1), MouseButton.Left);
        // After the two-cell stroke, (1,1) has an east neighbour and (2,1) a west one. In the
        // 4-wide layer they are cells 1·4+1 = 5 and 6, holding tiles 2 and 3.
        Assert.Equal(new uint[] { 2, 3 }, new[] { map.Layers[0].Cells[5], map.Layers[0].Cells[6] });
    }

    [AvaloniaFact]
    public void Layer_reorder_and_delete_change_the_composite_and_undo_restores()
    {
        var cells = new uint[12];
        cells[0] = 2;
        string path = SaveMap(TempDir(), cells);
        var (view, w, canvas, map) = OpenMap(path);
        Click(Find<Button>(view, "AddLayerButton"));                   // new empty layer on top
        PickTile(w, Find<TilePicker>(view, "Picker"), 1);
        Tap(w, CellPoint(w, canvas, map, 0, 0));
        Assert.Equal(TileColors[1].PackedValue, PixelAt(canvas, map, 0, 0));

        // Finds a layer row's button by its glyph. Row 0 is the new top layer, as the ↓ press
        // below shows by exposing tile 2 underneath.
        Button RowButton(int row, string glyph) => ((Control)Find<StackPanel>(view, "LayersPanel").Children[row])
            .GetLogicalDescendants().OfType<Button>().First(b => (string?)b.Content == glyph);
        Click(RowButton(0, "↓"));
        Assert.Equal(TileColors[2].PackedValue, PixelAt(canvas, map, 0, 0));
        // After the move, row 0 is the original layer, so deleting it leaves only the painted
        // layer, and tile 1 shows again.
        Click(RowButton(0, "✕"));
        Assert.Equal(TileColors[1].PackedValue, PixelAt(canvas, map, 0, 0));
        Assert.Single(map.Layers);

        // Ctrl+Z undoes just the delete: both layers return in the moved order, with tile 2 on
        // top.
        Press(w, Avalonia.Input.Key.Z, RawInputModifiers.Control);
        Assert.Equal(2, map.Layers.Count);
        Assert.Equal(TileColors[2].PackedValue, PixelAt(canvas, map, 0, 0));
    }

    [AvaloniaFact]
    public void Project_palette_recolours_every_tileset_and_the_thumbnail()
    {
        var cells = new uint[12];
        cells[0] = 1;
        var (view, _, _, _) = OpenMap(SaveMap(TempDir(), cells));
        var doc = (Pixelizer.Desktop.Projects.IProjectDocument)view;
        // A one-colour project palette recolours the tilesets. The thumbnail pixel (8,8), inside
        // cell 0's tile 1, turns the palette's green, and the view counts this as an unsaved
        // change.
        doc.ApplyProjectPalette(new Pixelizer.Desktop.FleckPalette("p", "", new[] { new Rgba32(0, 200, 0) }));
        using var thumb = doc.RenderThumbnail()!;
        Assert.Equal(new Rgba32(0, 200, 0), thumb[8, 8]);
        Assert.True(((Pixelizer.Desktop.UnsavedChangesGuard.IUnsavedChangesTab)view).HasUnsavedChanges);
    }

    [AvaloniaFact]
    public async Task Export_writes_the_composite_png()
    {
        var cells = new uint[12];
        cells[0] = 1;
        string dir = TempDir(), png = Path.Combine(dir, "out.png");
        var (view, w, _, _) = OpenMap(SaveMap(dir, cells));
        // Swaps the window's private storage provider for a test provider whose save picker
        // answers with png, so Export writes there without a real dialog.
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(w, PixelizeTests.Files.With(save: png).Provider());
        Click(Find<Button>(view, "ExportButton"));
        // Export completes asynchronously, so the test polls for the file up to 200 × 25 ms, about
        // 5 s.
        for (int i = 0; i < 200 && !File.Exists(png); i++) await Task.Delay(25);
        using var image = SixLabors.ImageSharp.Image.Load<Rgba32>(png);
        Assert.Equal((64, 48), (image.Width, image.Height));
        // Cell 0 holds tile 1 and cell 1 is empty, so pixel (24,8) is fully transparent.
        Assert.Equal((TileColors[1], 0), (image[8, 8], image[24, 8].A));
    }

    [AvaloniaFact]
    public void Tile_picker_drag_selects_a_rectangle_in_either_direction()
    {
        // 128 px of width for 4 columns makes each tile 32 px on screen, and Count 8 gives two
        // rows; At(col,row) hits the centre of a shown tile.
        var picker = new TilePicker { Width = 128, Tileset = new Tileset { Atlas = new Image<Rgba32>(64, 32), Name = "t", TileWidth = 16, TileHeight = 16, Columns = 4, Count = 8 } };
        var w = Host(picker);
        var got = new List<(int, int, int, int)>();
        picker.RegionSelected += (c, r, cs, rs) => got.Add((c, r, cs, rs));
        Point At(int col, int row) => picker.TranslatePoint(new Point(col * 32 + 16, row * 32 + 16), w)!.Value;

        // The drag goes up-left from (3,1) to (1,0). The press reports the single pressed tile,
        // and the last report is the normalised rectangle starting at column 1, row 0, three tiles
        // wide and two high.
        Drag(w, At(3, 1), At(1, 0), MouseButton.Left);
        Assert.Equal((3, 1, 1, 1), got[0]);
        Assert.Equal((1, 0, 3, 2), got[^1]);
    }

    [AvaloniaFact]
    public void Tilemap_canvas_hit_tests_cells_at_other_zooms()
    {
        var canvas = new TilemapCanvas { Map = new TileMap(64, 48) };
        var w = new Window { Width = 400, Height = 300, Content = canvas };
        w.Show();
        Dispatcher.UIThread.RunJobs();
        canvas.FitToView();
        var pressed = new List<(int, int)>();
        canvas.CellPressed += (x, y, _) => pressed.Add((x, y));

        Assert.Equal(500, canvas.ZoomPercent);                         // (400-48)/64, (300-48)/48 → 5×
        // At 5× the 320×240 map sits at (40,30) with 80 px cells, so (210,120) is cell (2,1).
        Tap(w, new Point(40 + 2 * 80 + 10, 30 + 80 + 10));
        canvas.ZoomIn();                                               // 6×, around the centre
        Assert.Equal(600, canvas.ZoomPercent);
        // At 6× the map is 384×288, centred at (8,6) with 96 px cells, so (109,203) is cell (1,2).
        Tap(w, new Point(8 + 96 + 5, 6 + 2 * 96 + 5));
        Assert.Equal(new[] { (2, 1), (1, 2) }, pressed);
    }

    // ---------- GameMaker room editor (issue 10) ----------

    private static string GameMakerProject(string root)
    {
        // Writes the project fixture around the atlas and returns its .yyp path; the atlas image
        // is disposed once written.
        using var atlas = Atlas();
        return GameMakerFixture.Write(root, atlas);
    }

    private static (RoomEditorView View, Window W, TilemapCanvas Canvas, TileMap Map) OpenRoom(string yyp) =>
        Open(new RoomEditorView(), v => v.OpenPath(yyp));

    private static uint[] SavedCells(string roomYy)
    {
        // Reads the first room layer's compressed tile data and decompresses it into the 12 cells
        // of the 4×3 layer.
        var tiles = JsonNode.Parse(File.ReadAllText(roomYy))!["layers"]![0]!["tiles"]!;
        return TileDataCodec.Decompress(tiles["TileCompressedData"]!.AsArray().Select(n => n!.GetValue<long>()).ToList(), 12);
    }

    [AvaloniaFact]
    public void Room_stamp_fill_and_right_drag_erase_save_into_the_yy_with_a_bak()
    {
        string dir = TempDir(), yyp = GameMakerProject(dir), yy = Path.Combine(dir, "rooms/room1/room1.yy");
        var (view, w, canvas, map) = OpenRoom(yyp);
        Assert.Equal(0u, PixelAt(canvas, map, 0, 0));                  // a GameMaker-empty cell stays empty

        PickTile(w, Find<TilePicker>(view, "Picker"), 1);
        Drag(w, CellPoint(w, canvas, map, 0, 0), CellPoint(w, canvas, map, 3, 0), MouseButton.Left);
        Drag(w, CellPoint(w, canvas, map, 3, 0), CellPoint(w, canvas, map, 1, 0), MouseButton.Right);
        Press(w, Avalonia.Input.Key.G);
        PickTile(w, Find<TilePicker>(view, "Picker"), 2);
        Tap(w, CellPoint(w, canvas, map, 0, 2));
        Press(w, Avalonia.Input.Key.S, RawInputModifiers.Control);

        // The right drag erased cells 1-3 of row 0, so the fill reached them through the
        // (GameMaker-)empty rest of the room.
        Assert.True(File.Exists(yy + ".bak"));
        Assert.Equal(new uint[] { 1 }.Concat(Enumerable.Repeat(2u, 11)), SavedCells(yy));
    }

    [AvaloniaFact]
    public void Room_undo_then_save_writes_the_undone_state()
    {
        string dir = TempDir(), yyp = GameMakerProject(dir), yy = Path.Combine(dir, "rooms/room1/room1.yy");
        var (view, w, canvas, map) = OpenRoom(yyp);
        PickTile(w, Find<TilePicker>(view, "Picker"), 3);
        Tap(w, CellPoint(w, canvas, map, 0, 0));
        Tap(w, CellPoint(w, canvas, map, 1, 0));
        // Undo removes only the second tap. The later tap at (2,0) and the Save button then write
        // 3,0,3,0 to the first row of the room file.
        Press(w, Avalonia.Input.Key.Z, RawInputModifiers.Control);
        Tap(w, CellPoint(w, canvas, map, 2, 0));
        Click(Find<Button>(view, "SaveButton"));
        Assert.Equal(new uint[] { 3, 0, 3, 0 }, SavedCells(yy).Take(4));
    }

    [AvaloniaFact]
    public void Room_new_room_and_new_layer_are_written_to_the_project()
    {
        string dir = TempDir(), yyp = GameMakerProject(dir), yy = Path.Combine(dir, "rooms/room1/room1.yy");
        var (view, _, _, _) = OpenRoom(yyp);
        Click(Find<Button>(view, "AddLayerButton"));
        Click(Find<Button>(view, "SaveButton"));
        var layers = JsonNode.Parse(File.ReadAllText(yy))!["layers"]!.AsArray();
        // Counts GMRTileLayer entries: the room's existing tile layer plus the one just added make
        // two.
        Assert.Equal(2, layers.Count(l => (string?)l!["resourceType"] == "GMRTileLayer"));

        // A new room is written as rooms/room_1/room_1.yy and registered in the .yyp.
        Click(Find<Button>(view, "NewRoomButton"));
        Assert.True(File.Exists(Path.Combine(dir, "rooms/room_1/room_1.yy")));
        Assert.Contains("rooms/room_1/room_1.yy", File.ReadAllText(yyp));
    }

    [AvaloniaFact]
    public void Room_export_writes_the_png_at_the_chosen_scale()
    {
        var (view, w, canvas, map) = OpenRoom(GameMakerProject(TempDir()));
        PickTile(w, Find<TilePicker>(view, "Picker"), 1);
        Tap(w, CellPoint(w, canvas, map, 0, 0));
        using var stream = new MemoryStream();
        // Calls the private WriteScaledPng at scale 3, so the 64×48 room becomes 192×144. Cell 0
        // covers pixels 0–47, so (47,47) is tile 1, and (48,0) falls in the empty cell 1.
        Call(view, "WriteScaledPng", stream, 3);
        using var png = SixLabors.ImageSharp.Image.Load<Rgba32>(stream.ToArray());
        Assert.Equal((192, 144), (png.Width, png.Height));
        Assert.Equal(TileColors[1], png[47, 47]);
        Assert.Equal(0, png[48, 0].A);
    }
}
