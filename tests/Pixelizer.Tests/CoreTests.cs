/*
 * Exercises the core library without any UI. It covers palette file parsing and swatch or photo
 * loading, palette extraction by three algorithms, the pixelizer's output size and palette
 * confinement under each dither setting, tile map save and load, block autotiling, and a room
 * round trip through the project that GameMakerFixture writes. Each test instance gets its own
 * temporary folder from the field initializer, and Dispose deletes it recursively, so files made
 * through Write or under _dir never outlive the test. The shared Red, Green and Blue serve both as
 * palette input and as expected output.
 */
using Pixelizer.Core;
using Pixelizer.Core.Tiles;
using Pixelizer.Core.Tiles.GameMaker;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Tests;

public class CoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a folder of its own and no test
    /// sees another's files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("pxcore").FullName;

    /// <summary>
    /// The recursive delete also removes the nested resource folders the fixture project creates.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Returns the full path so the test can pass it straight to a loader, with the extension the
    /// test chose kept in the name.
    /// </summary>
    private string Write(string name, string text)
    {
        string path = Path.Combine(_dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// The three-argument constructor gives alpha 255. The colours are far apart in every channel,
    /// so the nearest-colour checks below cannot confuse them.
    /// </summary>
    private static readonly Rgba32 Red = new(200, 30, 30), Green = new(30, 180, 40), Blue = new(20, 40, 210);

    /// <summary>
    /// Each text holds the same three colours in its own notation, plus one malformed line that the
    /// loader must skip while keeping the order. In the .gpl case the trailing name after the
    /// numbers must be ignored too.
    /// </summary>
    [Theory]
    [InlineData("p.gpl", "GIMP Palette\nName: test\n#\n200 30 30 red\n30 180 40\nnot a colour\n20 40 210\n")]
    [InlineData("p.hex", "#c81e1e\n1eb428\nzz12\n0x1428d2\n")]
    [InlineData("p.txt", "; paint.net\nFFC81E1E\nFF1EB428\nbad\nFF1428D2\n")]
    [InlineData("p.pal", "JASC-PAL\n0100\n3\n200 30 30\n30 180 40\nx y z\n20 40 210\n")]
    public void PaletteFile_ReadsEachTextFormat_SkippingMalformedLines(string name, string text)
    {
        Assert.Equal(new[] { Red, Green, Blue }, PaletteFile.Load(Write(name, text)));
    }

    [Fact]
    public void PaletteFile_KeepsSwatchImageOrder_AndExtractsFromPhotos()
    {
        // The swatch is 3×2 with a repeated Blue and two untouched, transparent pixels. Read row
        // by row it gives Blue, Red, Blue, then Green, so dropping duplicates and transparent
        // pixels leaves Blue, Red, Green in first-seen order.
        string swatch = Path.Combine(_dir, "swatch.png");
        using (var img = new Image<Rgba32>(3, 2))
        {
            img[0, 0] = Blue; img[1, 0] = Red; img[2, 0] = Blue; img[0, 1] = Green;
            img.SaveAsPng(swatch);
        }
        Assert.Equal(new[] { Blue, Red, Green }, PaletteFile.Load(swatch));

        string photo = Path.Combine(_dir, "photo.png");
        // The gradient has 64 x values times 64 y values, 4096 distinct colours, far beyond
        // maxImageColors 64. The result is therefore bounded by extractCount 16, not by the pixel
        // list.
        using (var img = Gradient(64, 64))
            img.SaveAsPng(photo);
        var extracted = PaletteFile.Load(photo, maxImageColors: 64, extractCount: 16);
        Assert.InRange(extracted.Count, 2, 16);
    }

    /// <summary>
    /// For sizes up to 64 every channel stays within a byte: x*4 peaks at 252 and 255 - x*2 bottoms
    /// at 129.
    /// </summary>
    private static Image<Rgba32> Gradient(int w, int h)
    {
        var img = new Image<Rgba32>(w, h);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                img[x, y] = new Rgba32((byte)(x * 4), (byte)(y * 4), (byte)(255 - x * 2), 255);
        return img;
    }

    /// <summary>Three clusters of many near colours each, plus transparent pixels.</summary>
    private static Image<Rgba32> Clusters()
    {
        var img = new Image<Rgba32>(60, 20);
        // The fixed seed keeps the jitter, and with it every extraction result, identical on each
        // run.
        var rnd = new Random(3);
        Rgba32[] centres = { Red, Green, Blue };
        for (int y = 0; y < 20; y++)
            for (int x = 0; x < 60; x++)
            {
                // Columns 0-19, 20-39 and 40-59 pick Red, Green and Blue. Row 0 is fully
                // transparent, and the other rows jitter each channel by -6..6 (Next's upper bound
                // is exclusive). That cannot wrap a byte, because every centre channel lies
                // between 20 and 210.
                Rgba32 c = centres[x / 20];
                img[x, y] = y == 0 ? new Rgba32(0, 0, 0, 0)
                    : new Rgba32((byte)(c.R + rnd.Next(-6, 7)), (byte)(c.G + rnd.Next(-6, 7)), (byte)(c.B + rnd.Next(-6, 7)));
            }
        return img;
    }

    [Theory]
    [InlineData(PaletteExtractionAlgorithm.MedianCut)]
    [InlineData(PaletteExtractionAlgorithm.KMeans)]
    [InlineData(PaletteExtractionAlgorithm.Octree)]
    public void Extract_FindsTheClusters(PaletteExtractionAlgorithm algorithm)
    {
        using var img = Clusters();
        // Asks for exactly three colours. Each centre must have an extracted colour within
        // distance 20, the transparent row must not add a colour, and the same seed must reproduce
        // the palette exactly.
        var palette = Palette.Extract(img, 3, algorithm, seed: 7);
        Assert.Equal(3, palette.Count);
        foreach (var centre in new[] { Red, Green, Blue })
            Assert.Contains(palette, c => ColorMath.GetColorDistance(c, centre) < 20);
        Assert.All(palette, c => Assert.Equal(255, c.A));
        Assert.Equal(palette, Palette.Extract(img, 3, algorithm, seed: 7));
    }

    [Fact]
    public void Extract_ExactColours_Merging_AndNothingVisible()
    {
        using var img = new Image<Rgba32>(4, 1);
        // Pixel 2 differs from Red by one in two channels, so exact extraction keeps it as a third
        // colour while minDeltaE 5 merges it, leaving two. The transparent pixel 3 never counts.
        img[0, 0] = Red; img[1, 0] = Green; img[2, 0] = new Rgba32(201, 31, 30); img[3, 0] = new Rgba32(0, 0, 0, 0);
        // Both sides are sorted by packed value because the test checks the set of colours, not
        // their order.
        Assert.Equal(new[] { Red, Green, new Rgba32(201, 31, 30) }.OrderBy(c => c.PackedValue),
            Palette.Extract(img, 8).OrderBy(c => c.PackedValue));
        Assert.Equal(2, Palette.Extract(img, 8, minDeltaE: 5).Count);

        // A fresh image is all transparent pixels, so there is nothing visible to extract or list.
        using var empty = new Image<Rgba32>(5, 5);
        Assert.Empty(Palette.Extract(empty, 8));
        Assert.Empty(Palette.FromImage(empty));
    }

    [Theory]
    [InlineData(false, false, false)] // nearest
    [InlineData(true, false, false)]  // ordered
    [InlineData(true, true, false)]   // ordered, perceptual
    [InlineData(true, false, true)]   // Floyd–Steinberg
    public void Pixelize_GivesTheGridSize_InPaletteColoursOnly(bool gradient, bool alternate, bool diffusion)
    {
        var palette = new[] { Red, Green, Blue, new Rgba32(250, 250, 250) };
        // With ScaleToOriginalSize off the output is the cell grid: 64×40 divided by Pixelization
        // 4 gives 16×10.
        var options = new PixelizeOptions
        {
            Pixelization = 4, EnableGradient = gradient, UseAlternateGradient = alternate,
            UseErrorDiffusion = diffusion, ScaleToOriginalSize = false,
        };
        using var result = new ImagePixelizer().Pixelize(Gradient(64, 40), options, palette);
        Assert.Equal((16, 10), (result.Width, result.Height));
        // Every output colour must be one of the four palette entries, whatever the dither
        // setting.
        Assert.All(Palette.FromImage(result), c => Assert.Contains(c, palette));
    }

    [Fact]
    public void FloydSteinberg_OnASmallPalette_KeepsABrightShapeOnADarkGradient()
    {
        // gameBoy[0] is the darkest entry. The dim red-blue background (R up to 126, G 0, B 60 to
        // 107) must map to it, while the bright yellow square at x 24-39, y 16-31 must not.
        var gameBoy = new[] { new Rgba32(15, 56, 15), new Rgba32(48, 98, 48), new Rgba32(139, 172, 15), new Rgba32(155, 188, 15) };
        using var img = new Image<Rgba32>(64, 48);
        for (int y = 0; y < 48; y++)
            for (int x = 0; x < 64; x++)
                img[x, y] = x is >= 24 and < 40 && y is >= 16 and < 32 ? new Rgba32(255, 230, 40) : new Rgba32((byte)(x * 2), 0, (byte)(60 + y));
        // Pixelization 1 keeps the 64×48 size, so result coordinates line up with the source.
        var options = new PixelizeOptions { Pixelization = 1, EnableGradient = true, UseErrorDiffusion = true, ScaleToOriginalSize = false };
        using var result = new ImagePixelizer().Pixelize(img, options, gameBoy);
        // The square stands out from the dark background above and beside it.
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 64; x++)
                Assert.Equal(x is >= 24 and < 40 && y is >= 16 and < 32, result[x, y] != gameBoy[0]);
    }

    [Fact]
    public void Drawing_RecoloursAStrayPixelInTheTopLeftBand()
    {
        // One white pixel at (3,3) in an all-black image. The palette is off, so only the Drawing
        // pass can change that pixel.
        using var img = new Image<Rgba32>(40, 40, new Rgba32(0, 0, 0));
        img[3, 3] = new Rgba32(255, 255, 255);
        var options = new PixelizeOptions { Pixelization = 1, Drawing = true, EnablePalette = false, ScaleToOriginalSize = false };
        using var result = new ImagePixelizer().Pixelize(img, options, Array.Empty<Rgba32>());
        Assert.Equal(new Rgba32(0, 0, 0), result[3, 3]);
    }

    /// <summary>
    /// Builds 2×2 tiles in a grid whose top-left pixel carries red i*10 as a marker. For example,
    /// tile 5 sits at column 1, row 1 and marks pixel (2,2) with red 50, which is the pixel the
    /// round-trip test compares.
    /// </summary>
    private static Tileset Atlas(int columns = 4, int rows = 4)
    {
        var atlas = new Image<Rgba32>(columns * 2, rows * 2);
        for (int i = 0; i < columns * rows; i++)
            atlas[i % columns * 2, i / columns * 2] = new Rgba32((byte)(i * 10), 0, 0);
        return new Tileset { Atlas = atlas, Name = "t", TileWidth = 2, TileHeight = 2, Columns = columns, Count = columns * rows };
    }

    [Fact]
    public void FleckTileMap_RoundTrips()
    {
        // The map is 10×6 pixels, with one 5×3 layer of 2 px tiles. The hidden layer, the flipped
        // tile and terrain values 1-16 make the round trip prove more than plain cells.
        var map = new TileMap(10, 6) { Name = "m" };
        var tileset = Atlas();
        tileset.Terrain = Enumerable.Range(1, 16).ToArray();
        map.Layers.Add(new TileLayer { Name = "A", Width = 5, Height = 3, Tileset = tileset, Cells = new uint[15] });
        map.Layers[0].Set(1, 2, TileId.FromIndex(5, flip: true));
        map.Layers[0].Visible = false;
        string path = Path.Combine(_dir, "m" + FleckTileMap.Extension);
        FleckTileMap.Save(path, map);

        var back = FleckTileMap.Load(path);
        Assert.Equal((10, 6), (back.PixelWidth, back.PixelHeight));
        var layer = Assert.Single(back.Layers);
        Assert.Equal(map.Layers[0].Cells, layer.Cells);
        Assert.False(layer.Visible);
        Assert.Equal(tileset.Terrain, layer.Tileset.Terrain);
        Assert.Equal(tileset.Atlas[2, 2], layer.Tileset.Atlas[2, 2]);
    }

    [Fact]
    public void Autotiler_BlockPicksTheTileOfEachNeighbourMask()
    {
        var layer = new TileLayer { Name = "A", Width = 3, Height = 3, Tileset = Atlas(8, 8), Cells = new uint[9] };
        // Painting the second cell also updates the first, because each changes the other's
        // neighbour mask.
        Autotiler.Paint(layer, 1, 1, 4, 4, erase: false);
        Autotiler.Paint(layer, 2, 1, 4, 4, erase: false);
        // (1,1) has terrain to the east: mask 2 → column 4+2, row 4; (2,1) has it west: mask 8 → row 4+2.
        Assert.Equal(4 * 8 + 6, layer.Get(1, 1).Index);
        Assert.Equal(6 * 8 + 4, layer.Get(2, 1).Index);
        // Erasing (2,1) leaves (1,1) with no neighbours, so it falls back to mask 0, the block's
        // base tile 4*8+4.
        Autotiler.Paint(layer, 2, 1, 4, 4, erase: true);
        Assert.Equal(4 * 8 + 4, layer.Get(1, 1).Index);
    }

    [Fact]
    public void GameMakerRoom_EditSaveAndReadAgain()
    {
        // Writes the fixture project and loads its single room. The layer must start as twelve
        // empty cells, its 4×3 size.
        string yyp = GameMakerFixture.Write(_dir);
        var rooms = GameMakerProject.ListRooms(yyp);
        var room = GameMakerRoom.Load(rooms.Single().YyPath);
        var layer = room.Map.Layers.Single();
        Assert.Equal(new uint[12], layer.Cells);
        layer.Set(2, 1, TileId.FromIndex(3, mirror: true));
        // Saving must leave a .bak copy of the room file beside it.
        room.Save();

        Assert.True(File.Exists(room.RoomPath + ".bak"));
        var again = GameMakerRoom.Load(room.RoomPath);
        Assert.Equal(TileId.FromIndex(3, mirror: true), again.Map.Layers.Single().Get(2, 1));
        // The tile width comes back as 16 from the tileset file the room references.
        Assert.Equal(16, again.Map.Layers.Single().Tileset.TileWidth);
    }
}

/// <summary>
/// The smallest GameMaker project the room code reads: one room of GameMaker-empty cells, one
/// tileset of 16 px tiles, one sprite whose frame PNG is the atlas.
/// </summary>
public static class GameMakerFixture
{
    /// <summary>
    /// Writes a project file, one sprite, one tileset and one room that refer to each other by
    /// relative path, then saves the atlas as the sprite's frame PNG. It returns the project file
    /// path, which is what ListRooms takes.
    /// </summary>
    public static string Write(string root, Image<Rgba32>? atlas = null)
    {
        // Creates missing parent folders first, since every resource lies two folders deep.
        void Put(string rel, string text)
        {
            string path = Path.Combine(root, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }
        // The default atlas is 64×32, four 16 px tiles by two. Tiles 1 to 7 get one coloured
        // centre pixel, for example tile 5 at (24, 24), and tile 0 stays transparent. The using
        // disposes ownAtlas even when the caller's atlas is the one written.
        using var ownAtlas = new Image<Rgba32>(64, 32);
        for (int i = 1; i < 8; i++)
            ownAtlas[i % 4 * 16 + 8, i / 4 * 16 + 8] = new Rgba32((byte)(i * 30), 100, 50);
        atlas ??= ownAtlas;
        // tile_count follows the atlas actually used: 64/16 * (32/16) = 8 for the default.
        int count = atlas.Width / 16 * (atlas.Height / 16);
        Put("Demo.yyp", """
            {"resources":[{"id":{"name":"room1","path":"rooms/room1/room1.yy"}},
              {"id":{"name":"ts_main","path":"tilesets/ts_main/ts_main.yy"}}],
             "RoomOrderNodes":[{"roomId":{"name":"room1","path":"rooms/room1/room1.yy"}}]}
            """);
        Put("sprites/spr_tiles/spr_tiles.yy", """{"resourceType":"GMSprite","name":"spr_tiles","frames":[{"name":"f0"}]}""");
        // In a $$ raw string single braces stay literal JSON, and {{count}} is the interpolation.
        Put("tilesets/ts_main/ts_main.yy", $$"""
            {"resourceType":"GMTileSet","name":"ts_main",
             "spriteId":{"name":"spr_tiles","path":"sprites/spr_tiles/spr_tiles.yy"},
             "tileWidth":16,"tileHeight":16,"tile_count":{{count}}}
            """);
        // The 4×3 serialised size matches the twelve empty cells the room test expects on load.
        Put("rooms/room1/room1.yy", """
            {"resourceType":"GMRoom","name":"room1","roomSettings":{"Width":64,"Height":48},
             "layers":[{"resourceType":"GMRTileLayer","name":"Tiles_1","depth":100,
               "tilesetId":{"name":"ts_main","path":"tilesets/ts_main/ts_main.yy"},
               "tiles":{"SerialiseWidth":4,"SerialiseHeight":3,"TileDataFormat":1,"TileCompressedData":[-12,-2147483648]}}]}
            """);
        // The PNG is named after the frame entry f0 listed in the sprite file.
        atlas.SaveAsPng(Path.Combine(root, "sprites/spr_tiles/f0.png"));
        return Path.Combine(root, "Demo.yyp");
    }
}
