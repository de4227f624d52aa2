namespace Pixelizer.Ai;

/// <summary>
/// A pixel grid found in (or drawn into) a render: the cell size in source pixels (may be
/// fractional), where the first cell starts, and how confident the detection was.
/// </summary>
public readonly record struct PixelGrid(double CellSize, double OffsetX, double OffsetY, double Score);
