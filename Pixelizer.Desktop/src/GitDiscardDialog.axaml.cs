/*
 * A modal confirmation overlay lists the files that discarding a branch would lose and reports the
 * user's choice as a task. ShowAsync fills the header texts and rebuilds the file rows. It then
 * makes the control visible, focuses it, and returns the task of a fresh TaskCompletionSource held
 * in _pending. Every exit route ends in Close, which hides the control, completes that task and
 * clears the field.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Pixelizer.Desktop.Projects;
using Pixelizer.Desktop.Theming;
using Pixelizer.Desktop.I18n;

namespace Pixelizer.Desktop;

/// <summary>
/// Confirmation shown before discarding the changes on a branch.
/// <see cref="ShowAsync"/> resolves true only on Discard — closing,
/// Cancel, the scrim and Esc all resolve false.
/// </summary>
public partial class GitDiscardDialog : UserControl
{
    /// <summary>
    /// Null before the first showing and after each Close; otherwise holds the single completion
    /// the visible dialog will settle.
    /// </summary>
    private TaskCompletionSource<bool>? _pending;
    private readonly FontFamily _mono =
        (FontFamily)Application.Current!.Resources["MonoFont"]!;

    public GitDiscardDialog()
    {
        InitializeComponent();
        Focusable = true;   // so Focus() in ShowAsync takes Esc (a UserControl is not focusable by default)
        IsVisible = false;

        CloseBtn.Click += (_, _) => Close(false);
        CancelBtn.Click += (_, _) => Close(false);
        DiscardBtn.Click += (_, _) => Close(true);
        Scrim.PointerPressed += (_, _) => Close(false);
        // Marks presses inside the panel handled, so they do not bubble on to handlers higher in
        // the tree.
        Panel.PointerPressed += (_, e) => e.Handled = true;
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close(false);
        };
    }

    public Task<bool> ShowAsync(string branch,
        IReadOnlyList<GitChange> losing, int keptCount)
    {
        // A second ShowAsync before the first closes settles the earlier caller with false rather
        // than leaving its await pending forever.
        _pending?.TrySetResult(false);
        _pending = new TaskCompletionSource<bool>();

        BranchText.Text = "⎇ " + branch;
        AffectedCount.Text = Localizer.T("GdAffected", losing.Count);
        DiscardBtn.Content = Localizer.T("GdConfirm", losing.Count);
        // With zero losing files Discard is disabled, so the only ways out resolve false.
        DiscardBtn.IsEnabled = losing.Count > 0;
        KeptText.IsVisible = keptCount > 0;
        // The text is emptied as well as hidden when keptCount is zero or negative, so no stale
        // count from an earlier showing survives.
        KeptText.Text =
            keptCount > 0 ? Localizer.T("GdKept", keptCount) : "";
        BuildList(losing);

        IsVisible = true;
        Focus();
        return _pending.Task;
    }

    // The losing files, each behind its status mark, in the order given.
    private void BuildList(IReadOnlyList<GitChange> losing)
    {
        // Rows from the previous showing are dropped before rebuilding.
        AffectedHost.Children.Clear();
        foreach (GitChange change in losing)
        {
            // Column 0 sizes to the status mark and column 1 takes the rest, so a long path is cut
            // with an ellipsis and shown whole in its tooltip.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Margin = new Thickness(0, 3),
            };
            Border code = new()
            {
                MinWidth = 24,
                Background = FleckTheme.PaperBrush,
                BorderBrush = FleckTheme.InkBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4, 1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = change.Code,
                    FontFamily = _mono,
                    FontSize = 9,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = FleckTheme.MutedBrush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
            };
            row.Children.Add(code);

            var text = new TextBlock
            {
                Text = change.Path,
                FontFamily = _mono,
                FontSize = 10.5,
                Margin = new Thickness(9, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            ToolTip.SetTip(text, change.Path);
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            AffectedHost.Children.Add(row);
        }
    }

    private void Close(bool discard)
    {
        IsVisible = false;
        // After the first Close, _pending is null and this call is skipped, so a repeated close
        // cannot change the result already given.
        _pending?.TrySetResult(discard);
        _pending = null;
    }
}
