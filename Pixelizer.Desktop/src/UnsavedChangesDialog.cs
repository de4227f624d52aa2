/*
 * Runs a save/discard/cancel prompt and returns the answer as a task. ShowAsync reveals it and
 * hands out a pending task. Every way of closing it (the buttons, a scrim press or Esc) goes
 * through Complete, which hides it and returns Save, Discard or null for cancel.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Pixelizer.Desktop.I18n;

namespace Pixelizer.Desktop;

public partial class UnsavedChangesDialog : UserControl
{
    private TaskCompletionSource<UnsavedChangesChoice?>? _pending;

    public UnsavedChangesDialog()
    {
        InitializeComponent();
        IsVisible = false;
        Focusable = true;   // so Focus() in ShowAsync takes Esc
        CloseBtn.Click += (_, _) => Complete(null);
        CancelBtn.Click += (_, _) => Complete(null);
        DiscardBtn.Click += (_, _) => Complete(UnsavedChangesChoice.Discard);
        SaveBtn.Click += (_, _) => Complete(UnsavedChangesChoice.Save);
        Scrim.PointerPressed += (_, _) => Complete(null);
        Panel.PointerPressed += (_, e) => e.Handled = true;
        KeyDown += OnKeyDown;
    }

    public Task<UnsavedChangesChoice?> ShowAsync(string title)
    {
        // An earlier prompt that is still open is resolved as cancelled, so its awaiter is not
        // left waiting.
        _pending?.TrySetResult(null);
        BodyText.Text = Localizer.T("UcBody", title);
        IsVisible = true;
        Focus();
        _pending = new TaskCompletionSource<UnsavedChangesChoice?>();
        return _pending.Task;
    }

    private void Complete(UnsavedChangesChoice? result)
    {
        IsVisible = false;
        var p = _pending;
        // The field is cleared before the result is set, so a later call cannot finish this task a
        // second time.
        _pending = null;
        p?.TrySetResult(result);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { Complete(null); e.Handled = true; }
    }
}
