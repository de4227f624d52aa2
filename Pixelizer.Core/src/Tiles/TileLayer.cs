/*
 * Holds one layer's tiles as raw uint values in a flat array indexed y * Width + x, so in a 3-wide
 * layer cell (1, 2) is at 7. Reads outside the grid return TileId.Empty and writes outside it are
 * ignored. CloneData copies the cell array but keeps the same Tileset instance.
 */
namespace Pixelizer.Core.Tiles;

/// <summary>Слой тайлкарты. Сетка ячеек row-major, одна строка — один ряд тайлов.</summary>
public sealed class TileLayer
{
    public required string Name { get; set; }
    public bool Visible { get; set; } = true;
    public required int Width { get; init; }   // в ячейках
    public required int Height { get; init; }  // в ячейках
    public required Tileset Tileset { get; set; }
    /// <summary>
    /// Expected to hold Width * Height values; nothing here checks the length.
    /// </summary>
    public required uint[] Cells { get; init; }

    public bool InBounds(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height;

    public TileId Get(int x, int y) => InBounds(x, y) ? new TileId(Cells[y * Width + x]) : TileId.Empty;

    public void Set(int x, int y, TileId tile)
    {
        if (InBounds(x, y))
        {
            Cells[y * Width + x] = tile.Raw;
        }
    }

    /// <summary>
    /// Replaces the 4-connected region whose raw value matches the start cell. An explicit stack
    /// avoids deep recursion, and neighbours are pushed unchecked and filtered when popped. The
    /// early return when the new value equals the target is needed, since refilled cells would
    /// still match and the loop would never end.
    /// </summary>
    public void FloodFill(int x, int y, TileId tile)
    {
        if (!InBounds(x, y))
        {
            return;
        }
        uint target = Cells[y * Width + x];
        if (target == tile.Raw)
        {
            return;
        }
        Stack<(int X, int Y)> stack = new();
        stack.Push((x, y));
        while (stack.Count > 0)
        {
            (int cx, int cy) = stack.Pop();
            if (!InBounds(cx, cy) || Cells[cy * Width + cx] != target)
            {
                continue;
            }
            Cells[cy * Width + cx] = tile.Raw;
            stack.Push((cx + 1, cy));
            stack.Push((cx - 1, cy));
            stack.Push((cx, cy + 1));
            stack.Push((cx, cy - 1));
        }
    }

    public TileLayer CloneData() => new()
    {
        Name = Name,
        Visible = Visible,
        Width = Width,
        Height = Height,
        Tileset = Tileset,
        Cells = (uint[])Cells.Clone()
    };
}
