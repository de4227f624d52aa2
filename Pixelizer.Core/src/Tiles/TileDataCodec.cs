namespace Pixelizer.Core.Tiles;

/// <summary>
/// Run-length encoding of a tile layer's cell stream. A run is one head
/// long followed by its data:
///
///   N ≥ 0  → <c>N</c> literal values follow  (a differing run)
///   N &lt; 0 → one value repeated <c>-N</c> times  (a uniform run)
///
/// Tile data is usually very uniform — empty air and same-tile rows form
/// long runs — so this keeps the JSON number arrays small.
/// </summary>
public static class TileDataCodec
{
    /// <summary>Decodes <paramref name="count"/> cells from a run-length
    /// stream. Tolerant of a truncated stream (the missing tail stays empty).</summary>
    public static uint[] Decompress(IReadOnlyList<long> data, int count)
    {
        var output = new uint[count];
        int o = 0, i = 0;
        while (i < data.Count && o < count)
        {
            // A negative head can't be a literal count, so the sign alone tells the two kinds of
            // run apart.
            long head = data[i++];
            if (head < 0)        // a run: one value, repeated
            {
                // A repeat head at the end of the stream with no value after it ends decoding; the
                // rest of the cells stay 0.
                if (i >= data.Count) break;
                // Values are stored as long and narrowed back to uint, so every 32-bit tile id
                // round-trips.
                uint value = (uint)data[i++];
                // Each run is clipped to count, so overlong runs never write past the output.
                for (long r = 0; r < -head && o < count; r++) output[o++] = value;
            }
            else                 // a literal: head values follow
            {
                for (long k = 0; k < head && i < data.Count && o < count; k++)
                    output[o++] = (uint)data[i++];
            }
        }
        return output;
    }

    public static List<long> Compress(uint[] cells)
    {
        var output = new List<long>();
        var literals = new List<long>();      // pending differing run

        void FlushLiterals()
        {
            if (literals.Count == 0) return;
            output.Add(literals.Count);
            output.AddRange(literals);
            literals.Clear();
        }

        for (int i = 0; i < cells.Length;)
        {
            int j = i + 1;
            while (j < cells.Length && cells[j] == cells[i]) j++;
            int run = j - i;
            // Runs of length 2 or more are encoded as repeats; example: [5,5,5,7,8] gives
            // [-3,5,2,7,8].
            if (run >= 2)                     // worth a repeat run
            {
                FlushLiterals();
                output.Add(-run);
                output.Add(cells[i]);
            }
            else literals.Add(cells[i]);
            // The scan jumps over the whole run, so each cell is looked at a bounded number of
            // times.
            i = j;
        }
        // Flushes any literals left at the end, since they are only written out when a repeat run
        // comes along.
        FlushLiterals();
        return output;
    }
}
