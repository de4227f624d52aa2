/*
 * Shows a modal overlay where the user picks, for each conflicted file, whether to keep our side
 * or their side, and hands the picks back as a task. ShowAsync sets every repo path to Ours,
 * builds one row of two clickable cards per conflict, shows the overlay and starts filling
 * previews in the background. Card clicks and the two all-side buttons write into the shared
 * _choices map, and RefreshRows then recolors every card from that map. The returned task
 * completes in Close: Apply yields a copy of the choices, while Cancel, the close button and Esc
 * yield null. Preview filling stops once _pending no longer holds the task it was started with.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Pixelizer.Core.Tiles;
using Pixelizer.Desktop.Editor;
using Pixelizer.Desktop.I18n;
using Pixelizer.Desktop.Projects;
using Pixelizer.Desktop.Theming;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using Image = Avalonia.Controls.Image;

namespace Pixelizer.Desktop;

public partial class GitConflictDialog : UserControl
{
    private const int PreviewHeight = 128;
    private readonly FontFamily _mono = (FontFamily)Application.Current!.Resources["MonoFont"]!;
    /// <summary>
    /// Keyed by RepoPath with ordinal comparison, so conflicts that share a RepoPath also share one
    /// choice.
    /// </summary>
    private readonly Dictionary<string, ConflictChoice> _choices = new(StringComparer.Ordinal);
    private readonly List<Row> _rows = [];
    /// <summary>
    /// Completion source of the open dialog, or null when it is closed; FillPreviewsAsync compares
    /// against it to find out whether it is stale.
    /// </summary>
    private TaskCompletionSource<IReadOnlyDictionary<string, ConflictChoice>?>? _pending;

    public GitConflictDialog()
    {
        InitializeComponent();
        IsVisible = false;
        Focusable = true;   // so Focus() in ShowAsync takes Esc (a UserControl is not focusable by default)
        CloseBtn.Click += (_, _) => Close(null);
        CancelBtn.Click += (_, _) => Close(null);
        // Passes a copy, so a later ShowAsync clearing _choices cannot change a result the caller
        // already holds.
        ApplyBtn.Click += (_, _) => Close(new Dictionary<string, ConflictChoice>(_choices));
        AllOursBtn.Click += (_, _) => SetAll(ConflictChoice.Ours);
        AllTheirsBtn.Click += (_, _) => SetAll(ConflictChoice.Theirs);
        // Marks backdrop clicks handled so they bubble no further; clicking outside the cards does
        // not close the dialog.
        Scrim.PointerPressed += (_, e) => e.Handled = true;
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close(null);
        };
    }

    public Task<IReadOnlyDictionary<string, ConflictChoice>?> ShowAsync(IReadOnlyList<GitConflict> conflicts)
    {
        // A caller still awaiting an earlier ShowAsync gets null, the same result as a cancel.
        _pending?.TrySetResult(null);
        var pending = _pending = new TaskCompletionSource<IReadOnlyDictionary<string, ConflictChoice>?>();
        _choices.Clear();
        // Ours is the default, so pressing Apply without any clicks keeps our side for every file.
        foreach (var conflict in conflicts) _choices[conflict.RepoPath] = ConflictChoice.Ours;

        CountText.Text = Localizer.T("GcCount", conflicts.Count);
        AllOursBtn.Content = Localizer.T("GcAllOurs");
        AllTheirsBtn.Content = Localizer.T("GcAllTheirs");
        ApplyBtn.Content = Localizer.T("GcApply");
        BuildRows(conflicts);
        RefreshRows();

        IsVisible = true;
        Focus();
        // Not awaited: previews appear after the dialog is already visible, and the task identity
        // lets the loop detect that it has been superseded.
        _ = FillPreviewsAsync(pending);
        return pending.Task;
    }

    private void SetAll(ConflictChoice choice)
    {
        // Copies the keys first so the dictionary is not written to while its key collection is
        // being enumerated.
        foreach (var key in _choices.Keys.ToList()) _choices[key] = choice;
        RefreshRows();
    }

    private void BuildRows(IReadOnlyList<GitConflict> conflicts)
    {
        RowHost.Children.Clear();
        _rows.Clear();
        foreach (var conflict in conflicts)
        {
            var ours = BuildCard(conflict, theirs: false);
            var theirs = BuildCard(conflict, theirs: true);

            // Ours goes in column 0 and theirs in column 2, with a fixed 10-pixel gap column
            // between them.
            var pair = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*") };
            pair.Children.Add(ours.Frame);
            Grid.SetColumn(theirs.Frame, 2);
            pair.Children.Add(theirs.Frame);

            var name = new TextBlock
            {
                Text = conflict.Path, FontFamily = _mono, FontSize = 10.5,
                FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 6),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            ToolTip.SetTip(name, conflict.Path);
            var block = new StackPanel();
            block.Children.Add(name);
            block.Children.Add(pair);
            RowHost.Children.Add(block);
            _rows.Add(new Row(conflict, ours, theirs));
        }
    }

    private Card BuildCard(GitConflict conflict, bool theirs)
    {
        var label = new TextBlock
        {
            Text = Localizer.T(theirs ? "GcTheirs" : "GcOurs"),
            FontFamily = _mono, FontSize = 9, FontWeight = FontWeight.SemiBold, LetterSpacing = 1.1,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        var chip = new Border
        {
            BorderBrush = FleckTheme.InkBrush, BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(6, 4), Child = label
        };
        DockPanel.SetDock(chip, Dock.Top);

        // A side the conflict lacks gets the GcDeleted text and is never previewed. A present side
        // starts blank until FillAsync replaces the slot's child.
        var present = theirs ? conflict.HasTheirs : conflict.HasOurs;
        var slot = new Border
        {
            Height = PreviewHeight, Background = FleckTheme.SurfaceSunkenBrush, ClipToBounds = true,
            Child = Placeholder(present ? "" : "GcDeleted")
        };
        var stack = new DockPanel();
        stack.Children.Add(chip);
        stack.Children.Add(slot);

        var frame = new Border
        {
            BorderThickness = new Thickness(2), Background = FleckTheme.PaperBrush, Child = stack,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        ToolTip.SetTip(frame, Localizer.T(theirs ? "GcTheirsTip" : "GcOursTip"));
        frame.PointerPressed += (_, e) =>
        {
            // Handled so the press does not bubble further; the press then picks this side for the
            // conflict's path and repaints all rows.
            e.Handled = true;
            _choices[conflict.RepoPath] = theirs ? ConflictChoice.Theirs : ConflictChoice.Ours;
            RefreshRows();
        };
        return new Card(frame, chip, label, slot);
    }

    private void RefreshRows()
    {
        foreach (var row in _rows)
        {
            // This lookup cannot miss, because ShowAsync seeded every row's RepoPath before the
            // rows were built.
            var isTheirs = _choices[row.Conflict.RepoPath] == ConflictChoice.Theirs;
            Mark(row.Ours, picked: !isTheirs);
            Mark(row.Theirs, picked: isTheirs);
        }
    }

    // Accent frame and filled label chip on the picked side.
    private static void Mark(Card card, bool picked)
    {
        card.Frame.BorderBrush = picked ? FleckTheme.AccentBrush : FleckTheme.DividerBrush;
        card.Chip.Background = picked ? FleckTheme.AccentBrush : FleckTheme.PaperBrush;
        card.Label.Foreground = picked ? FleckTheme.AccentTextBrush : FleckTheme.MutedBrush;
    }

    private async Task FillPreviewsAsync(TaskCompletionSource<IReadOnlyDictionary<string, ConflictChoice>?> pending)
    {
        ProjectGit.ClearConflictTemp();
        // Iterates over a snapshot, because a new ShowAsync may rebuild _rows while this loop is
        // awaiting.
        foreach (var row in _rows.ToList())
        {
            // After Close (which sets _pending to null) or a newer ShowAsync, the remaining sides
            // are not extracted.
            if (!ReferenceEquals(_pending, pending)) return;
            await FillAsync(row.Ours, row.Conflict, theirs: false);
            await FillAsync(row.Theirs, row.Conflict, theirs: true);
        }
    }

    private static async Task FillAsync(Card card, GitConflict conflict, bool theirs)
    {
        if (theirs ? !conflict.HasTheirs : !conflict.HasOurs) return;
        var path = await ProjectGit.ExtractSideAsync(conflict, theirs);
        // Decoding and PNG encoding run on the thread pool; the controls are created after the
        // await returns.
        var png = path is null ? null : await Task.Run(() => RenderPng(path));
        // A failed extraction and a failed render both end up showing GcNoPreview.
        if (png is null) { card.Slot.Child = Placeholder("GcNoPreview"); return; }
        var image = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(8) };
        // Nearest-neighbour sampling keeps pixel art crisp when Uniform stretch scales the
        // thumbnail up into the 128-pixel slot.
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.None);
        image.Source = new Bitmap(new MemoryStream(png));
        card.Slot.Child = image;
    }

    private static byte[]? RenderPng(string path)
    {
        // File types the scanner does not handle return null and are shown as GcNoPreview.
        if (!ProjectScanner.IsHandled(path)) return null;
        try
        {
            // Any kind other than tilemap or image is loaded as a document; any exception while
            // loading or encoding makes the method return null.
            using var image = ProjectScanner.KindOf(path) switch
            {
                "tilemap" => PaletteRecolor.ThumbnailMap(FleckTileMap.Load(path)),
                "image" => SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(path),
                _ => PaletteRecolor.Thumbnail(FleckIO.Load(path).Document)
            };
            using var buffer = new MemoryStream();
            image.Save(buffer, new PngEncoder());
            return buffer.ToArray();
        }
        catch { return null; }
    }

    private static Control Placeholder(string key) => new TextBlock
    {
        Text = key.Length == 0 ? "" : Localizer.T(key),
        FontFamily = (FontFamily)Application.Current!.Resources["MonoFont"]!,
        FontSize = 9.5, Foreground = FleckTheme.MutedFaintBrush,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
    };

    private void Close(IReadOnlyDictionary<string, ConflictChoice>? choices)
    {
        // TrySetResult plus nulling _pending makes a second Close do nothing except hide the
        // dialog, and it also ends the preview loop.
        IsVisible = false;
        _pending?.TrySetResult(choices);
        _pending = null;
    }

    /// <summary>
    /// One conflict with its two cards; RefreshRows and FillPreviewsAsync both walk these.
    /// </summary>
    private sealed record Row(GitConflict Conflict, Card Ours, Card Theirs);
    /// <summary>
    /// Frame takes clicks and the selection border, Chip and Label show the selection fill, and
    /// Slot holds the placeholder or the preview image.
    /// </summary>
    private sealed record Card(Border Frame, Border Chip, TextBlock Label, Border Slot);
}
