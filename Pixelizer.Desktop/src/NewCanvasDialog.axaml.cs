using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Pixelizer.Desktop.I18n;
using Pixelizer.Desktop.Theming;
using Avalonia.Layout;

namespace Pixelizer.Desktop;

/// <summary>
/// Модальный диалог создания нового холста.
///
/// Результат возвращается через Task: диалог лежит в том же окне, что и
/// холст, отдельного окна тут не нужно.
/// </summary>
public partial class NewCanvasDialog : UserControl
{
    private const int MinSize = 1;
    private const int MaxSize = 1024;

    private static readonly int[] Presets = { 16, 32, 48, 64, 128 };
    private static readonly int[] TilePresets = { 8, 16, 24, 32, 48 };

    // Ходовой предел числа ячеек тайлсет-сетки: больше — уже явная опечатка.
    private const int MaxGridTiles = 64;

    /// <summary>Индекс выбранной палитры в <see cref="_palettes"/>.</summary>
    private int _paletteIndex;

    private TaskCompletionSource<NewCanvasSpec?>? _pending;

    /// <summary>
    /// Resolved once at construction, so a later change to this resource does not reach buttons
    /// built from it.
    /// </summary>
    private readonly FontFamily _mono =
        (FontFamily)Application.Current!.Resources["MonoFont"]!;

    // Кисти через статические поля — не DynamicResource.
    private static readonly IBrush Ink = FleckTheme.InkBrush;
    /// <summary>
    /// 40% ink, used only for the lines between palette rows.
    /// </summary>
    private static readonly IBrush InkFaint = new SolidColorBrush(FleckTheme.Ink, 0.4);
    private static readonly IBrush Cream = FleckTheme.PaperBrush;
    private static readonly IBrush Muted = FleckTheme.MutedBrush;

    // Палитры диалога — сам список, а не его копия. Пустой список
    // на входе подменяется встроенными, чтобы диалог не остался без выбора.
    private IReadOnlyList<FleckPalette> _palettes = FleckPalettes.All;

    // Ряды выбора палитры собираются в коде. Каждый ряд несёт рядом с собой
    // своё «выбрать» — иначе пришлось бы гадать по цвету, какой из них
    // горит сейчас.
    private readonly List<(Border Row, TextBlock Select)> _paletteRows = new();
    private string? _folder;
    private bool _tilesetMode;

    public NewCanvasDialog()
    {
        InitializeComponent();
        // The dialog stays hidden until `ShowAsync`.
        IsVisible = false;
        BuildPresets();
        BuildTilePresets();
        UpdateHeaderTexts();
        // Заголовки должны следовать языку без переоткрытия диалога.
        Localizer.Instance.Changed += UpdateHeaderTexts;

        CloseBtn.Click += (_, _) => Cancel();
        CancelBtn.Click += (_, _) => Cancel();
        CreateBtn.Click += (_, _) => TryCreate();
        ChooseFolderBtn.Click += async (_, _) => await ChooseFolder();
        ClearFolderBtn.Click += (_, _) => SetFolder(null);

        // Подложка закрывает диалог, панель — нет: отмена обязана существовать
        // как жест, иначе диалог, висящий над холстом, нечем закрыть без кнопки.
        Scrim.PointerPressed += (_, _) => Cancel();
        // Marking the press handled stops it bubbling up to `Scrim`, which would cancel the
        // dialog.
        Panel.PointerPressed += (_, e) => e.Handled = true;

        // Любая правка поля снимает прежнюю ошибку.
        WidthBox.TextChanged += (_, _) => ClearError();
        HeightBox.TextChanged += (_, _) => ClearError();
        foreach (var box in new[] { TileWBox, TileHBox, GridColsBox, GridRowsBox })
        {
            // Tile and grid edits also refresh the live sheet size.
            box.TextChanged += (_, _) => { ClearError(); UpdateAtlasInfo(); };
        }
        KeyDown += OnKeyDown;
    }

    /// <summary>
    /// Показывает диалог с готовым предложением имени и размера.
    ///
    /// Двух диалогов одновременно быть не может: при втором вызове
    /// предыдущий отменяется, иначе его Task зависнет навсегда.
    /// </summary>
    /// <param name="tileset">
    /// Режим атласа тайлов: поля «ширина × высота» сменяются полями «ширина ×
    /// высота ТАЙЛА» и «ширина × высота СЕТКИ»; в результат уходят размер
    /// листа и размер плитки (см. <see cref="NewCanvasSpec"/>).
    /// </param>
    /// <param name="palettes">
    /// Палитры к выбору. Пустой или отсутствующий список подменяется
    /// встроенными.
    /// </param>
    /// <param name="pickFolder">
    /// Нужна ли папка сохранения: без неё раздел папки скрыт.
    /// </param>
    public Task<NewCanvasSpec?> ShowAsync(
        string defaultName,
        int defaultWidth,
        int defaultHeight,
        bool tileset = false,
        IReadOnlyList<FleckPalette>? palettes = null,
        bool pickFolder = true)
    {
        // The previous caller gets null before `_pending` is replaced below.
        _pending?.TrySetResult(null);
        _tilesetMode = tileset;
        SizeSection.IsVisible = !tileset;
        TileSection.IsVisible = tileset;
        FolderSection.IsVisible = pickFolder;
        _palettes = palettes is { Count: > 0 }
            ? palettes
            : FleckPalettes.All;
        // Rows must exist before `SelectPalette` at the end of setup paints the active one, since
        // it only walks `_paletteRows`.
        BuildPaletteList();
        UpdateHeaderTexts();
        // Runs after `_tilesetMode` is set, because it returns early outside tileset mode.
        UpdateAtlasInfo();

        NameBox.Text = defaultName;
        WidthBox.Text = defaultWidth.ToString();
        HeightBox.Text = defaultHeight.ToString();
        // A folder picked in an earlier session does not carry over.
        SetFolder(null);
        SelectPalette(0);
        // Cleared explicitly: if a field already holds the same text, its `TextChanged` may not
        // fire, and a stale error would survive.
        ClearError();
        IsVisible = true;

        _pending = new TaskCompletionSource<NewCanvasSpec?>();

        // Фокус — после показа, через очередь диспетчера.
        Dispatcher.UIThread.Post(() =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        });

        return _pending.Task;
    }

    private void UpdateHeaderTexts()
    {
        TitleText.Text = Localizer.T(_tilesetMode ? "NtTitle" : "NcTitle");
        SubtitleText.Text = Localizer.T(_tilesetMode ? "NtSubtitle" : "NcSubtitle");
    }

    private void BuildPresets()
    {
        foreach (var size in Presets)
        {
            var btn = new Button
            {
                Height = 26,
                Padding = new Thickness(9, 0),
                Content = size.ToString(),
                FontFamily = _mono,
                FontSize = 10.5,
                Focusable = false,
            };
            btn.Classes.Add("fleck");
            var captured = size;
            btn.Click += (_, _) =>
            {
                WidthBox.Text = captured.ToString();
                HeightBox.Text = captured.ToString();
                ClearError();
            };
            PresetHost.Children.Add(btn);
        }
    }

    // Плитки — квадратные: пресет ставит одно число в обе стороны.
    private void BuildTilePresets()
    {
        foreach (var size in TilePresets)
        {
            var btn = new Button
            {
                Height = 26,
                Padding = new Thickness(9, 0),
                Content = size.ToString(),
                FontFamily = _mono,
                FontSize = 10.5,
                Focusable = false,
            };
            btn.Classes.Add("fleck");
            var captured = size;
            btn.Click += (_, _) =>
            {
                TileWBox.Text = captured.ToString();
                TileHBox.Text = captured.ToString();
                ClearError();
                UpdateAtlasInfo();
            };
            TilePresetHost.Children.Add(btn);
        }
    }

    /// <summary>
    /// Под полями сетки — сразу размер готового листа: так понятно, сколько
    /// тайлов решается на холст, ещё до создания. Пока поля нечитаемые —
    /// строка пустая: ошибку об этом показывает уже <see cref="TryCreate"/>.
    /// </summary>
    private void UpdateAtlasInfo()
    {
        if (!_tilesetMode) return;
        if (TryParseTileSpec(out var tw, out var th, out var cols, out var rows, out _))
            AtlasSizeText.Text = Localizer.T("NtAtlasSize", tw * cols, th * rows);
        else
            AtlasSizeText.Text = "";
    }

    /// <summary>
    /// Тайлсет-поля как числа: плитка и сетка целыми, лист не крупнее
    /// <see cref="MaxSize"/>. <paramref name="bad"/> — первое нечитаемое
    /// поле или null, если не влез лист.
    /// </summary>
    private bool TryParseTileSpec(
        out int tw, out int th, out int cols, out int rows, out TextBox? bad)
    {
        // Out values are set before any early return. `bad` then tracks the field being checked,
        // so it is correct at whichever check fails.
        tw = th = cols = rows = 0;
        bad = TileWBox;
        if (!int.TryParse(TileWBox.Text?.Trim(), out tw) || tw < MinSize || tw > MaxSize) return false;
        bad = TileHBox;
        if (!int.TryParse(TileHBox.Text?.Trim(), out th) || th < MinSize || th > MaxSize) return false;
        bad = GridColsBox;
        if (!int.TryParse(GridColsBox.Text?.Trim(), out cols) || cols < MinSize || cols > MaxGridTiles) return false;
        bad = GridRowsBox;
        if (!int.TryParse(GridRowsBox.Text?.Trim(), out rows) || rows < MinSize || rows > MaxGridTiles) return false;
        bad = null;
        // Each side is capped on its own, so the product is at most 1024 × 64 = 65536 and cannot
        // overflow. A 16 × 16 tile on an 8 × 8 grid gives a 128 × 128 sheet, while 48 × 22 gives
        // 1056 and is rejected with `bad` left null.
        return tw * cols <= MaxSize && th * rows <= MaxSize;
    }

    private void BuildPaletteList()
    {
        // Both lists are rebuilt together, so a row's position in `_paletteRows` is also its index
        // in `_palettes`.
        PaletteList.Children.Clear();
        _paletteRows.Clear();

        // Список палитр лежит в ScrollViewer — окно при этом не растёт.
        //
        // Цвета видно и у неактивного ряда: полоска образцов позволяет
        // сравнить палитры глазами.
        for (int r = 0; r < _palettes.Count; r++)
        {
            var palette = _palettes[r];
            // A `for` loop shares one variable across iterations, so the handler needs its own
            // copy; without it every row would select index `_palettes.Count`.
            int index = r;

            var strip = new StackPanel { Orientation = Orientation.Horizontal };
            for (int i = 0; i < palette.Colors.Length; i++)
            {
                var c = palette.Colors[i];
                strip.Children.Add(new Border
                {
                    Width = i == 0 ? 18 : 19,
                    Height = 18,
                    Background = new SolidColorBrush(
                        Color.FromRgb(c.R, c.G, c.B)),
                    BorderBrush = Ink,
                    BorderThickness = new Thickness(i == 0 ? 0 : 1, 0, 0, 0),
                });
            }

            var texts = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 0, 0, 7) };
            texts.Children.Add(new TextBlock
            {
                Text = palette.Name,
                FontFamily = _mono,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
            });
            texts.Children.Add(new TextBlock
            {
                Text = palette.Subtitle,
                FontFamily = _mono,
                FontSize = 10,
                Foreground = Muted,
                VerticalAlignment = VerticalAlignment.Center,
            });

            var info = new StackPanel();
            info.Children.Add(texts);
            info.Children.Add(new Border
            {
                BorderBrush = Ink,
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = strip,
            });

            var select = new TextBlock
            {
                Text = Localizer.T("NcSelect"),
                FontFamily = _mono,
                FontSize = 9,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            };

            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            grid.Children.Add(info);
            grid.Children.Add(new Border
            {
                Child = select,
                BorderBrush = Ink,
                BorderThickness = new Thickness(1),
                Background = Cream,
                Padding = new Thickness(9, 5),
                VerticalAlignment = VerticalAlignment.Center,
            });
            // Moves the "select" badge into the Auto column; `info` stays in the star column.
            Grid.SetColumn(grid.Children[1], 1);

            var row = new Border
            {
                Child = grid,
                Background = Cream,
                BorderBrush = InkFaint,
                BorderThickness = new Thickness(0, 0, 0, r < _palettes.Count - 1 ? 1 : 0),
                Padding = new Thickness(12, 10),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            row.PointerPressed += (_, e) =>
            {
                // Stops the press here, so the row click goes no further up the route than the row
                // itself.
                e.Handled = true;
                SelectPalette(index);
            };
            _paletteRows.Add((row, select));
            PaletteList.Children.Add(row);
        }
    }

    /// <summary>
    /// Горит ровно один ряд: палитра на холст одна. Подпись дублирует цвет
    /// фона — без неё выбранный ряд не различался бы для дальтоника.
    /// </summary>
    private void SelectPalette(int index)
    {
        // Guards `Clamp`, which throws when the upper bound is below zero; out-of-range indices
        // otherwise land on the nearest row.
        if (_palettes.Count == 0) return;
        _paletteIndex = Math.Clamp(index, 0, _palettes.Count - 1);
        for (int i = 0; i < _paletteRows.Count; i++)
        {
            bool active = i == _paletteIndex;
            var (row, select) = _paletteRows[i];
            // Looked up on every selection, so a replaced resource is picked up on the next click.
            row.Background = active ? (IBrush)Application.Current!.Resources["HalftoneGreen"]! : Cream;
            select.Text = Localizer.T(active ? "NcActive" : "NcSelect");
        }

        var p = _palettes[_paletteIndex];
        // Produces text such as "Name · 16 colours", with the unit word localised.
        PaletteMeta.Text = $"{p.Name} · {p.Colors.Length} {Localizer.T("ColorsUnit")}";
    }

    private void SetFolder(string? folder)
    {
        _folder = folder;
        FolderText.Text = folder ?? Localizer.T("NcFolderNotSet");
        FolderText.Foreground = folder == null ? Muted : Ink;
        ClearFolderBtn.IsVisible = folder != null;
    }

    private async Task ChooseFolder()
    {
        var top = TopLevel.GetTopLevel(this);
        if (top == null) return;
        var folders = await top.StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions
            {
                Title = Localizer.T("NcPickerTitle"),
                AllowMultiple = false,
            });
        // The list is empty when the picker is dismissed.
        if (folders.Count == 0) return;
        // Returns null for locations with no local path; the current folder is then kept.
        var path = folders[0].TryGetLocalPath();
        if (path != null) SetFolder(path);
    }

    private void ClearError() => ErrorText.Text = "";

    private void TryCreate()
    {
        // A blank name falls back to "untitled"; any other name is trimmed.
        var name = string.IsNullOrWhiteSpace(NameBox.Text)
            ? "untitled" : NameBox.Text.Trim();

        if (_tilesetMode)
        {
            // В атласе тайлов поля — числа плитки и сетки: размер листа
            // считается здесь, а размер плитки уходит в результат отдельно.
            if (!TryParseTileSpec(out var tw, out var th, out var cols, out var rows, out var bad))
            {
                // A null `bad` means every field parsed but the sheet is too large, so there is no
                // single field to focus.
                ShowError(Localizer.T(bad == null ? "NtErrAtlas" : "NtErrTile", MaxSize));
                bad?.Focus();
                return;
            }
            Complete(new NewCanvasSpec(
                name, tw * cols, th * rows, _palettes[_paletteIndex], _folder,
                (tw, th)));
            return;
        }

        if (!TryParseSize(WidthBox.Text, out var width))
        {
            ShowError(Localizer.T("NcErrWidth"));
            WidthBox.Focus();
            return;
        }
        if (!TryParseSize(HeightBox.Text, out var height))
        {
            ShowError(Localizer.T("NcErrHeight"));
            HeightBox.Focus();
            return;
        }

        Complete(new NewCanvasSpec(name, width, height, _palettes[_paletteIndex], _folder));
    }

    private void Cancel() => Complete(null);

    private void Complete(NewCanvasSpec? result)
    {
        IsVisible = false;

        // Разрыв до завершения: вызывающая сторона может тут же открыть
        // диалог снова, а он не должен работать через ещё живой Task.
        var pending = _pending;
        _pending = null;
        pending?.TrySetResult(result);
    }

    private static bool TryParseSize(string? text, out int value)
    {
        value = 0;
        // Surrounding spaces are allowed; null or non-numeric text fails here, and zero or values
        // above `MaxSize` fail below.
        if (!int.TryParse(text?.Trim(), out var v)) return false;
        if (v < MinSize || v > MaxSize) return false;
        value = v;
        return true;
    }

    private void ShowError(string message) => ErrorText.Text = message;

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                TryCreate();
                e.Handled = true;
                break;
            case Key.Escape:
                Cancel();
                e.Handled = true;
                break;
        }
    }
}
