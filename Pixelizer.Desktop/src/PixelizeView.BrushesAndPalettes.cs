/*
 * Holds the pixelize view's class-wide brushes and palette list, each read once from the shared
 * theme and palette sources when the type initializes, so the view's other parts can use short
 * local names.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Pixelizer.Ai;
using Pixelizer.Core;
using Pixelizer.Desktop.Theming;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;

namespace Pixelizer.Desktop;

public partial class PixelizeView : UserControl
{
    /// <summary>
    /// These static fields keep the brush references taken at type initialization, so later
    /// reassignment on the theme would not reach them.
    /// </summary>
    private static readonly IBrush InkBrush = FleckTheme.InkBrush;
    private static readonly IBrush AccentBrush = FleckTheme.AccentBrush;
    private static readonly IBrush CreamBrush = FleckTheme.PaperBrush;
    private static readonly IBrush CreamActiveBrush = FleckTheme.PaperHoverBrush;
    private static readonly IBrush MutedLabelBrush = FleckTheme.MutedFaintBrush;
    private static readonly IBrush ErrorBrush = FleckTheme.DangerBrush;
    private static readonly IBrush RowSeparatorBrush = FleckTheme.SurfaceSunkenBrush;

    // Palette library — Riso 16 plus the bundled set — sourced from
    // FleckPalettes.
    private static readonly Rgba32[] RisoPalette = FleckPalettes.Riso16;

    /// <summary>
    /// Reduces each palette entry to a name and colour-array pair; ToArray runs the query once
    /// rather than on every use.
    /// </summary>
    private static readonly (string Name, Rgba32[] Colors)[] Library =
        FleckPalettes.All.Select(p => (p.Name, p.Colors)).ToArray();
}
