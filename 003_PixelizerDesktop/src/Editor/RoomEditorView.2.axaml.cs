using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Pixelizer.Core;
using Pixelizer.Desktop.Theming;

namespace Pixelizer.Desktop.Editor;

/// <summary>
/// The "Tile editor" view: header with the loaded document + doc
/// actions, a thin palette tool rail on the left, the center canvas (empty state
/// or the <see cref="TilemapCanvas"/>), and a right column with Tileset →
/// Layers.
///
/// Wires <see cref="EditorState"/> to the control via change events instead of
/// data bindings — the MVP doesn't need a full INotifyPropertyChanged/MVVM layer.
/// </summary>
public partial class RoomEditorView : UserControl, IFleckTabView
{
    // ─── Fleck design tokens (mirror of theme.css) ───────────────────────────────
    private static readonly IBrush InkBrush = FleckTheme.InkBrush;
    /// <summary>
    /// The local name says cream while the source is FleckTheme.PaperBrush, so a search for "Cream"
    /// in the theme finds nothing. This field is captured once when the type initializes, and later
    /// changes to FleckTheme.PaperBrush do not reach it.
    /// </summary>
    private static readonly IBrush CreamBrush = FleckTheme.PaperBrush;
    /// <summary>
    /// Like the two brushes above, this reads FleckTheme.MutedBrush only once, during static
    /// initialization. A theme swap at runtime would need these fields to read FleckTheme directly
    /// instead of holding onto the brush they got at startup.
    /// </summary>
    private static readonly IBrush MutedBrush = FleckTheme.MutedBrush;

    /// <summary>Palette tools — id, tooltip, hotkey, 8×8 ASCII glyph (O = outline, F = fill, T = tongue, . = nothing).</summary>
    private static readonly (Tool Tool, string Tooltip, Key Hotkey, string[] Glyph)[] ToolDefs =
    {
        (Tool.Stamp, "Stamp (B)", Key.B, new[]
        {
            "OOOOOOOO",
            "OTTOOFFO",
            "OTTOOFFO",
            "OOOOOOOO",
            "OFFOOTTO",
            "OFFOOTTO",
            "OOOOOOOO",
            "........"
        }),
        (Tool.Fill, "Fill (G)", Key.G, new[]
        {
            ".O....O.",
            ".OFOOFO.",
            ".OFFFFO.",
            "OFFFFFFO",
            ".OFFFFO.",
            "..OFFO..",
            "...OO...",
            "....FF.."
        }),
        (Tool.Erase, "Erase (E)", Key.E, new[]
        {
            "........",
            "....OOO.",
            "...OFFO.",
            "..OFFFO.",
            ".OFFFO..",
            ".OOOO...",
            "........",
            "........"
        }),
        (Tool.Pick, "Pick tile (I)", Key.I, new[]
        {
            "......OO",
            ".....OFO",
            "....OFO.",
            "...OFO..",
            "..OFO...",
            ".OFO.FF.",
            "OFO.....",
            "OO......"
        }),
    };
}
