/*
 * The overlay stays hidden until ShowAsync fills it in, shows it, and returns a task. The Close,
 * Cancel and Apply buttons, a scrim press, Enter and Escape all end in Complete, which hides the
 * overlay and resolves that task exactly once. The _own flag, toggled by the two mode buttons,
 * decides whether Apply returns the slider's length or a null duration.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Pixelizer.Desktop.I18n;

namespace Pixelizer.Desktop;

/// <summary>
/// Frame timing overlay: follow the sprite's frame rate, or hold this frame for its own length.
/// `ShowAsync` resolves with a <see cref="FrameHold"/> (null Duration = sprite rate), or null
/// when cancelled.
/// </summary>
public partial class FrameHoldDialog : UserControl
{
    private TaskCompletionSource<FrameHold?>? _pending;
    private bool _own;

    public FrameHoldDialog()
    {
        InitializeComponent();
        IsVisible = false;
        // Takes focus on show so Enter and Esc reach the dialog.
        Focusable = true;

        CloseBtn.Click += (_, _) => Complete(null);
        CancelBtn.Click += (_, _) => Complete(null);
        ApplyBtn.Click += (_, _) => Apply();
        RateBtn.Click += (_, _) => SetMode(false);
        OwnBtn.Click += (_, _) => SetMode(true);
        Scrim.PointerPressed += (_, _) => Complete(null);
        // Presses inside the panel are marked handled, so handlers that ignore handled presses
        // further along the route do not dismiss the dialog.
        Panel.PointerPressed += (_, e) => e.Handled = true;
        LengthSlider.ValueChanged += (_, _) => UpdateValue();
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { Apply(); e.Handled = true; }
            else if (e.Key == Key.Escape) { Complete(null); e.Handled = true; }
        };
    }

    public Task<FrameHold?> ShowAsync(int frameNumber, int? durationMs, int defaultMs)
    {
        // A second ShowAsync while one is still open resolves the earlier caller with null, as if
        // it was cancelled.
        _pending?.TrySetResult(null);
        _pending = new TaskCompletionSource<FrameHold?>();

        TitleText.Text = Localizer.T("HoldTitle", frameNumber);
        RateBtn.Content = Localizer.T("HoldModeRate", defaultMs);
        // A frame without its own length starts the slider at the sprite's default; either value
        // is clamped into the slider's range.
        LengthSlider.Value = Math.Clamp(durationMs ?? defaultMs, (int)LengthSlider.Minimum, (int)LengthSlider.Maximum);
        // Opens in "own length" mode only when the frame already has a duration.
        SetMode(durationMs != null);
        UpdateValue();

        IsVisible = true;
        Focus();
        return _pending.Task;
    }

    private void SetMode(bool own)
    {
        _own = own;
        RateBtn.Classes.Set("accent", !own);
        OwnBtn.Classes.Set("accent", own);
        LengthBlock.IsEnabled = own;
        LengthBlock.Opacity = own ? 1 : 0.4;
    }

    private void UpdateValue()
    {
        int ms = (int)LengthSlider.Value;
        // Shows the length with its frame rate, rounded to one decimal: 100 ms gives 10.0 and 120
        // ms gives 8.3.
        ValueText.Text = Localizer.T("HoldValue", ms, Math.Round(1000.0 / ms, 1));
    }

    private void Apply() => Complete(new FrameHold(_own ? (int)LengthSlider.Value : null));

    private void Complete(FrameHold? result)
    {
        IsVisible = false;
        // The field is cleared before the result is set, so any further Complete call finds
        // nothing pending and does nothing.
        var pending = _pending;
        _pending = null;
        pending?.TrySetResult(result);
    }
}
