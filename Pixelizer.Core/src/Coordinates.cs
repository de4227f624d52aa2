namespace Pixelizer.Core;

/// <summary>
/// A pixel position in image coordinates.
/// </summary>
public readonly record struct Coordinates(int X, int Y);
