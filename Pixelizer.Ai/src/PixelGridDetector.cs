using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Ai;

/// <summary>
/// Finds the pixel grid a render was drawn on (pixel-art renders are blocks of near-flat colour)
/// and snaps the render down to one pixel per grid cell.
/// </summary>
public static class PixelGridDetector
{
    /// <summary>Colour steps up to this (sum of channel differences) are noise, not edges.</summary>
    private const int EdgeFloor = 24;

    /// <summary>Resolution of the cell-size search, in source pixels.</summary>
    private const double CellStep = 0.125;

    /// <summary>Below this share of edge energy explained by the grid there is no grid.</summary>
    private const double MinConfidence = 0.5;

    /// <summary>
    /// Searches cell sizes from <paramref name="minCell"/> to <paramref name="maxCell"/> inside
    /// <paramref name="region"/> (the whole image when null) for the grid whose lines carry the
    /// colour edges. Null when no grid explains the edges with confidence, as on a smooth render.
    /// </summary>
    public static PixelGrid? Detect(Image<Rgba32> img, Rectangle? region, int minCell, int maxCell)
    {
        Rectangle bounds = new(0, 0, img.Width, img.Height);
        Rectangle r = region is { } given ? Rectangle.Intersect(given, bounds) : bounds;
        if (r.Width < 2 * minCell || r.Height < 2 * minCell)
        {
            return null;
        }

        // Edge energy at each boundary: ex[x] lies between columns x-1 and x, ey[y] between rows.
        int w = img.Width;
        Rgba32[] px = SpritePostProcessor.Pixels(img);
        double[] ex = new double[img.Width + 1];
        double[] ey = new double[img.Height + 1];
        for (int y = r.Top; y < r.Bottom; y++)
        {
            for (int x = r.Left; x < r.Right; x++)
            {
                Rgba32 p = px[(y * w) + x];
                if (x > r.Left)
                {
                    ex[x] += Math.Max(0, Diff(px[(y * w) + x - 1], p) - EdgeFloor);
                }

                if (y > r.Top)
                {
                    ey[y] += Math.Max(0, Diff(px[((y - 1) * w) + x], p) - EdgeFloor);
                }
            }
        }

        PixelGrid? best = null;
        double bestScore = 0;
        for (double cell = minCell; cell <= maxCell; cell += CellStep)
        {
            if (cell * 2 > r.Width || cell * 2 > r.Height)
            {
                break;
            }

            var gx = BestPhase(ex, r.Left + 1, r.Right - 1, cell);
            var gy = BestPhase(ey, r.Top + 1, r.Bottom - 1, cell);
            if (gx is null || gy is null)
            {
                return null;
            }

            double score = gx.Value.Score + gy.Value.Score;
            if (score > bestScore)
            {
                bestScore = score;
                best = new PixelGrid(cell, gx.Value.Offset, gy.Value.Offset, Math.Min(gx.Value.Confidence, gy.Value.Confidence));
            }
        }

        return best is { } grid && grid.Score >= MinConfidence ? grid : null;
    }

    /// <summary>
    /// A new image with one pixel per grid cell, each the cell's most common colour. Partial
    /// cells at the edges are kept when they cover at least half a cell.
    /// </summary>
    public static Image<Rgba32> Snap(Image<Rgba32> img, PixelGrid grid)
    {
        List<(int Start, int End)> columns = Cells(img.Width, grid.CellSize, grid.OffsetX);
        List<(int Start, int End)> rows = Cells(img.Height, grid.CellSize, grid.OffsetY);
        int w = img.Width, sw = Math.Max(1, columns.Count);
        Rgba32[] px = SpritePostProcessor.Pixels(img);
        Rgba32[] snapped = new Rgba32[sw * Math.Max(1, rows.Count)];
        List<Rgba32> cellPixels = [];
        for (int j = 0; j < rows.Count; j++)
        {
            for (int i = 0; i < columns.Count; i++)
            {
                cellPixels.Clear();
                for (int y = rows[j].Start; y < rows[j].End; y++)
                {
                    for (int x = columns[i].Start; x < columns[i].End; x++)
                    {
                        cellPixels.Add(px[(y * w) + x]);
                    }
                }

                snapped[(j * sw) + i] = SpritePostProcessor.Dominant(cellPixels).Color;
            }
        }

        return SpritePostProcessor.ToImage(snapped, sw, Math.Max(1, rows.Count));
    }

    private static int Diff(Rgba32 a, Rgba32 b) =>
        Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B) + Math.Abs(a.A - b.A);

    /// <summary>
    /// The offset whose grid lines between boundaries lo..hi take the largest share of the edge
    /// energy beyond the share of positions they occupy. Null when there are no edges at all.
    /// </summary>
    private static (double Score, double Offset, double Confidence)? BestPhase(double[] energy, int lo, int hi, double cell)
    {
        double total = 0;
        for (int b = lo; b <= hi; b++)
        {
            total += energy[b];
        }

        if (total <= 0)
        {
            return null;
        }

        int positions = hi - lo + 1;
        (double Score, double Offset, double Confidence) best = (double.MinValue, 0, 0);
        for (double offset = 0; offset < cell; offset += 0.5)
        {
            double on = 0;
            int lines = 0, last = int.MinValue;
            for (double at = offset + (Math.Ceiling((lo - 0.5 - offset) / cell) * cell); at < hi + 0.5; at += cell)
            {
                int b = (int)Math.Round(at);
                if (b < lo || b > hi || b == last)
                {
                    continue;
                }

                on += energy[b];
                lines++;
                last = b;
            }

            double share = on / total, expected = (double)lines / positions;
            if (share - expected > best.Score)
            {
                best = (share - expected, offset, expected < 1 ? (share - expected) / (1 - expected) : 0);
            }
        }

        return best;
    }

    private static List<(int Start, int End)> Cells(int length, double cell, double offset)
    {
        offset = ((offset % cell) + cell) % cell;
        List<int> edges = [0];
        for (double at = offset; ; at += cell)
        {
            int b = (int)Math.Round(at);
            if (b >= length)
            {
                break;
            }

            if (b > edges[^1])
            {
                edges.Add(b);
            }
        }

        edges.Add(length);
        List<(int Start, int End)> cells = [];
        for (int i = 0; i + 1 < edges.Count; i++)
        {
            if (edges[i + 1] - edges[i] >= cell / 2)
            {
                cells.Add((edges[i], edges[i + 1]));
            }
        }

        return cells;
    }
}
