/*
 * Tests the sprite document model without any UI: layer compositing, snapshot and restore, and
 * round trips through .fleck, .xfleck and .yy files, sheet PNG plus JSON sidecar, and GIF. It also
 * covers flood fill, off-canvas writes and hex colour parsing. Most file tests build the two-frame
 * Sample document, write and read it back, and compare per-frame composites from the Composite
 * helper. Each test instance owns a fresh temporary directory that Dispose deletes with its
 * contents.
 */
using Avalonia;
using Pixelizer.Desktop.Editor;

namespace Pixelizer.Tests;

// The sprite editor's document model and its files: compositing, history, .fleck/.xfleck,
// sheet + JSON sidecar and GIF export/import.
public class SpriteModelTests : IDisposable
{
    /// <summary>
    /// xUnit creates an instance per test, so every test writes into its own temporary folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("spritemodel").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Opaque colours. The packing puts red in the low byte and alpha in the top byte, so Red is
    /// 0xFF0000FF and Blue is 0xFFFF0000, as the composite expectations below read.
    /// </summary>
    private static readonly uint Red = PixelDocument.Pack(255, 0, 0), Blue = PixelDocument.Pack(0, 0, 255);

    // Two frames of 4×3, two layers, a tag, a held frame and an off-canvas pixel.
    private static PixelDocument Sample()
    {
        var doc = new PixelDocument(4, 3) { Fps = 12 };
        doc.AddLayer("back");
        var front = doc.AddLayer("front");
        front.Opacity = 0.5f;
        front.Blend = LayerBlendMode.Multiply;
        doc.SetPixel(doc.Layers[1], 0, 0, Red);
        doc.SetPixel(front, 1, 1, Blue);
        doc.SetPixel(front, -2, 1, Blue);   // overdraw
        var second = doc.InsertFrame(1);
        second.DurationMs = 250;
        doc.SetPixel(second.Layers[1], 3, 2, Blue);
        // Resets the active frame to 0 after the insert, so later edits through ActiveLayer hit
        // frame 0.
        doc.ActiveFrameIndex = 0;
        doc.Tags.Add(new AnimTag { Name = "walk", From = 0, To = 1, Direction = AnimDirection.PingPong, Repeat = 2 });
        return doc;
    }

    private static uint[] Composite(PixelDocument doc, int frame)
    {
        var px = new uint[doc.Width * doc.Height];
        doc.CompositeFrame(frame, px);
        return px;
    }

    [Theory]
    [InlineData(LayerBlendMode.Normal, 1f, 0xFFFF0000u)]           // opaque blue over red
    [InlineData(LayerBlendMode.Normal, 0.5f, 0xFF800080u)]         // half blue over red
    [InlineData(LayerBlendMode.Multiply, 1f, 0xFF000000u)]         // blue × red = black
    [InlineData(LayerBlendMode.Multiply, 0f, 0xFF0000FFu)]         // invisible front layer: red
    public void Composite_applies_order_opacity_and_blend(LayerBlendMode blend, float opacity, uint expected)
    {
        // A 1×1 stack, red behind blue, worked per channel. Normal at 0.5 gives 255·0.5 ≈ 0x80 of
        // red and of blue, which is 0xFF800080. Multiply gives red×blue = 0 in every channel,
        // which is opaque black. Opacity 0 leaves the red back layer showing.
        var doc = new PixelDocument(1, 1);
        doc.AddLayer("back").Pixels[0] = Red;
        var front = doc.AddLayer("front");  // index 0 = the front
        front.Pixels[0] = Blue;
        front.Blend = blend;
        front.Opacity = opacity;
        Assert.Equal(expected, Composite(doc, 0)[0]);
        Assert.Equal(expected, doc.GetVisiblePixel(0, 0));
    }

    [Fact]
    public void Restore_brings_back_pixels_frames_and_the_same_tag_objects()
    {
        var doc = Sample();
        var tag = doc.Tags[0];
        var before = Composite(doc, 0);
        // The snapshot is taken before four kinds of change: a pixel, a removed frame, a renamed
        // tag and a resize. Restore must undo all of them while keeping the very same AnimTag
        // instance, with only its fields put back.
        var snap = doc.Snapshot();

        doc.SetPixel(doc.ActiveLayer, 2, 2, Red);
        doc.RemoveFrameAt(1);
        tag.Name = "run";
        doc.Resize(8, 8);

        doc.Restore(snap);
        Assert.Equal((4, 3, 2), (doc.Width, doc.Height, doc.FrameCount));
        Assert.Equal(before, Composite(doc, 0));
        Assert.Same(tag, doc.Tags[0]);
        Assert.Equal(("walk", 1), (tag.Name, tag.To));
    }

    [Theory]
    [InlineData(".fleck")]
    [InlineData(".xfleck")]
    public void Save_then_load_gives_the_same_document(string ext)
    {
        var doc = Sample();
        var path = Path.Combine(_dir, "hero" + ext);
        var palette = ("Two", new[] { Red, Blue });
        FleckIO.Save(path, doc, palette, "hero", "pal-1", "sub", (2, 3));

        var loaded = FleckIO.Load(path);
        var back = loaded.Document;
        Assert.Equal(("hero", "Two", "pal-1", (2, 3)), (loaded.Name, loaded.Palette.Name, loaded.PaletteId, loaded.Tile!.Value));
        Assert.Equal(palette.Item2, loaded.Palette.Colors);
        Assert.Equal((4, 3, 2, 12.0), (back.Width, back.Height, back.FrameCount, back.Fps));
        // Frame 0 has no duration of its own and loads as null, while frame 1 keeps its 250 ms.
        Assert.Equal(new int?[] { null, 250 }, back.Frames.Select(f => f.DurationMs));
        for (int f = 0; f < 2; f++) Assert.Equal(Composite(doc, f), Composite(back, f));
        var front = back.Frames[0].Layers[0];
        Assert.Equal(("front", 0.5f, LayerBlendMode.Multiply), (front.Name, front.Opacity, front.Blend));
        Assert.Equal(Blue, front.Get(-2, 1));   // the overdraw pixel survives
        var tag = Assert.Single(back.Tags);
        Assert.Equal(("walk", 0, 1, AnimDirection.PingPong, 2), (tag.Name, tag.From, tag.To, tag.Direction, tag.Repeat));
    }

    [Fact]
    public void Xfleck_moved_with_absolute_paths_saves_its_files_in_its_own_folder()
    {
        var made = Path.Combine(_dir, "made", "hero.xfleck");
        var moved = Path.Combine(_dir, "moved", "hero.xfleck");
        Directory.CreateDirectory(Path.GetDirectoryName(made)!);
        Directory.CreateDirectory(Path.GetDirectoryName(moved)!);
        var palette = ("Two", new[] { Red, Blue });
        FleckIO.Save(made, Sample(), palette, "hero");
        // The manifest names its files by absolute paths into the folder it was made in.
        var json = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(made))!;
        foreach (var frame in json["Frames"]!.AsArray())
        {
            // Rewrites each frame's Render entry and each layer's File entry into an absolute path
            // under the made folder, then writes that manifest into the moved folder.
            frame!["Render"] = Path.Combine(Path.GetDirectoryName(made)!, (string)frame["Render"]!);
            foreach (var layer in frame["Layers"]!.AsArray())
                layer!["File"] = Path.Combine(Path.GetDirectoryName(made)!, (string)layer["File"]!);
        }
        File.WriteAllText(moved, json.ToJsonString());
        var before = Directory.GetFiles(Path.GetDirectoryName(made)!, "*", SearchOption.AllDirectories).ToDictionary(f => f, File.ReadAllBytes);

        var doc = FleckIO.Load(moved).Document;
        doc.SetPixel(doc.ActiveLayer, 2, 2, Red);
        FleckIO.Save(moved, doc, palette, "hero");

        // Saving the moved manifest leaves every file in the made folder byte-for-byte unchanged.
        // Afterwards every file it claims is relative, and the edit still loads back.
        Assert.All(before, f => Assert.Equal(f.Value, File.ReadAllBytes(f.Key)));
        Assert.DoesNotContain(XFleckDocument.ClaimedFiles(moved), Path.IsPathRooted);
        Assert.Equal(Composite(doc, 0), Composite(FleckIO.Load(moved).Document, 0));
    }

    [Fact]
    public void Sheet_with_sidecar_imports_back_as_frames_durations_and_tags()
    {
        var doc = Sample();
        var sheet = Path.Combine(_dir, "hero_sheet.png");
        AnimExport.WriteSheet(sheet, Path.ChangeExtension(sheet, ".json"), doc, new[] { 0, 1 }, 1, SheetLayout.Row);

        var sidecar = SheetSidecar.BesideSheet(sheet);
        Assert.NotNull(sidecar);
        var back = AnimImport.LoadSheet(sheet, sidecar.Frames.Select(f => f.Frame).ToList(),
            sidecar.Frames.Select(f => f.Duration).ToList(), sidecar.Meta.FrameTags).Document;
        // The overload without durations or tags still reads the name "hero" back from this sheet.
        Assert.Equal("hero", AnimImport.LoadSheet(sheet, sidecar.Frames.Select(f => f.Frame).ToList()).Name);
        Assert.Equal((4, 3, 2), (back.Width, back.Height, back.FrameCount));
        // Frame 0 has no duration of its own, so it comes out at the 12 fps rate: 1000/12 = 83.3,
        // stored as 83 ms. Frame 1 keeps 250 ms.
        Assert.Equal(new[] { 83, 250 }, new[] { back.FrameDuration(0), back.FrameDuration(1) });
        // Sheet pixels carry hard alpha, so the source composite goes through HardAlpha before
        // comparing.
        for (int f = 0; f < 2; f++) Assert.Equal(HardAlpha(Composite(doc, f)), Composite(back, f));
        Assert.Equal(("walk", AnimDirection.PingPong, 2), (back.Tags[0].Name, back.Tags[0].Direction, back.Tags[0].Repeat));
    }

    [Fact]
    public void Gif_export_imports_back_with_frame_delays()
    {
        var doc = Sample();
        var gif = Path.Combine(_dir, "hero.gif");
        AnimExport.WriteGif(gif, doc, new[] { 0, 1, 0 }, 2, loop: true);

        var back = AnimImport.LoadGif(gif).Document;
        // Scale 2 doubles the 4×3 canvas to 8×6, and the three listed frames, with frame 0 twice,
        // become three GIF frames.
        Assert.Equal((8, 6, 3), (back.Width, back.Height, back.FrameCount));
        // GIF delays count hundredths of a second, so the 83.3 ms of the 12 fps rate comes back as
        // 80 ms, while 250 ms fits exactly.
        Assert.Equal(new[] { 80, 250, 80 }, Enumerable.Range(0, 3).Select(back.FrameDuration));
        var expected = HardAlpha(Composite(doc, 1));
        var actual = Composite(back, 1);
        for (int y = 0; y < 3; y++)
            for (int x = 0; x < 4; x++)
                Assert.Equal(expected[y * 4 + x], actual[y * 2 * 8 + x * 2]);
    }

    // Exports write hard alpha: ≥ 128 becomes opaque, anything less fully transparent.
    private static uint[] HardAlpha(uint[] px) =>
        px.Select(p => p >> 24 >= 128 ? p | 0xFF000000 : 0u).ToArray();

    [Fact]
    public void Flood_fill_stays_inside_the_mask_and_the_matching_colour()
    {
        var doc = new PixelDocument(5, 1);
        var layer = doc.AddLayer("l");
        doc.SetPixel(layer, 3, 0, Red);
        // Cells 0–2 are all transparent and connected, but the mask rectangle covers only x 0–1,
        // so cell 2 stays empty.
        doc.FloodFill(layer, 0, 0, Blue, new PixelRect(0, 0, 2, 1));
        Assert.Equal(new[] { Blue, Blue, 0u, Red, 0u }, layer.Pixels);
        // Without a mask, the fill from cell 2 takes only cells that match its transparent colour
        // and are joined to it. Cell 4 is cut off by the red pixel, and the blue cells no longer
        // match.
        doc.FloodFill(layer, 2, 0, Blue, null);
        Assert.Equal(new[] { Blue, Blue, Blue, Red, 0u }, layer.Pixels);
    }

    [Fact]
    public void Writes_off_canvas_grow_the_layer_only_inside_the_overdraw_margin()
    {
        var doc = new PixelDocument(4, 4);
        var layer = doc.AddLayer("l");
        // (6,-3) lies outside the 4×4 canvas but within the overdraw margin, so the layer grows to
        // keep it. One pixel beyond the margin on the left is dropped and reads back as 0.
        doc.SetPixel(layer, 6, -3, Red);
        doc.SetPixel(layer, -PixelDocument.OverdrawMargin - 1, 0, Red);
        Assert.Equal(Red, layer.Get(6, -3));
        Assert.Equal(0u, layer.Get(-PixelDocument.OverdrawMargin - 1, 0));
        Assert.True(layer.OffsetX >= -PixelDocument.OverdrawMargin);
        layer.Trim(4, 4);
        // Trim to the 4×4 canvas keeps the canvas plus the painted pixel, x 0–6 and y −3–3. That
        // gives an offset of (0,−3) and a 7×7 buffer.
        Assert.Equal((0, -3, 7, 7), (layer.OffsetX, layer.OffsetY, layer.BufWidth, layer.BufHeight));
    }

    [Theory]
    [InlineData("#a9e838", 0xFF38E8A9u)]
    [InlineData("a9e838", 0xFF38E8A9u)]
    [InlineData("#a9e83", null)]
    [InlineData("#a9e8zz", null)]
    public void PackHex_reads_six_digits_and_rejects_anything_else(string hex, uint? expected)
    {
        // The leading # is optional, and the digit pairs fill the bytes low to high with alpha FF,
        // so a9e838 becomes 0xFF38E8A9. Five digits or non-hex characters throw FormatException.
        if (expected is { } value) Assert.Equal(value, PixelDocument.PackHex(hex));
        else Assert.Throws<FormatException>(() => PixelDocument.PackHex(hex));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{\"frames\":{\"a.png\":{}},\"meta\":{}}")]   // hash-style JSON
    [InlineData("{\"name\":\"settings\"}")]
    public void BesideSheet_is_null_without_a_sidecar(string? json)
    {
        var sheet = Path.Combine(_dir, "s.png");
        // The null case writes no file. The other two put JSON beside the sheet that BesideSheet
        // must reject: a hash-style frames object and an unrelated document.
        if (json != null) File.WriteAllText(Path.ChangeExtension(sheet, ".json"), json);
        Assert.Null(SheetSidecar.BesideSheet(sheet));
    }

    [Fact]
    public void GameMaker_sprite_saves_back_in_place_and_reloads()
    {
        var dir = Directory.CreateDirectory(Path.Combine(_dir, "spr_hero")).FullName;
        var yy = Path.Combine(dir, "spr_hero.yy");
        File.WriteAllText(yy, """
            {"$GMSprite":"","%Name":"spr_hero","name":"spr_hero","resourceType":"GMSprite","resourceVersion":"2.0",
             "width":4,"height":3,"frames":[{"$GMSpriteFrame":"","%Name":"f1","name":"f1","resourceType":"GMSpriteFrame"}],
             "layers":[{"$GMImageLayer":"","%Name":"l1","name":"l1","displayName":"base","visible":true,"opacity":100.0,"blendMode":0,"resourceType":"GMImageLayer"}],
             "sequence":{"playbackSpeed":12.0,"playbackSpeedType":0,"tracks":[]}}
            """);
        var doc = FleckIO.Load(yy).Document;
        // The layer's display name "base" becomes the layer name, and the playback speed 12
        // becomes Fps.
        Assert.Equal((4, 3, 1, 12.0, "base"), (doc.Width, doc.Height, doc.FrameCount, doc.Fps, doc.Layers[0].Name));

        doc.SetPixel(doc.ActiveLayer, 1, 1, Red);
        doc.InsertFrame(1, 0);
        doc.SetPixel(doc.Frames[1].Layers[0], 2, 2, Blue);
        // Saves over the same .yy file; the reload must show the added frame and the pixels of
        // both frames.
        FleckIO.Save(yy, doc, ("p", new[] { Red }), "spr_hero");

        var back = FleckIO.Load(yy).Document;
        Assert.Equal(2, back.FrameCount);
        for (int f = 0; f < 2; f++) Assert.Equal(Composite(doc, f), Composite(back, f));
    }
}
