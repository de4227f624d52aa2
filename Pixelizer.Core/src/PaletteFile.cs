using System.Globalization;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Core;

/// <summary>
/// Reading and writing color palettes. Import accepts the common formats:
///
///   .gpl   GIMP / Inkscape palettes
///   .hex   a list of hex colors, one per line
///   .txt   Paint.NET ARGB palette
///   .pal   JASC (Paint Shop Pro) palette
///   .png / .gif / .bmp ...  ANY image file works too — its colors ARE
///          the palette (if it has at most maxImageColors colors);
///          otherwise a palette is extracted from it.
/// </summary>
public static class PaletteFile
{
    /// <summary>File extensions the palette importer understands (for OpenFileDialog).</summary>
    public static readonly string[] Extensions =
        { "png", "gif", "bmp", "jpg", "jpeg", "gpl", "hex", "pal", "txt" };

    /// <summary>Loads the colors from any supported palette file, in file order.</summary>
    public static IReadOnlyList<Rgba32> Load(string path, int maxImageColors = 64, int extractCount = 16)
    {
        // Only the extension picks the parser, compared case-insensitively; any unlisted
        // extension, including none, is handed to the image loader.
        string ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        switch (ext)
        {
            case "gpl": return ParseGimp(File.ReadAllLines(path));
            case "hex": return ParseHexLines(File.ReadAllLines(path));
            case "txt": return ParsePaintNet(File.ReadAllLines(path));
            case "pal": return ParseJasc(File.ReadAllLines(path));
            default:    return LoadFromImage(path, maxImageColors, extractCount);
        }
    }

    /// <summary>
    /// An image is its own palette when it has at most
    /// <paramref name="maxImageColors"/> colors — these are swatch images,
    /// one color per cell, in row-major order. Images with MORE colors are
    /// EXTRACTED: <paramref name="extractCount"/> (default 16) colors are
    /// selected by median cut, so ANY picture becomes a usable palette.
    /// </summary>
    private static IReadOnlyList<Rgba32> LoadFromImage(string path, int maxImageColors, int extractCount)
    {
        using var img = Image.Load<Rgba32>(path);
        var colors = Palette.FromImage(img);
        // An image with no colours or more than maxImageColors is sent to extraction, so a swatch
        // image must stay at or under the limit to keep its exact colours and order.
        return colors.Count > 0 && colors.Count <= maxImageColors
            ? colors
            : Palette.Extract(img, extractCount, PaletteExtractionAlgorithm.MedianCut, 1, 4d);
    }

    /// <summary>
    /// GIMP palette: a "GIMP Palette" header, optional "Name:"/"Columns:"
    /// fields, then one "R G B  [name]" line per color.
    /// </summary>
    public static IReadOnlyList<Rgba32> ParseGimp(IEnumerable<string> lines)
    {
        var colors = new List<Rgba32>();
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            // Any line holding a colon is skipped as a header field, so a colour line whose name
            // contains ':' is dropped too.
            if (line.Length == 0 || line.StartsWith('#') ||
                line.StartsWith("GIMP", StringComparison.OrdinalIgnoreCase) ||
                line.Contains(':'))   // Name:/Columns: fields
                continue;

            // A null separator splits on any whitespace, so tabs and runs of spaces between R, G
            // and B are fine; anything after the third value is the colour name and is ignored.
            string[] parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 3 &&
                byte.TryParse(parts[0], out byte r) &&
                byte.TryParse(parts[1], out byte g) &&
                byte.TryParse(parts[2], out byte b))
                colors.Add(new Rgba32(r, g, b));
        }
        // Duplicates are removed with the first occurrence kept, so file order survives.
        return Distinct(colors);
    }

    /// <summary>Hex list: one color per line, with or without '#' or 0x.</summary>
    public static IReadOnlyList<Rgba32> ParseHexLines(IEnumerable<string> lines)
    {
        var colors = new List<Rgba32>();
        foreach (string raw in lines)
        {
            // '#' is stripped before the 0x check, so "#0x..." is accepted as well.
            string line = raw.Trim().TrimStart('#');
            if (line.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) line = line[2..];
            // Only exactly six hex digits count; three-digit shorthand or eight-digit values are
            // skipped without error.
            if (line.Length == 6 &&
                uint.TryParse(line, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
                colors.Add(new Rgba32((byte)(v >> 16), (byte)(v >> 8), (byte)v));
        }
        return Distinct(colors);
    }

    /// <summary>Paint.NET palette: hex ARGB colors, one per line; ';' is a comment.</summary>
    public static IReadOnlyList<Rgba32> ParsePaintNet(IEnumerable<string> lines)
    {
        var colors = new List<Rgba32>();
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith(';')) continue;
            // For eight digits the top byte is alpha and is dropped; for example FF336699 becomes
            // R=0x33, G=0x66, B=0x99 with alpha 255.
            if (line.Length == 8 &&
                uint.TryParse(line, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
                colors.Add(new Rgba32((byte)(v >> 16), (byte)(v >> 8), (byte)v));
            else if (line.Length == 6 &&
                     uint.TryParse(line, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint rgb))
                colors.Add(new Rgba32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
        }
        return Distinct(colors);
    }

    /// <summary>
    /// JASC-PAL: "JASC-PAL", a version line, the color count, then
    /// "R G B" lines — all values are BYTES 0..255 (no 8-bit scaling).
    /// </summary>
    public static IReadOnlyList<Rgba32> ParseJasc(IReadOnlyList<string> lines)
    {
        var colors = new List<Rgba32>();
        // With the JASC-PAL header, the header, version and count lines are skipped; without it
        // every line is tried, and any line that is not three bytes is ignored.
        int start = lines.Count > 0 && lines[0].Trim().Equals("JASC-PAL", StringComparison.OrdinalIgnoreCase) ? 3 : 0;
        for (int i = start; i < lines.Count; i++)
        {
            string[] parts = lines[i].Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 3 &&
                byte.TryParse(parts[0], out byte r) &&
                byte.TryParse(parts[1], out byte g) &&
                byte.TryParse(parts[2], out byte b))
                colors.Add(new Rgba32(r, g, b));
        }
        return Distinct(colors);
    }

    /// <summary>
    /// Keeps the first occurrence of each colour in its original position; alpha is part of the
    /// key.
    /// </summary>
    private static IReadOnlyList<Rgba32> Distinct(List<Rgba32> colors)
    {
        var seen = new HashSet<Rgba32>();
        var result = new List<Rgba32>(colors.Count);
        foreach (var c in colors)
            if (seen.Add(c)) result.Add(c);
        return result;
    }
}

/// <summary>
/// Nearest-color lookup that exploits the structure of CIELAB: colors are
/// held sorted by lightness, so a query starts near its own lightness and
/// walks outward, stopping as soon as "lightness distance squared" exceeds
/// the best full distance found — a sound bound, since squared Euclidean
/// distance is always at least the squared lightness difference.
/// </summary>
public sealed class PerceptualPaletteIndex
{
    private readonly Rgba32[] _colors;
    private readonly LabColor[] _labs;

    public PerceptualPaletteIndex(IReadOnlyList<Rgba32> palette)
    {
        // Sorting by L is what lets FindNearest stop its outward walk early; both arrays share
        // this order.
        var pairs = palette
            .Select(c => (c, lab: ColorSpace.ToLab(c)))
            .OrderBy(p => p.lab.L)
            .ToArray();
        _colors = pairs.Select(p => p.c).ToArray();
        _labs = pairs.Select(p => p.lab).ToArray();
    }

    public Rgba32 FindNearest(Rgba32 color)
    {
        // An empty palette returns the query unchanged.
        if (_colors.Length == 0) return color;
        var target = ColorSpace.ToLab(color);

        // The search starts at the first colour whose L is at least the target's, with up and down
        // walking away from it on each side.
        int up = FirstIndexAtOrAboveL(target.L);
        int down = up - 1;
        int bestIdx = 0;
        double bestDist = double.MaxValue;
        bool moved;
        do
        {
            moved = false;
            if (up < _labs.Length)
            {
                double dl = _labs[up].L - target.L;
                // Once this side's lightness gap squared reaches the best full distance, every
                // colour further along is at least as far, so the side is closed.
                if (dl * dl < bestDist)
                {
                    double d = target.SquaredDistanceTo(_labs[up]);
                    if (d < bestDist) { bestDist = d; bestIdx = up; }
                    up++; moved = true;
                }
                else up = _labs.Length;
            }
            if (down >= 0)
            {
                double dl = target.L - _labs[down].L;
                if (dl * dl < bestDist)
                {
                    double d = target.SquaredDistanceTo(_labs[down]);
                    if (d < bestDist) { bestDist = d; bestIdx = down; }
                    down--; moved = true;
                }
                else down = -1;
            }
        }
        while (moved);

        return _colors[bestIdx];
    }

    /// <summary>First index whose lightness is at or above <paramref name="l"/>.</summary>
    private int FirstIndexAtOrAboveL(double l)
    {
        int lo = 0, hi = _labs.Length;
        while (lo < hi)
        {
            // lo + hi cannot overflow for any palette that fits in an array.
            int mid = (lo + hi) / 2;
            if (_labs[mid].L < l) lo = mid + 1; else hi = mid;
        }
        return lo;
    }
}
