/*
 * Builds small in-memory RGBA images for a home screen: 8x8 icons painted from character-grid
 * templates, and 128x80 thumbnails chosen by a kind string. Icon maps each template character to
 * one of three colors, while Thumbnail sends each kind to its own painter, which fills 8px or 16px
 * cells through FillRect and Plot, both clipped to the image bounds. A seed varies the background,
 * palette rotation and noise, so the same kind and seed give the same image. The color and
 * template fields are only read after static initialization, and nothing else is shared between
 * calls.
 */
using System;
using System.Collections.Generic;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Desktop;

/// <summary>
/// Starter-project thumbnails and the 8x8 "ink + accent" icons.
/// </summary>
internal static class HomeArt
{
    private static readonly Rgba32 Ink = Rgba32.ParseHex("#1c1a17"); // --ink
    private static readonly Rgba32 Accent = Rgba32.ParseHex("#a9e838"); // --accent
    private static readonly Rgba32 IconFace = Rgba32.ParseHex("#efe6d2"); // --paper
    /// <summary>
    /// Keys are matched ordinally, so lookups are case-sensitive; in each template 'O' is ink, 'T'
    /// is accent, '.' stays transparent and any other character, such as 'F', gets the paper face.
    /// </summary>
    private static readonly Dictionary<string, string[]> Icons = new(StringComparer.Ordinal)
    {
        ["pencil"] = [
            "......OO",
            ".....OFO",
            "....OFFO",
            "...OFFO.",
            "..OFFO..",
            ".OFFO...",
            "OFTO....",
            "OO......",
        ],
        ["grid"] = [
            "OOOOOOO.",
            "OFFOFFO.",
            "OFFOFFO.",
            "OOOOOOO.",
            "OFFOFFO.",
            "OFFOFFO.",
            "OOOOOOO.",
            "........",
        ],
        ["map"] = [
            "OOOOOOO.",
            "OFFOOFO.",
            "OOFOOFO.",
            "OFFOOOO.",
            "OOFFOFO.",
            "OFOOOFO.",
            "OOOOOOO.",
            "........",
        ],
        ["blank"] = [
            "OOOOOOOO",
            "O......O",
            "O..OO..O",
            "O.OOOO.O",
            "O.OOOO.O",
            "O..OO..O",
            "O......O",
            "OOOOOOOO",
        ],
        ["cube"] = [
            "..OOOO..",
            ".O....O.",
            "OOOOOOO.",
            "O.....O.",
            "O.....O.",
            "O.....O.",
            "OOOOOOO.",
            "........",
        ],
        ["photo"] = [
            "OOOOOOOO",
            "O......O",
            "O..O...O",
            "O.O.O..O",
            "O.....OO",
            "OOOOOOOO",
            "........",
            "........",
        ],
        ["chips"] = [
            "........",
            ".OOOOOO.",
            ".OFOFFO.",
            ".OFOFFO.",
            ".OFOFFO.",
            ".OOOOOO.",
            "........",
            "........",
        ],
        ["spark"] = [
            "...O....",
            "...TO...",
            ".OOTTOO.",
            "OTTFTTTO",
            ".OOTTOO.",
            "...TO...",
            "...O..O.",
            "......O.",
        ],
    };

    /// <returns>An 8x8 image; '.' cells stay transparent.</returns>
    public static Image<Rgba32> Icon(string name)
    {
        // An unknown name throws from the dictionary indexer, and each template needs at least 8
        // rows; a short row leaves its remaining cells transparent, and a long one is cut at 8
        // columns.
        var rows = Icons[name];
        var image = new Image<Rgba32>(8, 8); // zero-initialized => transparent
        for (var y = 0; y < 8; y++)
            for (var x = 0; x < rows[y].Length && x < 8; x++)
            {
                var c = rows[y][x];
                if (c is '.') continue;
                // Any character that is neither 'T' nor 'O' falls through to IconFace.
                image[x, y] = c == 'T' ? Accent : c == 'O' ? Ink : IconFace;
            }

        return image;
    }

    /// <summary>
    /// Any kind other than the three literals, "tilemap" included, goes to TileThumb, which
    /// receives kind so it can special-case the tilemap layout.
    /// </summary>
    public static Image<Rgba32> Thumbnail(string kind, int seed) => kind switch
    {
        "sprite" => SpriteThumb(seed),
        "pixelize" => PixelizeThumb(),
        "texture" => TextureThumb(seed),
        _ => TileThumb(kind, seed),
    };

    private static Image<Rgba32> SpriteThumb(int seed)
    {
        var image = new Image<Rgba32>(128, 80);
        // Even seeds get the first background and green-free blue cap; odd seeds, negative ones
        // included since their remainder is nonzero, get the second background and the green cap.
        Fill(image, Hex(seed % 2 == 0 ? "#e9eae0" : "#eef0e0"));
        // With s = 5 the 12x12 template becomes 60x60, spanning x 34..93 and y 10..69, so it sits
        // centered in the 128 width with a 10px margin above and below.
        DrawMush(image, 34, 10, 5, Hex(seed % 2 != 0 ? "#5fa524" : "#4a86c5"));
        return image;
    }

    private static readonly string[] Mush =
    [
        "............",
        "...OOOOOO...",
        "..OCCCCCCO..",
        ".OCCDCCDCCO.",
        ".OCCCCCCCCO.",
        ".OCCCCCCCCO.",
        "..OOGGGGOO..",
        "...OSWWSO...",
        "...OSWWSO...",
        "...OSSSSO...",
        "....OOOO....",
        "............",
    ];

    private static void DrawMush(Image<Rgba32> image, int ox, int oy, int s, Rgba32 cap)
    {
        var colors = new Dictionary<char, Rgba32>
        {
            ['O'] = Ink,
            ['C'] = cap,
            ['D'] = Hex("#ffffff"),
            ['G'] = Hex("#fff3d6"),
            ['S'] = Hex("#efe1c4"),
            ['W'] = Hex("#d3bd94"),
        };
        for (var r = 0; r < Mush.Length; r++)
            for (var c = 0; c < Mush[r].Length; c++)
            {
                var ch = Mush[r][c];
                // Skips '.' and any unmapped character, leaving the background showing through.
                if (ch != '.' && colors.TryGetValue(ch, out var color))
                    FillRect(image, ox + c * s, oy + r * s, s, s, color);
            }
    }

    /// <summary>16 cols x 10 rows of 8px, a row-by-row color gradient.</summary>
    private static Image<Rgba32> PixelizeThumb()
    {
        var image = new Image<Rgba32>(128, 80);
        for (var r = 0; r < 10; r++)
            for (var c = 0; c < 16; c++)
            {
                // u steps 0, 0.1 … 0.9 by row, so every column in a row shares one color; h, s and
                // l go straight into the R, G and B bytes, e.g. row 0 gives (36,29,90) and row 5
                // gives (200,120,150).
                var u = r / 10f;
                float h, s, l;
                if (u < .5f) { h = 36 + u * 150; s = 29 + u * 70; l = 90; }
                else { h = 200 + (u - .5f) * 110; s = 120 + (u - .5f) * 50; l = 150 - (u - .5f) * 130; }
                FillRect(image, c * 8, r * 8, 8, 8, new Rgba32((byte)h, (byte)s, (byte)l));
            }

        // a light square near the right edge
        FillRect(image, 92, 14, 14, 14, Hex("#ffe6a0"));
        return image;
    }

    private static Image<Rgba32> TextureThumb(int seed)
    {
        var image = new Image<Rgba32>(128, 80);
        var cream = new Rgba32((byte)255, (byte)255, (byte)255);
        for (var ty = 0; ty < 10; ty++)
            for (var tx = 0; tx < 16; tx++)
            {
                // Alternates the two reds in a checkerboard; n = tx*10+ty is unique per tile
                // because ty stays below 10.
                var dark = (tx + ty) % 2 == 0;
                var v = Hex(dark ? "#c05a4a" : "#9a4436");
                // Lightened tiles move 16% of the way toward (255,255,255), e.g. a red channel of
                // 192 becomes 202.
                if (Rnd(seed, tx * 10 + ty) > .72) v = Blend(v, cream, .16f);
                FillRect(image, tx * 8, ty * 8, 8, 8, v);
            }

        return image;
    }

    /// <summary>The 8x5 tile gallery, with a grid seam drawn through every tile.</summary>
    private static Image<Rgba32> TileThumb(string kind, int seed)
    {
        var image = new Image<Rgba32>(128, 80);
        string[] palette = ["#3f9d5e", "#4a86c5", "#e0c48a", "#7b7f9e", "#b79a6a", "#c05a4a", "#2f7a44", "#dfe6f0"];
        var seam = new Rgba32((byte)28, (byte)26, (byte)23);
        for (var ty = 0; ty < 5; ty++)
            for (var tx = 0; tx < 8; tx++)
            {
                // The palette index rotates along diagonals and the seed shifts it; with seed 0,
                // tile (0,0) gets "#3f9d5e" and tile (1,0) gets "#4a86c5".
                var c = Hex(palette[(tx + ty + seed) % palette.Length]);
                // Overrides paint row 2 as a horizontal band, column 3 from row 2 down as a
                // vertical band, and tiles (5,1) and (6,1) blue.
                if (kind == "tilemap") // a hand-tiled level
                {
                    if (ty == 2) c = Hex("#b79a6a");
                    if (tx == 3 && ty > 1) c = Hex("#b79a6a");
                    if ((tx == 5 || tx == 6) && ty == 1) c = Hex("#4a86c5");
                }

                FillRect(image, tx * 16, ty * 16, 16, 16, c);
                // Only the top and left edges of each tile get a seam 18% toward the dark color,
                // so interior right and bottom seams come from neighbours and the image's own
                // right and bottom edges have none.
                for (var p = 0; p < 16; p++)
                {
                    Plot(image, tx * 16 + p, ty * 16, Blend(c, seam, .18f));
                    Plot(image, tx * 16, ty * 16 + p, Blend(c, seam, .18f));
                }
            }

        return image;
    }

    private static Rgba32 Hex(string hex) => Rgba32.ParseHex(hex);

    private static void Fill(Image<Rgba32> image, Rgba32 color) =>
        FillRect(image, 0, 0, image.Width, image.Height, color);

    /// <summary>
    /// Clamping keeps writes in bounds; a zero or negative width or height leaves an empty loop and
    /// draws nothing.
    /// </summary>
    private static void FillRect(Image<Rgba32> image, int x, int y, int w, int h, Rgba32 color)
    {
        var x0 = Math.Max(0, x);
        var y0 = Math.Max(0, y);
        var x1 = Math.Min(image.Width, x + w);
        var y1 = Math.Min(image.Height, y + h);
        for (var yy = y0; yy < y1; yy++)
            for (var xx = x0; xx < x1; xx++)
                image[xx, yy] = color;
    }

    private static void Plot(Image<Rgba32> image, int x, int y, Rgba32 color)
    {
        // Points outside the image are ignored rather than throwing.
        if (x >= 0 && y >= 0 && x < image.Width && y < image.Height) image[x, y] = color;
    }

    /// <summary>
    /// Linear interpolation per channel, where alpha 0 returns under and alpha 1 returns over; the
    /// three-byte constructor makes the result fully opaque.
    /// </summary>
    private static Rgba32 Blend(Rgba32 under, Rgba32 over, float alpha) => new(
        (byte)(under.R + (over.R - under.R) * alpha),
        (byte)(under.G + (over.G - under.G) * alpha),
        (byte)(under.B + (over.B - under.B) * alpha));

    /// <summary>Deterministic [0,1) noise from a sine.</summary>
    private static double Rnd(int seed, int n)
    {
        // Keeping only the fractional part of a heavily scaled sine gives a value in [0,1), even
        // when v is negative.
        var v = Math.Sin((seed + 1) * 91.3 + n * 37.7) * 43758.5;
        return v - Math.Floor(v);
    }
}
