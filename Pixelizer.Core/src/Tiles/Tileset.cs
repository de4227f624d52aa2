using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Core.Tiles;

/// <summary>Набор тайлов страничного атласа: страничная ячейка — tileWidth x tileHeight пикселей в сетке
/// columns х ceil(count/columns), с отступом `offsetX/offsetY` и разделителем `separationX/separationY`.</summary>
public sealed class Tileset
{
    public required Image<Rgba32> Atlas { get; init; }
    public required string Name { get; init; }
    public required int TileWidth { get; init; }
    public required int TileHeight { get; init; }
    public required int Columns { get; init; }
    public required int Count { get; init; }

    /// <summary>Отступ (полей) на странице по горизонтали.</summary>
    public int OffsetX { get; init; }

    /// <summary>Отступ (полей) на странице.</summary>
    public int OffsetY { get; init; }

    /// <summary>Разделитель между ячейками по горизонтали.</summary>
    public int SeparationX { get; init; }

    /// <summary>Разделитель между ячейками по вертикали.</summary>
    public int SeparationY { get; init; }

    /// <summary>Путь исходного файла; может быть null.</summary>
    public string? SourcePath { get; init; }

    /// <summary>Данные террейна; null — нет данных.</summary>
    public int[]? Terrain { get; set; }

    /// <summary>
    /// Ceiling division: Count 10 with Columns 4 gives 3 rows.
    /// </summary>
    public int Rows => Columns > 0 ? (Count + Columns - 1) / Columns : 0;

    public (int X, int Y, int W, int H) SourceRect(int index)
    {
        int col = Columns > 0 ? index % Columns : 0, row = Columns > 0 ? index / Columns : 0;
        // Example: TileWidth 16, SeparationX 1, OffsetX 2, index 5 with Columns 4 gives col 1, so
        // X = 2 + 1*17 = 19.
        return (OffsetX + col * (TileWidth + SeparationX), OffsetY + row * (TileHeight + SeparationY), TileWidth, TileHeight);
    }

    public Rgba32 SampleTile(int index, int lx, int ly)
    {
        (int sx, int sy, _, _) = SourceRect(index);
        int px = sx + lx, py = sy + ly;
        // Pixels outside the atlas sample as default, which has zero alpha and is therefore
        // skipped when composing.
        return px < 0 || py < 0 || px >= Atlas.Width || py >= Atlas.Height ? default : Atlas[px, py];
    }

    /// <summary>Скомпоновать тайл в буфер назначения в нужных координатах (запись с клиппингом).</summary>
    public void ComposeTile(TileId tile, uint[] dest, int destW, int destH, int dx, int dy)
    {
        // Indices past Count are ignored rather than sampled, so cells referring to a smaller
        // tileset draw nothing.
        if (tile.IsEmpty || tile.Index >= Count)
        {
            return;
        }
        // Rotation is applied only to square tiles; on non-square tiles the rotate flag is ignored
        // while flip and mirror still apply.
        bool rot = tile.Rotate && TileWidth == TileHeight;
        int pw = TileWidth, ph = TileHeight;
        for (int y = 0; y < ph; y++)
        {
            for (int x = 0; x < pw; x++)
            {
                int sx = x, sy = y;
                // Rotation maps source coordinates first, then flip and mirror act on the rotated
                // coordinates; changing this order changes the result of combined flags.
                if (rot)
                {
                    (sx, sy) = (sy, pw - 1 - sx);
                }
                if (tile.Flip)
                {
                    sx = pw - 1 - sx;
                }
                if (tile.Mirror)
                {
                    sy = ph - 1 - sy;
                }
                Rgba32 c = SampleTile(tile.Index, sx, sy);
                // Fully transparent source pixels leave what lower layers wrote, which is how
                // layers show through; partial alpha is written as-is, not blended.
                if (c.A == 0)
                {
                    continue;
                }
                int px = dx + x, py = dy + y;
                if (px < 0 || py < 0 || px >= destW || py >= destH)
                {
                    continue;
                }
                // The pixel is stored as the Rgba32 packed value, so readers of the buffer must
                // use the same channel layout.
                dest[py * destW + px] = c.PackedValue;
            }
        }
    }
}
