/*
 * Holds the picked colour as hue in degrees plus saturation and value from 0 to 1. Pointer drags
 * on the pad and hue strip, or edits in the hex and RGB boxes, rewrite that HSV state, and
 * SyncFromHsv then repaints the pad, markers, preview and text boxes. ShowAsync unpacks the seed
 * into the state and hands out a task. Apply, Enter, Cancel, Esc and the scrim all route through
 * Complete, which hides the overlay and resolves that task once.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;
using System.Linq;
using System.Threading.Tasks;

using Pixelizer.Desktop.I18n;
using Pixelizer.Desktop.Theming;

namespace Pixelizer.Desktop;

/// <summary>
/// In‑app colour picker overlay. Apply or Enter commits the chosen colour;
/// Cancel, Esc or a click on the scrim closes it without a result.
/// </summary>
public partial class ColorPickerDialog : UserControl
{
    private static readonly Avalonia.Media.IBrush Checker = FleckTheme.SurfaceSunkenBrush;

    /// <summary>
    /// Marker placement uses these fixed sizes while pointer maths uses the hosts' real Bounds, so
    /// the two agree only while the hosts are laid out at this size.
    /// </summary>
    private const double SvSize = 208;  // square sat/val pad
    private const double HueHeight = 208;

    private double _h, _s, _v;
    /// <summary>
    /// Raised while SyncFromHsv writes the text boxes, so their TextChanged handlers do not
    /// re-parse values the code just wrote.
    /// </summary>
    private bool _suppress;
    /// <summary>
    /// Non-null only while a caller is awaiting a result.
    /// </summary>
    private TaskCompletionSource<uint?>? _pending;

    public ColorPickerDialog()
    {
        InitializeComponent();
        IsVisible = false;

        PreviewChecker.Background = Checker;

        CloseBtn.Click += (_, _) => Cancel();
        CancelBtn.Click += (_, _) => Cancel();
        OkBtn.Click += (_, _) => Commit();
        Scrim.PointerPressed += (_, _) => Cancel();
        // Marks presses inside the card as handled, so a click on the card is not treated as a
        // scrim click that cancels.
        Card.PointerPressed += (_, e) => e.Handled = true;

        SvHost.PointerPressed += OnSvPointer;
        // Moves are handled too, but the left-button check in the handler means only drags change
        // the colour.
        SvHost.PointerMoved += OnSvPointer;
        HueHost.PointerPressed += OnHuePointer;
        HueHost.PointerMoved += OnHuePointer;

        HexBox.TextChanged += (_, _) => OnHexEdited();
        RBox.TextChanged += (_, _) => OnRgbEdited();
        GBox.TextChanged += (_, _) => OnRgbEdited();
        BBox.TextChanged += (_, _) => OnRgbEdited();

        KeyDown += OnKeyDown;
    }

    /// <summary>Show the dialog seeded with the given palette colour.
    /// Resolves to the chosen packed PixelDocument colour (the same uint
    /// the palette expects), or <c>null</c> if cancelled.</summary>
    public Task<uint?> ShowAsync(uint seedPacked)
    {
        // A repeated ShowAsync resolves the earlier caller with null rather than leaving its task
        // unfinished.
        _pending?.TrySetResult(null);

        // Red sits in the low byte, then green, then blue; e.g. 0xFF3366CC gives r=0xCC, g=0x66,
        // b=0x33.
        var (r, g, b) = ((byte)(seedPacked & 0xFF), (byte)((seedPacked >> 8) & 0xFF),
                         (byte)((seedPacked >> 16) & 0xFF));
        (_h, _s, _v) = RgbToHsv(r, g, b);

        SyncAll();

        IsVisible = true;
        _pending = new TaskCompletionSource<uint?>();

        // Focus the hex box on next dispatch so the user can type immediately.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => HexBox.Focus());

        return _pending.Task;
    }

    // ---- pointer interaction ----

    private void OnSvPointer(object? sender, PointerEventArgs e)
    {
        var pt = e.GetCurrentPoint(SvHost);
        if (!pt.Properties.IsLeftButtonPressed) return;
        var p = e.GetPosition(SvHost);
        _s = Math.Clamp(p.X / SvHost.Bounds.Width,  0, 1);
        // Y is inverted so the top of the pad is full value; a press at y=52 on a 208-high pad
        // gives v=0.75.
        _v = Math.Clamp(1 - p.Y / SvHost.Bounds.Height, 0, 1);
        SyncFromHsv();
        e.Handled = true;
    }

    private void OnHuePointer(object? sender, PointerEventArgs e)
    {
        var pt = e.GetCurrentPoint(HueHost);
        if (!pt.Properties.IsLeftButtonPressed) return;
        var p = e.GetPosition(HueHost);
        // Hue grows downward; the bottom edge gives 360, which HsvToRgb renders as red like 0.
        _h = Math.Clamp(p.Y / HueHost.Bounds.Height, 0, 1) * 360.0;
        SyncFromHsv();
        e.Handled = true;
    }

    private void OnHexEdited()
    {
        if (_suppress) return;
        if (TryParseHex(HexBox.Text, out var r, out var g, out var b))
        {
            (_h, _s, _v) = RgbToHsv(r, g, b);
            // The hex box is skipped so partial or short input such as "#abc" is not rewritten
            // under the caret.
            SyncFromHsv(skipHex: true);
        }
    }

    private void OnRgbEdited()
    {
        if (_suppress) return;
        // All three boxes must hold 0–255 integers; until then the state is left unchanged.
        if (byte.TryParse(RBox.Text, out var r) &&
            byte.TryParse(GBox.Text, out var g) &&
            byte.TryParse(BBox.Text, out var b))
        {
            (_h, _s, _v) = RgbToHsv(r, g, b);
            SyncFromHsv(skipRgb: true);
        }
    }

    // ---- sync / commit ----

    private void SyncAll()
        => SyncFromHsv();

    private void SyncFromHsv(bool skipHex = false, bool skipRgb = false)
    {
        var (r, g, b) = HsvToRgb(_h, _s, _v);

        // 2D pad layers: hue full → SV colour-mix overlay tints to (s,v).
        var (hr, hg, hb) = HsvToRgb(_h, 1, 1);
        SvHueLayer.Background = new Avalonia.Media.SolidColorBrush(
            Avalonia.Media.Color.FromRgb(hr, hg, hb));
        SvMarker.Margin = new Avalonia.Thickness(_s * SvSize - 6, (1 - _v) * SvSize - 6, 0, 0);
        HueMarker.Margin = new Avalonia.Thickness(0, (_h / 360.0) * HueHeight - 1.5, 0, 0);

        PreviewSwatch.Background = new Avalonia.Media.SolidColorBrush(
            Avalonia.Media.Color.FromRgb(r, g, b));

        _suppress = true;
        if (!skipHex) HexBox.Text = $"#{r:X2}{g:X2}{b:X2}";
        if (!skipRgb) { RBox.Text = r.ToString(); GBox.Text = g.ToString(); BBox.Text = b.ToString(); }
        _suppress = false;
    }

    private void Commit()
    {
        var (r, g, b) = HsvToRgb(_h, _s, _v);
        Complete(Pack(r, g, b));
    }

    private void Cancel() => Complete(null);

    /// <summary>
    /// _pending is cleared before resolving, so a continuation that reopens the dialog starts from
    /// a clean slot.
    /// </summary>
    private void Complete(uint? result)
    {
        IsVisible = false;
        var src = _pending;
        _pending = null;
        src?.TrySetResult(result);
    }

    // ---- keys ----
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            // Enter commits from anywhere except the RGB boxes, including the hex box.
            case Key.Enter when !(RBox.IsFocused || GBox.IsFocused || BBox.IsFocused):
                Commit(); e.Handled = true; break;
            case Key.Escape:
                Cancel(); e.Handled = true; break;
        }
    }

    // ---- maths ----

    private static uint Pack(byte r, byte g, byte b)
        => (uint)r | ((uint)g << 8) | ((uint)b << 16) | 0xFF000000u;

    private static (double h, double s, double v) RgbToHsv(byte r, byte g, byte b)
    {
        double rf = r / 255.0, gf = g / 255.0, bf = b / 255.0;
        double max = Math.Max(rf, Math.Max(gf, bf));
        double min = Math.Min(rf, Math.Min(gf, bf));
        double delta = max - min;

        double h = 0;
        if (delta > 1e-6)
        {
            // The remainder keeps its sign, so red-max colours with blue above green go negative.
            // For r=255, g=0, b=51 this gives h=-12, which the wrap below turns into 348.
            if (max == rf)      h = 60.0 * (((gf - bf) / delta) % 6.0);
            else if (max == gf) h = 60.0 * (((bf - rf) / delta) + 2.0);
            else                h = 60.0 * (((rf - gf) / delta) + 4.0);
        }
        if (h < 0) h += 360;

        // Black has max 0, so saturation is forced to 0 instead of dividing by zero.
        double s = max <= 1e-6 ? 0 : delta / max;
        return (h, s, max);
    }

    private static (byte r, byte g, byte b) HsvToRgb(double h, double s, double v)
    {
        double c = v * s;
        double hp = h / 60.0;
        // x is the second-largest channel before the offset m is added.
        double x = c * (1 - Math.Abs(hp % 2 - 1));
        double m = v - c;

        double rf, gf, bf;
        // The integer sextant picks the channel order. h=360 gives 6 and falls to the default
        // branch; there x is 0, so the result is pure red.
        switch ((int)(hp))
        {
            case 0:  rf = c; gf = x; bf = 0; break;
            case 1:  rf = x; gf = c; bf = 0; break;
            case 2:  rf = 0; gf = c; bf = x; break;
            case 3:  rf = 0; gf = x; bf = c; break;
            case 4:  rf = x; gf = 0; bf = c; break;
            default: rf = c; gf = 0; bf = x; break;
        }
        // Rounding, then clamping, keeps floating drift from overflowing the byte cast.
        return (
            (byte)Math.Clamp(Math.Round((rf + m) * 255.0), 0, 255),
            (byte)Math.Clamp(Math.Round((gf + m) * 255.0), 0, 255),
            (byte)Math.Clamp(Math.Round((bf + m) * 255.0), 0, 255)
        );
    }

    private static bool TryParseHex(string? text, out byte r, out byte g, out byte b)
    {
        r = g = b = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var s = text.Trim().TrimStart('#');
        // Three-digit form doubles each digit, so "abc" becomes "aabbcc".
        if (s.Length == 3)
        {
            // Expand short hex
            s = string.Concat(s.Select(ch => new string(ch, 2)));
        }
        // Any other length, or a non-hex character, rejects the text and leaves all outputs at 0.
        if (s.Length != 6 || !s.All(Uri.IsHexDigit)) return false;
        r = Convert.ToByte(s.Substring(0, 2), 16);
        g = Convert.ToByte(s.Substring(2, 2), 16);
        b = Convert.ToByte(s.Substring(4, 2), 16);
        return true;
    }
}
