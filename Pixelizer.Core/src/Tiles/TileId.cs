/*
 * Packs a tile reference into one uint: the low 19 bits hold the tile index, three high bits mark
 * flip, mirror and 90-degree rotation, and a raw value of zero means no tile. FromIndex and the
 * With methods build values, the properties read fields back, and the implicit conversions let raw
 * words pass in and out.
 */
using System;

namespace Pixelizer.Core.Tiles;

public readonly record struct TileId(uint Raw)
{
    public const uint IndexMask = 0x0007_FFFF; // 19 bits
    public const uint FlipBit   = 0x1000_0000; // 268 435 456
    public const uint MirrorBit = 0x2000_0000; // 536 870 912
    public const uint RotateBit = 0x4000_0000; // 1 073 741 824
    public const uint FlagMask  = FlipBit | MirrorBit | RotateBit;
    public static readonly TileId Empty = new(0u);

    public static TileId FromIndex(int index, bool flip = false,
                                   bool mirror = false,
                                   bool rotate = false)
    {
        // Out-of-range indices wrap without error; for example, 524288 masks to 0, so with no
        // flags set the result equals Empty.
        uint raw = (uint)index & IndexMask;
        if (flip)    raw |= FlipBit;
        if (mirror)  raw |= MirrorBit;
        if (rotate)  raw |= RotateBit;
        return new TileId(raw);
    }

    public int  Index  => (int)(Raw & IndexMask);
    public bool Flip   => (Raw & FlipBit)   != 0;
    public bool Mirror => (Raw & MirrorBit) != 0;
    public bool Rotate => (Raw & RotateBit) != 0;
    /// <summary>
    /// Compares the whole word, so index 0 with any flag set is not empty.
    /// </summary>
    public bool IsEmpty => Raw == 0u;

    public TileId WithFlip(bool value)   => new(value ? Raw | FlipBit   : Raw & ~FlipBit);
    public TileId WithMirror(bool value) => new(value ? Raw | MirrorBit : Raw & ~MirrorBit);
    public TileId WithRotate(bool value) => new(value ? Raw | RotateBit : Raw & ~RotateBit);
    
    // ---------- helper + conversions ----------
    public static implicit operator uint(TileId id) => id.Raw;
    public static implicit operator TileId(uint raw) => new(raw);

    public override string ToString() =>
        IsEmpty ? "empty"
            : $"#{Index}{(Flip ? " flip" : "")}{(Mirror ? " mirror" : "")}{(Rotate ? " rot90" : "")}";
}
