/*
 * Shows a palette picker over the editor and hands the chosen preset back through a task.
 * ShowAsync resets the selection, rebuilds one row per entry in FleckPalettes.All and makes the
 * control visible. Clicking a row only selects it. Apply, Cancel, the close button, Escape or a
 * backdrop press all funnel into Complete, which hides the control and resolves the pending task
 * exactly once. A row's position in _rows matches its index in FleckPalettes.All, which is how a
 * selection maps back to a palette.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Pixelizer.Desktop.I18n;
using Pixelizer.Desktop.Theming;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Desktop
{
    /// <summary>
    /// In-app dialog that picks a preset palette over the editor window.
    /// The dialog overlays the window and the chosen palette arrives
    /// via the task from ShowAsync, null when cancelled.
    /// </summary>
    public partial class LoadPaletteDialog : UserControl
    {
        private static readonly IBrush Ink = FleckTheme.InkBrush;
        private static readonly IBrush InkFaint = new SolidColorBrush(FleckTheme.Ink, 0.4);
        private static readonly IBrush Cream = FleckTheme.PaperBrush;
        private readonly FontFamily _mono = (FontFamily)Application.Current.Resources["MonoFont"];

        /// <summary>
        /// Filled by BuildRows in the same order as FleckPalettes.All, so row i's frame and status
        /// label belong to palette i.
        /// </summary>
        private readonly List<(Border Frame, TextBlock Status)> _rows = new List<(Border, TextBlock)>();
        private TaskCompletionSource<FleckPalette> _pending;
        /// <summary>
        /// -1 means nothing is selected, and Apply then does nothing.
        /// </summary>
        private int _selected = -1;

        public LoadPaletteDialog()
        {
            InitializeComponent();
            // The control starts hidden and stays out of view until ShowAsync is called.
            IsVisible = false;
            CloseBtn.Click += (_, _) => Cancel();
            CancelBtn.Click += (_, _) => Cancel();
            ApplyBtn.Click += (_, _) => Apply();
            Scrim.PointerPressed += (_, _) => Cancel(); // tap backdrop to close
            // Marking presses on Panel as handled stops them from bubbling to handlers on its
            // ancestors.
            Panel.PointerPressed += (_, e) => e.Handled = true;
            KeyDown += OnKeyDown;
        }

        /// <summary>Show the dialog; the task resolves with the chosen palette, or null.</summary>
        public Task<FleckPalette> ShowAsync()
        {
            // A caller still waiting from an earlier show is resolved with null, as if it had
            // cancelled, before its task is replaced.
            _pending?.TrySetResult(null);
            _selected = -1;
            BuildRows();
            ApplyBtn.IsEnabled = false;
            IsVisible = true;
            _pending = new TaskCompletionSource<FleckPalette>();
            return _pending.Task;
        }

        private void BuildRows()
        {
            PaletteList.Children.Clear();
            _rows.Clear();
            var all = FleckPalettes.All;
            for (int i = 0; i < all.Count; i++)
            {
                var pal = all[i];
                // The loop variable is copied because the click lambda captures a variable, not a
                // value. Capturing i directly would make every row select All.Count once the loop
                // ends.
                int index = i;

                // Swatch strip: segmented, hard-split
                var strip = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
                for (int c = 0; c < pal.Colors.Length; c++)
                {
                    Rgba32 col = pal.Colors[c];
                    strip.Children.Add(new Border
                    {
                        Width = c == 0 ? 16 : 17,
                        Height = 16,
                        Background = new SolidColorBrush(Color.FromRgb(col.R, col.G, col.B)),
                        BorderBrush = Ink,
                        BorderThickness = new Thickness(c == 0 ? 0 : 1, 0, 0, 0)
                    });
                }

                var header = new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 6,
                    Margin = new Thickness(0, 0, 0, 7)
                };
                header.Children.Add(new TextBlock { Text = pal.Name, FontFamily = _mono, FontSize = 12, FontWeight = FontWeight.SemiBold });
                header.Children.Add(new TextBlock
                {
                    Text = pal.Subtitle, FontFamily = _mono, FontSize = 10,
                    Foreground = FleckTheme.MutedBrush, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                });

                var left = new StackPanel();
                left.Children.Add(header);
                left.Children.Add(new Border
                {
                    BorderBrush = Ink,
                    BorderThickness = new Thickness(1),
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                    Child = strip
                });

                var status = new TextBlock
                {
                    Text = Localizer.T("NcSelect"),
                    FontFamily = _mono, FontSize = 9, FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                };
                var badge = new Border
                {
                    BorderBrush = Ink, BorderThickness = new Thickness(1),
                    Background = Cream, Padding = new Thickness(9, 5),
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    Child = status
                };

                var rowGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                rowGrid.Children.Add(left);
                Grid.SetColumn(badge, 1);
                rowGrid.Children.Add(badge);

                var frame = new Border
                {
                    Padding = new Thickness(12, 10),
                    Background = Cream,
                    BorderBrush = InkFaint,
                    BorderThickness = new Thickness(0, 0, 0, i < all.Count - 1 ? 1 : 0),
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Child = rowGrid
                };
                // The press is handled here so it selects the row without bubbling further.
                frame.PointerPressed += (_, e) => { e.Handled = true; Select(index); };
                _rows.Add((frame, status));
                PaletteList.Children.Add(frame);
            }
        }

        private void Select(int index)
        {
            _selected = index;
            for (int i = 0; i < _rows.Count; i++)
            {
                bool on = i == index;
                // Only the chosen row is highlighted and labelled active. Every other row is
                // reset, so choosing a new row clears the previous one.
                _rows[i].Frame.Background = on ? (IBrush)Application.Current.Resources["HalftoneGreen"] : Cream;
                _rows[i].Status.Text = Localizer.T(on ? "NcActive" : "NcSelect");
            }
            ApplyBtn.IsEnabled = true;
        }

        private void Apply()
        {
            // Out-of-range indices are ignored, including the initial -1 and any index past the
            // current list.
            if (_selected < 0 || _selected >= FleckPalettes.All.Count) return;
            Complete(FleckPalettes.All[_selected]);
        }

        private void Cancel() => Complete(null);

        private void Complete(FleckPalette result)
        {
            IsVisible = false;
            // _pending is cleared before the task is resolved. A continuation that runs inline and
            // calls ShowAsync then gets a fresh task that this call cannot touch, and a second
            // Complete finds nothing left to resolve.
            var pending = _pending;
            _pending = null;
            pending?.TrySetResult(result);
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Escape only reaches this handler while keyboard focus is inside the control.
            if (e.Key == Key.Escape) { Cancel(); e.Handled = true; }
        }
    }
}
