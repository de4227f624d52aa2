using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Pixelizer.Desktop;

/// <summary>
/// Export-scale dialog — shows the source → output size on every scale
/// change and blocks non-integer/out-of-range input. `ShowAsync` returns the
/// chosen integer scale, or `null` when cancelled.
/// </summary>
public partial class ExportScaleDialog : UserControl
{
    /// <summary>
    /// Maximum output edge in pixels.
    /// </summary>
    private const int MaxOutputSide = 8192;

    /// <summary>
    /// Hard cap on the scale factor itself.
    /// </summary>
    private const int MaxScaleCap = 64;

    /// <summary>
    /// Upscale presets shown as one-click buttons.
    /// </summary>
    private static readonly int[] Presets = [1, 2, 4, 8, 16, 32];

    private readonly FontFamily _mono =
        (FontFamily)Application.Current!.Resources["MonoFont"]!;

    private TaskCompletionSource<int?>? _pending;
    private int _width;
    private int _height;
    private int _maxScale = MaxScaleCap;

    public ExportScaleDialog()
    {
        InitializeComponent();

        IsVisible = false;
        CloseBtn.Click += (_, _) => Complete(null);
        CancelBtn.Click += (_, _) => Complete(null);
        ExportBtn.Click += (_, _) => TryExport();
        Scrim.PointerPressed += (_, _) => Complete(null);
        // Panel clicks must not reach the scrim's dismiss handler.
        Panel.PointerPressed += (_, e) => e.Handled = true;
        ScaleBox.TextChanged += (_, _) =>
        {
            // Typing clears the inline error, then refreshes the preview.
            ErrorText.Text = "";
            UpdatePreview();
        };
        KeyDown += OnKeyDown;

        // Preview text is built in code, so it must be rebuilt when the language changes.
        I18n.Localizer.Instance.Changed += UpdatePreview;
    }

    /// <summary>
    /// Shows the dialog for an exact `width` × `height` source and resolves
    /// with the chosen integer scale, or `null` when cancelled.
    /// </summary>
    public Task<int?> ShowAsync(int width, int height, int initialScale = 1)
    {
        // Re-showing while open resolves the earlier caller with null so its await doesn't hang.
        _pending?.TrySetResult(null);

        _width = width;
        _height = height;
        // Largest scale keeping the longer edge within MaxOutputSide, capped at MaxScaleCap and
        // never below 1. For example, 300×200 gives 8192 / 300 = 27, 100×50 gives 81, capped to
        // 64, and a 9000-wide source gives 0, raised to 1.
        _maxScale = Math.Max(1, Math.Min(MaxScaleCap, MaxOutputSide / Math.Max(width, height)));

        BuildPresets();
        // Clamped so the box opens with a value that passes validation.
        ScaleBox.Text = Math.Clamp(initialScale, 1, _maxScale).ToString();
        ErrorText.Text = "";
        UpdatePreview();

        IsVisible = true;
        _pending = new TaskCompletionSource<int?>();

        // Deferred so focus and selection run after the dialog has become visible.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            ScaleBox.Focus();
            ScaleBox.SelectAll();
        });

        return _pending.Task;
    }

    /// <summary>
    /// Rebuilds the preset row, dropping any preset the current source
    /// couldn't reach (>_maxScale).
    /// </summary>
    private void BuildPresets()
    {
        PresetHost.Children.Clear();
        foreach (var n in Presets)
        {
            if (n > _maxScale)
            {
                // Presets are ascending, so every later one is also out of range.
                break;
            }

            // Presets aren't focusable, so a click leaves keyboard focus in the scale box.
            var b = new Button
            {
                Height = 26,
                Padding = new Thickness(9, 0),
                Content = $"{n}×",
                FontFamily = _mono,
                FontSize = 10.5,
                Focusable = false,
            };
            b.Classes.Add("fleck");
            int captured = n;
            b.Click += (_, _) => ScaleBox.Text = captured.ToString();
            PresetHost.Children.Add(b);
        }
    }

    /// <summary>
    /// Shows the source and output size, or "?" placeholders for the output
    /// while the box is blank/invalid.
    /// </summary>
    private void UpdatePreview()
    {
        if (TryParseScale(out int scale))
        {
            // Output edges stay within 8192 unless the source already exceeds it (scale is then
            // 1).
            PreviewText.Text = I18n.Localizer.T(
                "ExpPreview",
                _width,
                _height,
                _width * scale,
                _height * scale);
        }
        else
        {
            PreviewText.Text = I18n.Localizer.T("ExpPreview", _width, _height, "?", "?");
        }
    }

    /// <summary>
    /// Validates the scale box — present, parseable, and within `1…_maxScale`.
    /// </summary>
    private bool TryParseScale(out int scale)
    {
        // On failure the out value is 0.
        scale = 0;
        if (!int.TryParse(ScaleBox.Text?.Trim(), out int parsed)
            || parsed < 1
            || parsed > _maxScale)
        {
            return false;
        }

        scale = parsed;
        return true;
    }

    /// <summary>
    /// The "Export" button / Enter handler — shows the inline error and
    /// refocuses the box when the value is invalid.
    /// </summary>
    private void TryExport()
    {
        if (!TryParseScale(out int scale))
        {
            ErrorText.Text = I18n.Localizer.T("ExpErrScale", _maxScale);
            ScaleBox.Focus();
            return;
        }

        Complete(scale);
    }

    private void Complete(int? result)
    {
        IsVisible = false;
        // Clear the field before resolving so a continuation that calls ShowAsync again keeps its
        // new pending task.
        var pending = _pending;
        _pending = null;
        pending?.TrySetResult(result);
    }

    /// <summary>
    /// Enter triggers confirm, Escape triggers cancel.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            TryExport();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            Complete(null);
            e.Handled = true;
        }
    }
}
