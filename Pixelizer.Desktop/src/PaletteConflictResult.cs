/*
 * Immutable record that pairs a palette with color choices keyed by uint values.
 */
using System.Collections.Generic;

namespace Pixelizer.Desktop
{
    public sealed record PaletteConflictResult(
        FleckPalette Palette,
        IReadOnlyDictionary<uint, ColorChoice> Choices);
}
