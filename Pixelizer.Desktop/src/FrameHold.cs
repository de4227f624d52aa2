/*
 * Holds an optional frame duration as an immutable value record.
 */
namespace Pixelizer.Desktop;

/// <summary>
/// A null Duration means no duration was set.
/// </summary>
public sealed record FrameHold(int? Duration);
