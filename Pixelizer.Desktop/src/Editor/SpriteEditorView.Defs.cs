/*
 * Static tables and two small helpers for the sprite editor: the fallback palette and secondary
 * colour, a GIF picker filter, the pixelizer's dither matrix, theme brush aliases, tool-rail
 * glyphs and a tiny bitmap font. Glyph rows are read character by character, with each character
 * picking a fill, and font glyphs are 1 to 3 columns wide, so text layout has to use each glyph's
 * own row length rather than a fixed 3. Onion-skin settings are static, so every editor instance
 * shares them. NudgeGhosts cycles one ghost count through SetOnion. FinishRenameLayer commits an
 * inline rename at most once, and records history only when the name really changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Pixelizer.Core;
using Pixelizer.Desktop.I18n;
using Pixelizer.Desktop.Theming;

namespace Pixelizer.Desktop.Editor;

// Static tables and small helpers the other SpriteEditorView parts use.
public partial class SpriteEditorView
{
    /// <summary>Fallback secondary colour; the constructor sets the real one from the palette.</summary>
    private static class PaletteScreen
    {
        /// <summary>
        /// Used only until the constructor reads the active palette; kept as a const so it needs no
        /// runtime lookup.
        /// </summary>
        public const uint DefaultSecondary = 0xFF1C1412; // RISO-16's first colour, #12141c
    }

    /// <summary>RISO-16, the built-in default palette.</summary>
    private static readonly uint[] DefaultPalette = FleckPalettes.Builtins[0].Packed();

    /// <summary>
    /// File-picker filter that offers only files matching *.gif, under the label "GIF".
    /// </summary>
    private static readonly FilePickerFileType GifFileType = new("GIF") { Patterns = ["*.gif"] };

    /// <summary>The same 8×8 ordered-dither matrix (0..63) the pixelizer uses.</summary>
    private static byte[,] Bayer8 => ImagePixelizer.Bayer8;

    /// <summary>
    /// These aliases read the theme on every access rather than caching a brush at type load, so
    /// drawing code picks up whatever FleckTheme returns at that moment.
    /// </summary>
    private static IBrush CheckerBrush => FleckTheme.SurfaceSunkenBrush;
    private static IBrush InkBrush => FleckTheme.InkBrush;
    private static IBrush CreamBrush => FleckTheme.PaperBrush;
    private static IBrush MutedBrush => FleckTheme.MutedBrush;
    /// <summary>
    /// Unlike the aliases above, this one allocates a new brush on every access: the theme's ink
    /// colour at 40% opacity.
    /// </summary>
    private static IBrush InkFaintBrush => new SolidColorBrush(FleckTheme.Ink, 0.4);

    /// <summary>Ghost counts and look of the onion skin; static like <see cref="_onionOn"/>.</summary>
    private static OnionSkinSettings _onionSettings = new();

    /// <summary>Steps the past or future ghost count 0 → 3 and back round to 0.</summary>
    private void NudgeGhosts(bool past)
    {
        // Wraps modulo 4, so the count never leaves 0..3; for example Before = 3 gives (3 + 1) % 4
        // = 0, and Before = 1 gives 2.
        int count = ((past ? _onionSettings.Before : _onionSettings.After) + 1) % 4;
        // The record is copied with one field changed and handed to SetOnion rather than assigned
        // here, so the shared settings change only through that method.
        SetOnion(past ? _onionSettings with { Before = count } : _onionSettings with { After = count });
    }

    /// <summary>Commits an inline layer rename (Enter or focus loss).</summary>
    private void FinishRenameLayer(int index, string name, bool focusCanvas)
    {
        // Enter followed by the focus loss it causes would otherwise commit twice.
        if (_renamingLayer != index) return;
        // Cleared before any other work so that the second call from the same Enter (the focus
        // loss) fails the guard above and returns.
        _renamingLayer = -1;
        // Trimming means a name of only spaces becomes empty and is rejected below, leaving the
        // old name.
        name = name.Trim();
        // The bounds check keeps a stale index from throwing if the layer list shrank while
        // editing; an unchanged name skips the edit, so no empty undo step is pushed.
        if (name.Length > 0 && index < _doc.Layers.Count && _doc.Layers[index].Name != name)
        {
            // The layer object is changed in place; SyncLayerStack then runs before the history
            // snapshot, so the pushed state includes its effect.
            _doc.Layers[index].Name = name;
            _doc.SyncLayerStack();
            // Pushed only inside this branch, so one committed rename gives exactly one undo step.
            PushHistory();
        }
        // Rebuilt even when nothing changed, because the list has to drop the inline editor for
        // this row either way.
        BuildLayersList();
        // Only the Enter path asks for this; the focus-loss path passes false so the focus it just
        // lost elsewhere is not taken back.
        if (focusCanvas) EdCanvas.Focus();
    }

    /// <summary>Tool rail: tool, label (the tool's hotkey name, in the current language), 8×8 glyph.</summary>
    private static (Tool tool, string label, string[] icon)[] ToolDefs =>
        ToolIcons.Select(d => (d.tool, Localizer.T("HkTool" + d.tool), d.icon)).ToArray();

    /// <summary>Tool glyphs: . clear, O ink, F cream, T teal.</summary>
    private static readonly (Tool tool, string[] icon)[] ToolIcons =
    {
        (Tool.Pencil, new[]
        {
            "......OO",
            ".....OTO",
            "....OFO.",
            "...OFO..",
            "..OFO...",
            ".OFO....",
            "OOO.....",
            "OO......"
        }),
        (Tool.Eraser, new[]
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
        (Tool.Bucket, new[]
        {
            ".O....O.",
            ".OFOOFO.",
            ".OFFFFO.",
            "OFFFFFFO",
            ".OFFFFO.",
            "..OFFO..",
            "...OO...",
            "....TT.."
        }),
        (Tool.Dropper, new[]
        {
            "......OO",
            ".....OFO",
            "....OFO.",
            "...OFO..",
            "..OFO...",
            ".OFO.TT.",
            "OFO.....",
            "OO......"
        }),
        (Tool.Line, new[]
        {
            "......OO",
            ".....OO.",
            "....OO..",
            "...OO...",
            "..OO....",
            ".OO.....",
            "OO......",
            "........"
        }),
        (Tool.Rect, new[]
        {
            "OOOOOOOO",
            "O......O",
            "O......O",
            "O......O",
            "O......O",
            "O......O",
            "OOOOOOOO",
            "........"
        }),
        (Tool.Ellipse, new[]
        {
            "..OOOO..",
            ".O....O.",
            "O......O",
            "O......O",
            "O......O",
            ".O....O.",
            "..OOOO..",
            "........"
        }),
        (Tool.Select, new[]
        {
            "OO.OO.OO",
            "O......O",
            "........",
            "O......O",
            "O......O",
            "........",
            "O......O",
            "OO.OO.OO"
        }),
        (Tool.Move, new[]
        {
            "...OO...",
            "..OOOO..",
            "...OO...",
            "OOOOOOOO",
            "OOOOOOOO",
            "...OO...",
            "..OOOO..",
            "...OO..."
        }),
        (Tool.Text, new[]
        {
            "OOOOOOOO",
            "OOOOOOOO",
            "...OO...",
            "...OO...",
            "...OO...",
            "...OO...",
            "...OO...",
            "..OOOO.."
        }),
        (Tool.Dither, new[]
        {
            "O.O.O.O.",
            ".O.O.O.O",
            "O.O.O.O.",
            ".O.O.O..",
            "O.O.O...",
            ".O.O....",
            "O.O.....",
            ".O......"
        }),
        (Tool.Blur, new[]
        {
            "...OO...",
            "..OFFO..",
            ".OFFFFO.",
            ".OFTFFO.",
            "OFFTFFFO",
            "OFFFFFFO",
            ".OFFFFO.",
            "..OOOO.."
        }),
    };

    /// <summary>3×5 upper-case pixel font for the Text tool (# = set pixel).</summary>
    private static readonly IReadOnlyDictionary<char, string[]> PixelFont = new Dictionary<char, string[]>
    {
        ['A'] = ["###", "#.#", "###", "#.#", "#.#"],
        ['B'] = ["##.", "#.#", "##.", "#.#", "##."],
        ['C'] = ["###", "#..", "#..", "#..", "###"],
        ['D'] = ["##.", "#.#", "#.#", "#.#", "##."],
        ['E'] = ["###", "#..", "##.", "#..", "###"],
        ['F'] = ["###", "#..", "##.", "#..", "#.."],
        ['G'] = ["###", "#..", "#.#", "#.#", "###"],
        ['H'] = ["#.#", "#.#", "###", "#.#", "#.#"],
        ['I'] = ["###", ".#.", ".#.", ".#.", "###"],
        ['J'] = ["..#", "..#", "..#", "#.#", "###"],
        ['K'] = ["#.#", "#.#", "##.", "#.#", "#.#"],
        ['L'] = ["#..", "#..", "#..", "#..", "###"],
        ['M'] = ["#.#", "###", "###", "#.#", "#.#"],
        ['N'] = ["##.", "#.#", "#.#", "#.#", "#.#"],
        ['O'] = ["###", "#.#", "#.#", "#.#", "###"],
        ['P'] = ["###", "#.#", "###", "#..", "#.."],
        ['Q'] = ["###", "#.#", "#.#", "###", "..#"],
        ['R'] = ["##.", "#.#", "##.", "#.#", "#.#"],
        ['S'] = ["###", "#..", "###", "..#", "###"],
        ['T'] = ["###", ".#.", ".#.", ".#.", ".#."],
        ['U'] = ["#.#", "#.#", "#.#", "#.#", "###"],
        ['V'] = ["#.#", "#.#", "#.#", "#.#", ".#."],
        ['W'] = ["#.#", "#.#", "###", "###", "#.#"],
        ['X'] = ["#.#", "#.#", ".#.", "#.#", "#.#"],
        ['Y'] = ["#.#", "#.#", ".#.", ".#.", ".#."],
        ['Z'] = ["###", "..#", ".#.", "#..", "###"],
        ['0'] = ["###", "#.#", "#.#", "#.#", "###"],
        ['1'] = [".#.", "##.", ".#.", ".#.", "###"],
        ['2'] = ["###", "..#", "###", "#..", "###"],
        ['3'] = ["###", "..#", "###", "..#", "###"],
        ['4'] = ["#.#", "#.#", "###", "..#", "..#"],
        ['5'] = ["###", "#..", "###", "..#", "###"],
        ['6'] = ["###", "#..", "###", "#.#", "###"],
        ['7'] = ["###", "..#", "..#", "..#", "..#"],
        ['8'] = ["###", "#.#", "###", "#.#", "###"],
        ['9'] = ["###", "#.#", "###", "..#", "###"],
        ['.'] = [".", ".", ".", ".", "#"],
        [','] = ["..", "..", "..", ".#", "#."],
        ['!'] = ["#", "#", "#", ".", "#"],
        ['?'] = ["###", "..#", ".##", "...", ".#."],
        ['-'] = ["...", "...", "###", "...", "..."],
        [':'] = [".", "#", ".", "#", "."],
    };
}
