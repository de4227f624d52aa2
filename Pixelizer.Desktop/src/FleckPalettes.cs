/*
 * Holds twelve built-in palettes, each with a name, a short caption ending in its color count, and
 * colors parsed from hex strings. All joins the built-ins and UserPalettes.All into a new list on
 * every access, with the built-ins first, so user palettes can change between calls. Riso16 reads
 * index 0 of Builtins, so RISO-16 must stay the first entry. Colors keep the order they are
 * written in, usually dark to light, so Game Boy index 0 is the darkest green.
 */
using System.Collections.Generic;
using System.Linq;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Desktop;

/// <summary>
/// Готовые палитры: встроенные и пользовательские.
/// </summary>
public static class FleckPalettes
{
    /// <summary>
    /// Select keeps the argument order. An unparsable string throws while the static fields
    /// initialize, and the type then fails to load.
    /// </summary>
    private static Rgba32[] Hex(params string[] hex) => hex.Select(Rgba32.ParseHex).ToArray();

    /// Встроенные палитры — только для чтения.
    public static readonly IReadOnlyList<FleckPalette> Builtins =
    [
        new("RISO-16", "ризо-принт · 16", Hex(
            "#12141c", "#2c2f45", "#4b4d68", "#7b7f9e", "#c6c8d9", "#ffffff", // тон/ахромат
            "#e0503a", "#a5324a", "#7a2c46",                                   // красный
            "#e0a53a", "#f2c94c", "#a9e838",                                   // жёлтое
            "#5fa524", "#2f7a44",                                              // зелёный
            "#4a86c5",                                                         // синий
            "#6a3fe0")),                                                       // фиолет
        new("Game Boy", "DMG · 4", Hex("#0f380f", "#306230", "#8bac0f", "#9bbc0f")),
        new("Sunset 8", "закат · 8", Hex(
            "#1a1024", "#2a1a4a", "#5a2a6a", "#a83f6a",
            "#e0603a", "#f2a05a", "#ffd98a", "#ffffff")),
        new("Ice 8", "лёд · 8", Hex(
            "#0a0f18", "#0a1a2a", "#1c3a5a", "#3a6a9a",
            "#6a9aca", "#9ac4e4", "#cfe6f4", "#ffffff")),
        new("Forest 8", "лес · 8", Hex(
            "#10200f", "#25381c", "#3f6b2f", "#5fa524",
            "#a9e838", "#8a6a3a", "#d8c49a", "#f2ede1")),
        new("Ember 6", "угли · 6", Hex(
            "#1a0d10", "#4a1a1a", "#a5324a", "#e0503a", "#f2a05a", "#ffe6a0")),
        new("Candy 8", "карамель · 8", Hex(
            "#2a1030", "#6a3fe0", "#4a86c5", "#46d3ff",
            "#a9e838", "#ffd44a", "#ff5da2", "#ffffff")),
        new("Mono 4", "монохром · 4", Hex("#1c1a17", "#5a564d", "#a49a88", "#f2ede1")),
        new("PICO-8", "фэнтези-консоль · 16", Hex(
            "#000000", "#1d2b53", "#7e2553", "#008751",
            "#ab5236", "#5f574f", "#c2c3c7", "#fff1e8",
            "#ff004d", "#ffa300", "#ffec27", "#00e436",
            "#29adff", "#83769c", "#ff77a8", "#ffccaa")),
        new("Dusk 8", "сумерки · 8", Hex(
            "#1b1a2a", "#2b2450", "#453a72", "#7a4f96",
            "#b1657f", "#e08a6a", "#f2c091", "#fef3d0")),
        new("Neon 8", "неон · 8", Hex(
            "#0d0221", "#241734", "#3d2c8d", "#5b2a86",
            "#e5006e", "#ff5da2", "#00e0c7", "#f6ff00")),
        new("Oil 6", "масло · 6", Hex(
            "#22201d", "#4a3f35", "#7a5c3e", "#b08a5a", "#c9b087", "#efe6d2")),
    ];

    /// Встроенные + пользовательские — для списка выбора.
    public static IReadOnlyList<FleckPalette> All => [.. Builtins, .. UserPalettes.All];

    /// Встроенный RISO-16.
    public static Rgba32[] Riso16 => Builtins[0].Colors;
}
