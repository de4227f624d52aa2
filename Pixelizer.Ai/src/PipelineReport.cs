using Pixelizer.Core;

namespace Pixelizer.Ai;

/// <summary>What an AI run cost, shown so the "unnecessarily heavyweight"
/// trade is never hidden (README non-goals).</summary>
/// <param name="Grid">Unit cells of the render (may be fractional); null when
/// the detector declined to recover a grid.</param>
/// <param name="NativeWidth">Width of the generated image right after snapping.</param>
/// <param name="NativeHeight">Height of the generated image right after snapping.</param>
public readonly record struct PipelineReport(PixelGrid? Grid, int NativeWidth, int NativeHeight);
