namespace Pixelizer.Core.Tiles;

/// <summary>Операции ориентации тайла как действия над флагами (flip, mirror, rotate).</summary>
public static class TileOrientation
{
    /// <summary>Повернуть по часовой стрелке на 90°.</summary>
    public static TileId RotateCw(TileId t) => t.Rotate
        ? TileId.FromIndex(t.Index, !t.Flip, !t.Mirror, false)
        : TileId.FromIndex(t.Index, t.Flip, t.Mirror, true);

    /// <summary>Отразить тайл по горизонтали; у повёрнутого тайла меняется флаг mirror.</summary>
    public static TileId FlipX(TileId t) => t.Rotate ? t.WithMirror(!t.Mirror) : t.WithFlip(!t.Flip);

    /// <summary>Отразить тайл по вертикали; у повёрнутого тайла меняется флаг flip.</summary>
    public static TileId FlipY(TileId t) => t.Rotate ? t.WithFlip(!t.Flip) : t.WithMirror(!t.Mirror);
}
