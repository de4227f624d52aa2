using System.Numerics;

namespace Pixelizer.Core.Tiles;

/// <summary>
/// The autotiler — terrain painting for 16-mask tilesets.
///
/// THE TILESET CONTRACT: sixteen tiles hold every combination of
/// N | E | S | W terrain neighbours, one per cell of a 4×4 block in row-major
/// mask order —
///
///     mask 0 = ·    mask 1 = N    mask 2 = E    mask 3 = N+E
///     mask 4 = S    mask 5 = N+S  mask 6 = E+S  mask 7 = N+E+S
///     mask 8 = W    mask 9 = N+W  mask 10 = E+W  mask 11 = N+E+W
///     mask 12 = S+W  mask 13 = N+S+W  mask 14 = E+S+W  mask 15 = N+E+S+W
///
/// THE ALGORITHM: when a cell becomes terrain (or is erased), its OWN mask
/// and its four neighbours' masks are recomputed, and each terrain cell
/// becomes the tile for its new mask.
/// </summary>
public static class Autotiler
{
    /// <summary>
    /// The block size and the mask layout depend on each other: mask % 4 is the column and mask / 4
    /// the row inside the block.
    /// </summary>
    public const int BlockSize = 4;        // the 4×4 terrain block

    public const int North = 1, East = 2, South = 4, West = 8;

    /// <summary>True when (x, y) holds a tile of the 4×4 block at
    /// (<paramref name="blockCol"/>, <paramref name="blockRow"/>) — i.e. the
    /// same terrain being painted.</summary>
    public static bool IsTerrain(TileLayer layer, int x, int y, int blockCol, int blockRow)
    {
        if (!layer.InBounds(x, y)) return false;
        TileId id = layer.Get(x, y);
        if (id.IsEmpty) return false;
        int columns = layer.Tileset.Columns;
        // Flip bits don't matter here, since only Index is compared against the block's rectangle.
        int col = id.Index % columns - blockCol, row = id.Index / columns - blockRow;
        return col >= 0 && col < BlockSize && row >= 0 && row < BlockSize;
    }

    /// <summary>The 4-bit mask of (x, y) against the block: which of its N/E/
    /// S/W neighbours are the same terrain.</summary>
    public static int MaskAt(TileLayer layer, int x, int y, int blockCol, int blockRow)
    {
        int m = 0;
        if (IsTerrain(layer, x, y - 1, blockCol, blockRow)) m |= North;
        if (IsTerrain(layer, x + 1, y, blockCol, blockRow)) m |= East;
        if (IsTerrain(layer, x, y + 1, blockCol, blockRow)) m |= South;
        if (IsTerrain(layer, x - 1, y, blockCol, blockRow)) m |= West;
        return m;
    }

    /// <summary>The block's tile for a mask, as a TileId on the tileset's own
    /// grid.</summary>
    public static TileId TileForMask(Tileset tileset, int blockCol, int blockRow, int mask)
    {
        int col = blockCol + mask % BlockSize;
        int row = blockRow + mask / BlockSize;
        // Placed tiles never carry flip flags, so a painted terrain tile is never flipped.
        return TileId.FromIndex(row * tileset.Columns + col, false, false, false);
    }

    /// <summary>Paints the 9-slice at (x, y) with the block containing
    /// tile (<paramref name="blockCol"/>, <paramref name="blockRow"/>).
    /// <paramref name="erase"/> clears (x, y) and re-slices its neighbours.</summary>
    public static void Paint(TileLayer layer, int x, int y,
        int blockCol, int blockRow, bool erase)
    {
        if (!layer.InBounds(x, y)) return;
        // The painted cell is set before any masks are worked out, so it counts as terrain for its
        // neighbours.
        if (erase) layer.Set(x, y, TileId.Empty);
        else layer.Set(x, y, TileForMask(layer.Tileset, blockCol, blockRow, 0));

        // Only the centre and its four direct neighbours can have changed masks, since a mask
        // looks only N/E/S/W; diagonals are left alone.
        foreach ((int cx, int cy) in new[]
            { (x, y), (x, y - 1), (x + 1, y), (x, y + 1), (x - 1, y) })
            if (IsTerrain(layer, cx, cy, blockCol, blockRow))
                layer.Set(cx, cy, TileForMask(layer.Tileset, blockCol, blockRow,
                    MaskAt(layer, cx, cy, blockCol, blockRow)));
    }

    /// <summary>True when (x, y) holds any tile of the terrain.
    /// <paramref name="terrain"/> is the per-mask tile index list
    /// (16 entries; 0 = none).</summary>
    public static bool IsTerrain(TileLayer layer, int x, int y, IReadOnlyList<int> terrain)
    {
        if (!layer.InBounds(x, y)) return false;
        TileId id = layer.Get(x, y);
        if (id.IsEmpty) return false;
        // Matching is by Index alone, so flipped copies of a terrain tile still count as terrain.
        for (int m = 0; m < terrain.Count; m++)
            if (terrain[m] > 0 && new TileId((uint)terrain[m]).Index == id.Index)
                return true;
        return false;
    }

    public static int MaskAt(TileLayer layer, int x, int y, IReadOnlyList<int> terrain)
    {
        int m = 0;
        if (IsTerrain(layer, x, y - 1, terrain)) m |= North;
        if (IsTerrain(layer, x + 1, y, terrain)) m |= East;
        if (IsTerrain(layer, x, y + 1, terrain)) m |= South;
        if (IsTerrain(layer, x - 1, y, terrain)) m |= West;
        return m;
    }

    /// <summary>Mask → tile: the defined tile for the mask, or, for an
    /// unfilled mask, the defined tile scoring best on shared edges
    /// (weighted double) minus mismatched ones — so a blank slot still
    /// joins in nicely.</summary>
    public static TileId TileForMask(IReadOnlyList<int> terrain, int mask)
    {
        if (mask >= 0 && mask < terrain.Count && terrain[mask] > 0)
            return new TileId((uint)terrain[mask]);
        int best = -1, bestScore = int.MinValue;
        // Only the first 16 entries can be masks; entries of 0 or below are empty slots.
        for (int m = 0; m < terrain.Count && m < 16; m++)
        {
            if (terrain[m] <= 0) continue;
            // Example: for mask 3 (N+E) with only mask 1 filled, the score is 2*1 - 1 = 1; mask 7
            // would score 2*2 - 1 = 3 and win. Ties go to the lower mask.
            int score = 2 * BitOperations.PopCount((uint)(m & mask))
                      - BitOperations.PopCount((uint)(m ^ mask));
            if (score > bestScore) { bestScore = score; best = m; }
        }
        // With no filled entries, painting writes an empty cell.
        return best < 0 ? TileId.Empty : new TileId((uint)terrain[best]);
    }

    public static void Paint(TileLayer layer, int x, int y,
        IReadOnlyList<int> terrain, bool erase)
    {
        if (!layer.InBounds(x, y)) return;
        if (erase) layer.Set(x, y, TileId.Empty);
        else layer.Set(x, y, TileForMask(terrain, 0));

        foreach ((int cx, int cy) in new[]
            { (x, y), (x, y - 1), (x + 1, y), (x, y + 1), (x - 1, y) })
            if (IsTerrain(layer, cx, cy, terrain))
                layer.Set(cx, cy, TileForMask(terrain, MaskAt(layer, cx, cy, terrain)));
    }
}
