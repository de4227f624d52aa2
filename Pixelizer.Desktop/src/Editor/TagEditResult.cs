namespace Pixelizer.Desktop.Editor;

/// <summary>
/// What the tag dialog confirmed: either Delete, or the tag's new name, inclusive frame range,
/// packed colour, direction and repeat count (0 = loop forever).
/// </summary>
public sealed record TagEditResult(
    bool Delete,
    string Name,
    int From,
    int To,
    uint Color,
    AnimDirection Direction,
    int Repeat);
