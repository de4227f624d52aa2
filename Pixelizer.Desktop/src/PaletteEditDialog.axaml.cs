/*
 * A confirmation overlay that lives inside the window as a UserControl. ShowAsync fills in the
 * colour diff rows and the affected-file tiles from a PaletteEditPlan, then shows and focuses the
 * control. It returns a Task that completes when the user decides. Apply resolves the Task true;
 * the close button, Cancel, Esc and a press on the scrim resolve it false. The only shared state
 * is the TaskCompletionSource in _pending: each ShowAsync call replaces it, and Close clears it
 * after setting the result.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Pixelizer.Desktop.I18n;
using Pixelizer.Desktop.Projects;
using Pixelizer.Desktop.Theming;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Desktop;

/// <summary>
/// Palette-edit confirmation dialog: shows the recolour diff + a scrollable grid of affected-file
/// thumbnails, with the file count in the apply button.
/// </summary>
public partial class PaletteEditDialog : UserControl
{
    /// <summary>
    /// Null whenever no confirmation is waiting. At most one is outstanding at a time.
    /// </summary>
    private TaskCompletionSource<bool>? _pending;
    /// <summary>
    /// Looked up once at construction, so Application.Current and a "MonoFont" resource must
    /// already exist when the dialog is created.
    /// </summary>
    private readonly FontFamily _mono = (FontFamily)Application.Current!.Resources["MonoFont"]!;

    public PaletteEditDialog()
    {
        InitializeComponent();
        IsVisible = false;
        Focusable = true;   // so Focus() in ShowAsync takes Esc (a UserControl is not focusable by default)

        CloseBtn.Click += (_, _) => Close(false);
        CancelBtn.Click += (_, _) => Close(false);
        ApplyBtn.Click += (_, _) => Close(true);
        Scrim.PointerPressed += (_, _) => Close(false);
        // Marks presses inside the panel as handled so they stop bubbling up to ancestor handlers.
        Panel.PointerPressed += (_, e) => e.Handled = true;
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(false); };
    }

    /// <summary>Shows the confirmation for <paramref name="plan"/> (built against <paramref name="project"/>) and waits.</summary>
    public Task<bool> ShowAsync(FleckProject project, PaletteEditPlan plan)
    {
        // If a previous confirmation is still open, it is resolved as declined so its awaiter is
        // not left hanging.
        _pending?.TrySetResult(false);
        _pending = new();

        PaletteName.Text = plan.To.Name;
        BuildDiff(plan);
        BuildAffected(project, plan);

        AffectedCount.Text = Localizer.T("PeAffected", plan.Affected.Count);
        ApplyBtn.Content = Localizer.T("PeApply", plan.Affected.Count);
        // When no files are affected, Apply stays disabled and only the declining paths can close
        // the dialog.
        ApplyBtn.IsEnabled = plan.Affected.Count > 0;

        IsVisible = true;
        Focus();
        return _pending.Task;
    }

    /// <summary>The <c>#123456 → #654321</c> rows; only slots whose recolour is a change.</summary>
    private void BuildDiff(PaletteEditPlan plan)
    {
        DiffHost.Children.Clear();
        // The two palettes may differ in length, so the loop covers the longer one. For example,
        // with 4 old colours and 6 new ones, slots 4 and 5 show "—" on the before side.
        var count = Math.Max(plan.From.Colors.Length, plan.To.Colors.Length);
        for (var s = 0; s < count; s++)
        {
            Rgba32? before = s < plan.From.Colors.Length
                ? plan.From.Colors[s] : null;
            Rgba32? after = s < plan.To.Colors.Length
                ? plan.To.Colors[s] : null;
            // The packed Rgba value includes alpha, so a slot whose only change is alpha still
            // gets a row, even though the swatch and hex show only RGB.
            if (before.HasValue && after.HasValue && before.Value.Rgba == after.Value.Rgba)
                continue;

            var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
            row.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            row.Children.Add(Swatch(before));
            row.Children.Add(Mono(Hex(before), muted: true));
            row.Children.Add(Mono("→", muted: true));
            row.Children.Add(Swatch(after));
            row.Children.Add(Mono(Hex(after), muted: false));
            DiffHost.Children.Add(row);
        }

        // Every slot matched, so a single muted placeholder line is shown instead of an empty
        // list.
        if (DiffHost.Children.Count == 0)
            DiffHost.Children.Add(Mono(Localizer.T("PeNoColorChange"), muted: true));
    }

    /// <summary>One thumbnail tile per affected file (reusing the file's on-disk thumbnail).</summary>
    private void BuildAffected(FleckProject project, PaletteEditPlan plan)
    {
        AffectedHost.Children.Clear();
        foreach (var file in plan.Affected)
        {
            var image = new Image { Stretch = Stretch.Uniform };
            // Nearest-neighbour scaling keeps thumbnail pixels sharp instead of blurred.
            RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.None);
            // Any failure while getting or decoding the thumbnail is swallowed. The tile is still
            // added, with an empty image.
            try
            {
                var thumb = project.EnsureThumb(file);
                if (thumb is not null) image.Source = new Bitmap(thumb);
            }
            catch
            {
            }

            AffectedHost.Children.Add(new Border
            {
                Width = 76,
                Margin = new Thickness(0, 0, 8, 8),
                Child = new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        new Border
                        {
                            Height = 62,
                            Background = FleckTheme.SurfaceSunkenBrush,
                            BorderBrush = FleckTheme.InkBrush,
                            BorderThickness = new Thickness(1),
                            ClipToBounds = true,
                            Padding = new Thickness(4),
                            Child = image,
                        },
                        new TextBlock
                        {
                            Text = file.Name,
                            FontFamily = _mono,
                            FontSize = 8.5,
                            Foreground = FleckTheme.MutedBrush,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                        },
                    },
                },
            });
        }
    }

    /// <summary>
    /// A null colour stands for a slot missing on that side and is drawn with the sunken surface
    /// brush. Alpha is dropped.
    /// </summary>
    private static Border Swatch(Rgba32? color) =>
        new()
        {
            Width = 22,
            Height = 22,
            Background = color is { } c
                ? new SolidColorBrush(Color.FromRgb(c.R, c.G, c.B))
                : FleckTheme.SurfaceSunkenBrush,
            BorderBrush = FleckTheme.InkBrush,
            BorderThickness = new Thickness(1),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };

    private TextBlock Mono(string text, bool muted = false) =>
        new()
        {
            Text = text,
            FontFamily = _mono,
            FontSize = 10.5,
            Foreground = muted ? FleckTheme.MutedBrush : FleckTheme.InkBrush,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };

    /// <summary>
    /// For example, R=255, G=16, B=0 gives "#FF1000". A missing slot gives "—".
    /// </summary>
    private static string Hex(Rgba32? c) =>
        c is { } v ? $"#{v.R:X2}{v.G:X2}{v.B:X2}" : "—";

    /// <summary>
    /// TrySetResult avoids throwing if the source has already completed. Nulling it afterwards
    /// turns repeated closes, such as Esc followed by a scrim press, into no-ops for the awaiter.
    /// </summary>
    private void Close(bool accepted)
    {
        IsVisible = false;
        _pending?.TrySetResult(accepted);
        _pending = null;
    }
}
