/*
 * Shows an overlay where the user picks a cell size for cutting an image into a grid of frames,
 * and hands the choice back through a task. ShowAsync stores the image and its size, seeds both
 * sliders from TileSizeGuess, builds the preset buttons, draws the preview and returns a task that
 * Close completes. Slider changes and preset clicks go through OnCellChanged, which rebuilds the
 * preset row and redraws the image with a SliceGrid on top. The _syncing flag keeps the two
 * sliders from each causing a refresh when they are set together. Apply and Enter complete the
 * task with a SliceSpec, while Close, Cancel, Esc and a press on Scrim complete it with null.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Pixelizer.Desktop.Editor;
using Pixelizer.Desktop.I18n;

namespace Pixelizer.Desktop
{
    public partial class SliceFramesDialog : UserControl
    {
        private static readonly int[] Presets = [8, 16, 24, 32, 48, 64];

        /// <summary>
        /// The waiting caller's task, which is null while the dialog is hidden.
        /// </summary>
        private TaskCompletionSource<SliceSpec?>? _pending;
        private Bitmap? _art;
        private int _imageWidth;
        private int _imageHeight;
        private bool _syncing;

        public SliceFramesDialog()
        {
            InitializeComponent();
            IsVisible = false;
            Focusable = true;   // so Focus() in ShowAsync takes Esc / Enter

            CloseBtn.Click += (_, _) => Close(null);
            CancelBtn.Click += (_, _) => Close(null);
            ApplyBtn.Click += (_, _) => Close(Spec());

            Scrim.PointerPressed += (_, _) => Close(null);
            // Marking presses on the panel handled stops them bubbling further, so a press inside
            // the dialog is not also treated as a press on the scrim.
            Panel.PointerPressed += (_, e) => e.Handled = true;

            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape) Close(null);
                else if (e.Key == Key.Enter) Close(Spec());
            };

            WidthSlider.ValueChanged += (_, _) => OnCellChanged();
            HeightSlider.ValueChanged += (_, _) => OnCellChanged();
        }

        public Task<SliceSpec?> ShowAsync(Bitmap art, int width, int height)
        {
            // Calling ShowAsync again while the dialog is open completes the earlier caller with
            // null instead of leaving it waiting forever.
            _pending?.TrySetResult(null);
            _pending = new TaskCompletionSource<SliceSpec?>();

            _art = art;
            _imageWidth = width;
            _imageHeight = height;

            int initial = TileSizeGuess.For(width, height);
            // The maximums are set before the values so a value is not capped to an old, smaller
            // maximum. The guard keeps each slider write from refreshing, so BuildPresets and
            // Redraw run once below.
            _syncing = true;
            WidthSlider.Maximum = width;
            HeightSlider.Maximum = height;
            WidthSlider.Value = Math.Clamp(initial, 1, width);
            HeightSlider.Value = Math.Clamp(initial, 1, height);
            _syncing = false;

            BuildPresets();
            Redraw();

            IsVisible = true;
            Focus();
            return _pending.Task;
        }

        private void BuildPresets()
        {
            PresetRow.Children.Clear();
            foreach (int preset in Presets)
            {
                // Presets are in ascending order, so the first one that doesn't fit ends the loop.
                // For a 40x20 image, only 8 and 16 are shown.
                if (preset > _imageWidth || preset > _imageHeight)
                    break;

                int captured = preset;

                // A preset is highlighted only when both truncated slider values equal it.
                bool selected = (int)WidthSlider.Value == preset
                             && (int)HeightSlider.Value == preset;

                var button = new Button
                {
                    Height = 28,
                    Padding = new Thickness(10, 0),
                    Content = $"{preset}",
                    FontFamily = (FontFamily)Application.Current!.Resources["MonoFont"]!,
                    FontSize = 10,
                    Focusable = false,
                };
                button.Classes.Add("fleck");
                if (selected) button.Classes.Add("accent");
                button.Click += (_, e) =>
                {
                    e.Handled = true;
                    // Both sliders are set silently, and then the dialog refreshes once.
                    _syncing = true;
                    WidthSlider.Value = captured;
                    HeightSlider.Value = captured;
                    _syncing = false;
                    OnCellChanged();
                };
                PresetRow.Children.Add(button);
            }
        }

        private void OnCellChanged()
        {
            if (_syncing) return;
            BuildPresets();
            Redraw();
        }

        /// <summary>
        /// Each side is clamped to between 1 and the image size, so the divisions in Spec and
        /// Redraw never divide by zero.
        /// </summary>
        private (int w, int h) Cell()
        {
            int w = Math.Clamp((int)WidthSlider.Value, 1, _imageWidth);
            int h = Math.Clamp((int)HeightSlider.Value, 1, _imageHeight);
            return (w, h);
        }

        private SliceSpec Spec()
        {
            var (w, h) = Cell();
            // The frame count is columns times rows, with at least one of each. A 100x50 image
            // with 32x16 cells gives 3 × 3 = 9.
            return new SliceSpec(w, h, Math.Max(1, _imageWidth / w) * Math.Max(1, _imageHeight / h));
        }

        private void Redraw()
        {
            PreviewHost.Children.Clear();
            if (_art == null) return;

            var (w, h) = Cell();
            int columns = Math.Max(1, _imageWidth / w);
            int rows = Math.Max(1, _imageHeight / h);

            CellText.Text = Localizer.T("SlCellValue", w, h);
            ResultText.Text = Localizer.T("SlResult", columns * rows, w, h);
            // These are the pixels left past the last full column and row. For the 100x50 image
            // with 32x16 cells, that is 4 and 2, so the remainder note is added.
            int unusedW = _imageWidth - columns * w;
            int unusedH = _imageHeight - rows * h;
            if (unusedW > 0 || unusedH > 0)
                ResultText.Text += Localizer.T("SlRemainder", unusedW, unusedH);

            var image = new Image
            {
                Source = _art,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            };
            // Nearest-neighbour scaling keeps the pixels sharp in the enlarged preview.
            RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.None);
            PreviewHost.Children.Add(image);
            PreviewHost.Children.Add(new SliceGrid
            {
                ImageWidth = _imageWidth,
                ImageHeight = _imageHeight,
                CellWidth = w,
                CellHeight = h,
            });
        }

        private void Close(SliceSpec? result)
        {
            IsVisible = false;
            // Clearing _pending after completing it means a later Close does nothing to the task
            // that was already completed.
            _art = null;
            _pending?.TrySetResult(result);
            _pending = null;
        }
    }
}
