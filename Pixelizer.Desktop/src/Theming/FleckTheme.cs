using Avalonia;
using Avalonia.Media;

namespace Pixelizer.Desktop.Theming;

/// <summary>The seven colours a theme is derived from (see <see cref="FleckTheme.Derive"/>).</summary>
public sealed record ThemeSeed(Color Paper, Color Ink, Color Accent, Color AccentDeep, Color Danger, Color Gold, Color Info);

/// <summary>
/// The live UI theme. <see cref="Apply"/> writes every brush and shadow the .axaml files look up
/// (DynamicResource) into the application resources, keeps the colours and brushes code reads,
/// and raises <see cref="Changed"/> so code-built views can rebuild.
/// </summary>
public static class FleckTheme
{
    public static event Action? Changed;

    public static FleckPalette Current { get; private set; } = FleckThemes.Default;

    public static Color Ink => Current.Ink;
    public static Color Paper => Current.Paper;
    public static Color Danger => Current.Danger;
    public static Color Info => Current.Info;

    public static IBrush InkBrush { get; private set; } = Brushes.Black;
    public static IBrush PaperBrush { get; private set; } = Brushes.White;
    public static IBrush MutedBrush { get; private set; } = Brushes.Gray;
    public static IBrush MutedFaintBrush { get; private set; } = Brushes.Gray;
    public static IBrush SurfaceSunkenBrush { get; private set; } = Brushes.LightGray;
    public static IBrush InkMutedBrush { get; private set; } = Brushes.DimGray;
    public static IBrush AccentBrush { get; private set; } = Brushes.YellowGreen;
    public static IBrush AccentDeepBrush { get; private set; } = Brushes.DarkGreen;
    public static IBrush AccentTextBrush { get; private set; } = Brushes.Black;
    public static IBrush DividerBrush { get; private set; } = Brushes.LightGray;
    public static IBrush DangerBrush { get; private set; } = Brushes.Red;
    public static IBrush GoldBrush { get; private set; } = Brushes.Goldenrod;
    public static IBrush PaperHoverBrush { get; private set; } = Brushes.White;

    public static void Apply(FleckPalette p)
    {
        Current = p;
        InkBrush = Recolor(InkBrush, p.Ink);
        PaperBrush = Recolor(PaperBrush, p.Paper);
        MutedBrush = Recolor(MutedBrush, p.Muted);
        MutedFaintBrush = Recolor(MutedFaintBrush, p.MutedFaint);
        SurfaceSunkenBrush = Recolor(SurfaceSunkenBrush, p.SurfaceSunken);
        InkMutedBrush = Recolor(InkMutedBrush, p.InkMuted);
        AccentBrush = Recolor(AccentBrush, p.Accent);
        AccentDeepBrush = Recolor(AccentDeepBrush, p.AccentDeep);
        AccentTextBrush = Recolor(AccentTextBrush, p.AccentText);
        DividerBrush = Recolor(DividerBrush, p.Divider);
        DangerBrush = Recolor(DangerBrush, p.Danger);
        GoldBrush = Recolor(GoldBrush, p.Gold);
        PaperHoverBrush = Recolor(PaperHoverBrush, p.PaperHover);

        if (Application.Current is { } app)
        {
            var r = app.Resources;
            r["PaperBrush"] = PaperBrush;
            r["InkBrush"] = InkBrush;
            r["AccentBrush"] = AccentBrush;
            r["AccentDeepBrush"] = AccentDeepBrush;
            r["AccentTextBrush"] = AccentTextBrush;
            r["DangerBrush"] = DangerBrush;
            r["DangerTextBrush"] = Solid(p.DangerText);
            r["GoldBrush"] = GoldBrush;
            r["PaperHoverBrush"] = PaperHoverBrush;
            r["PaperPressedBrush"] = Solid(p.PaperPressed);
            r["SurfaceSunkenBrush"] = SurfaceSunkenBrush;
            r["FieldBrush"] = Solid(p.Field);
            r["InkMutedBrush"] = InkMutedBrush;
            r["MutedBrush"] = MutedBrush;
            r["MutedFaintBrush"] = MutedFaintBrush;
            r["DividerBrush"] = DividerBrush;
            r["TrackBrush"] = Solid(p.Track);
            r["ScrimBrush"] = Solid(p.Scrim);
            r["HalftoneGreen"] = Halftone(p.Accent, p.HalftoneDot);
            for (int n = 2; n <= 6; n++) r["FleckShadow" + n] = Hard(n, p.ShadowHard);
            r["FleckShadowAccent3"] = Hard(3, p.Accent);
            r["FleckPanelShadow"] = new BoxShadows(
                new BoxShadow { OffsetX = 6, OffsetY = 6, Color = p.ShadowHard },
                [new BoxShadow { OffsetX = 0, OffsetY = 14, Blur = 36, Color = p.ShadowSoft }]);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// The whole palette from a seed, with the proportions of the hand-tuned default:
    /// neutrals are steps between paper and ink, shades of the ink make scrim and shadows.
    /// </summary>
    public static FleckPalette Derive(ThemeSeed s)
    {
        bool lightPaper = Luma(s.Paper) >= Luma(s.Ink);
        return new FleckPalette
        {
            Paper = s.Paper,
            Ink = s.Ink,
            Accent = s.Accent,
            AccentDeep = s.AccentDeep,
            Danger = s.Danger,
            Gold = s.Gold,
            Info = s.Info,
            // Text on accent / danger blocks: ink or paper, whichever stands out more.
            AccentText = Readable(s.Accent, s.Ink, s.Paper),
            DangerText = Readable(s.Danger, s.Paper, s.Ink),
            PaperHover = Mix(s.Paper, s.Ink, -0.02),
            PaperPressed = Mix(s.Paper, s.Ink, 0.05),
            SurfaceSunken = Mix(s.Paper, s.Ink, 0.065),
            Field = lightPaper ? Colors.White : Mix(s.Paper, s.Ink, -0.15),
            InkMuted = Mix(s.Ink, s.Paper, 0.2),
            Muted = Mix(s.Ink, s.Paper, 0.5),
            MutedFaint = Mix(s.Ink, s.Paper, 0.67),
            Divider = Mix(s.Ink, s.Paper, 0.83),
            Track = Mix(s.Ink, s.Paper, 0.86),
            Scrim = WithAlpha(s.Ink, 0x6b),
            ShadowHard = s.Ink,
            ShadowSoft = WithAlpha(s.Ink, 0x59),
            HalftoneDot = WithAlpha(s.Ink, 0x1a),
        };
    }

    private static SolidColorBrush Solid(Color c) => new(c);

    /// <summary>The brush the code already holds, in the new colour: views and dialogs that keep
    /// it in a field follow a theme switch.</summary>
    private static IBrush Recolor(IBrush brush, Color c)
    {
        if (brush is not SolidColorBrush solid) return Solid(c);
        solid.Color = c;
        return solid;
    }

    private static BoxShadows Hard(int offset, Color c)
        => new(new BoxShadow { OffsetX = offset, OffsetY = offset, Color = c });

    /// <summary>Accent ground with a fine tiled dot screen.</summary>
    private static IBrush Halftone(Color ground, Color dot)
    {
        var drawing = new DrawingGroup();
        drawing.Children.Add(new GeometryDrawing { Brush = Solid(ground), Geometry = new RectangleGeometry(new Rect(0, 0, 4, 4)) });
        drawing.Children.Add(new GeometryDrawing { Brush = Solid(dot), Geometry = new EllipseGeometry(new Rect(0.5, 0.5, 2, 2)) });
        return new DrawingBrush(drawing)
        {
            TileMode = TileMode.Tile,
            Stretch = Stretch.None,
            DestinationRect = new RelativeRect(0, 0, 4, 4, RelativeUnit.Absolute),
        };
    }

    /// <summary>Linear step from <paramref name="a"/> towards <paramref name="b"/> (t may be
    /// negative: away from b), clamped per channel.</summary>
    private static Color Mix(Color a, Color b, double t)
    {
        static byte Ch(byte x, byte y, double t) => (byte)Math.Clamp(Math.Round(x + (y - x) * t), 0, 255);
        return Color.FromRgb(Ch(a.R, b.R, t), Ch(a.G, b.G, t), Ch(a.B, b.B, t));
    }

    private static Color WithAlpha(Color c, byte a) => Color.FromArgb(a, c.R, c.G, c.B);

    private static Color Readable(Color ground, Color a, Color b)
        => Math.Abs(Luma(a) - Luma(ground)) >= Math.Abs(Luma(b) - Luma(ground)) ? a : b;

    private static double Luma(Color c) => 0.299 * c.R + 0.587 * c.G + 0.114 * c.B;
}
