/*
 * A modal overlay asking how to open a large image: ShowAsync reveals it and returns a pending
 * task, and each button, a scrim click or Esc hides it and completes that task with a choice, or
 * null for dismissal.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Pixelizer.Desktop.I18n;

namespace Pixelizer.Desktop;

public partial class LargeImageDialog : UserControl
{
    private TaskCompletionSource<LargeImageChoice?>? _pending;

    public LargeImageDialog()
    {
        InitializeComponent();
        IsVisible = false;
        Focusable = true;   // so Focus() in ShowAsync takes Esc
        CloseBtn.Click += (_, _) => Complete(null);
        CancelBtn.Click += (_, _) => Complete(null);
        OpenAsIsBtn.Click += (_, _) => Complete(LargeImageChoice.OpenAsIs);
        CompressBtn.Click += (_, _) => Complete(LargeImageChoice.Compress);
        Scrim.PointerPressed += (_, _) => Complete(null);
        Panel.PointerPressed += (_, e) => e.Handled = true;
        KeyDown += OnKeyDown;
    }

    public Task<LargeImageChoice?> ShowAsync(int width, int height)
    {
        // A second ShowAsync before the first finishes resolves the earlier caller with null
        // instead of leaving it waiting.
        _pending?.TrySetResult(null);
        BodyText.Text = Localizer.T("LiBody", width, height);
        IsVisible = true;
        Focus();
        _pending = new TaskCompletionSource<LargeImageChoice?>();
        return _pending.Task;
    }

    private void Complete(LargeImageChoice? result)
    {
        IsVisible = false;
        // Clearing _pending before completing makes any later click or Esc a no-op.
        var tcs = _pending;
        _pending = null;
        tcs?.TrySetResult(result);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Complete(null);
            e.Handled = true;
        }
    }
}
