/*
 * Hosts the tile map editor tab: it creates or opens a map, keeps a list of tilesets and the map's
 * layers, and edits each tileset's 16-entry terrain table. The constructor wires canvas pointer
 * events, toolbar buttons and dialogs, then shows the empty state until SetMap installs a map,
 * resets the undo history and rebuilds every panel. The active layer's tileset drives painting,
 * while the list selection in _activeTileset feeds new layers and, when no layer is active, the
 * picker. The slice dialog is asynchronous: AskSliceAsync hands out a task that CompleteSlice
 * later resolves through _slicePending. Each layer or tileset change ends by rebuilding the
 * affected lists and refreshing the canvas.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Pixelizer.Ai;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Pixelizer.Core.Tiles;
using Pixelizer.Desktop.I18n;
using Pixelizer.Desktop.Projects;
using Pixelizer.Desktop.Theming;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Desktop.Editor
{
    public partial class TileMapEditorView : UserControl, IFleckTabView, IUnsavedChangesTab, IProjectDocument
    {
        /// <summary>
        /// One entry per painting tool: the tool value, a display-name resource key, its keyboard
        /// shortcut, and an 8×8 icon of eight strings of eight characters each. In the icons '.' is
        /// left empty while 'O', 'T' and 'F' are three distinct cell kinds; every row must stay
        /// exactly eight characters or the icon grid goes ragged.
        /// </summary>
        private static readonly (Tool t, string name, Key key, string[] art)[] ToolDefs =
        {
            (Tool.Stamp, "TmToolStamp", Key.B, new[]
            {
                "OOOOOOOO",
                "OTTOOFFO",
                "OTTOOFFO",
                "OOOOOOOO",
                "OFFOOTTO",
                "OFFOOTTO",
                "OOOOOOOO",
                "........",
            }),
            (Tool.Fill, "TmToolFill", Key.G, new[]
            {
                ".O....O.",
                ".OFOOFO.",
                ".OFFFFO.",
                "OFFFFFFO",
                ".OFFFFO.",
                "..OFFO..",
                "...OO...",
                "....FF..",
            }),
            (Tool.Erase, "TmToolErase", Key.E, new[]
            {
                "........",
                "....OOO.",
                "...OFFO.",
                "..OFFFO.",
                ".OFFFO..",
                ".OOOO...",
                "........",
                "........",
            }),
            (Tool.Pick, "TmToolPick", Key.I, new[]
            {
                "......OO",
                ".....OFO",
                "....OFO.",
                "...OFO..",
                "..OFO...",
                ".OFO.FF.",
                "OFO.....",
                "OO......",
            }),
        };
        /// <summary>
        /// Fixed (x, y) tile positions visited in array order for the demo; positions repeat no
        /// cell, and (6, 1) does not adjoin the cell before it.
        /// </summary>
        private static readonly (int x, int y)[] DemoPath =
        {
            (1, 1), (2, 1), (3, 1), (1, 2), (3, 2), (1, 3), (2, 3), (3, 3), (4, 3), (5, 3),
            (6, 1),
        };

        /// <summary>
        /// Tilesets shown in the list. OpenPath rebuilds it from the loaded map's layers;
        /// AddTilesetAsync and the linked constructor append to it. The list's remove button is
        /// enabled only for entries that no layer uses.
        /// </summary>
        private readonly List<Tileset> _tilesets = new();
        /// <summary>Index into <see cref="_tilesets"/> of the tileset selected in the list; -1 = none.</summary>
        private int _activeTileset = -1;
        /// <summary>
        /// Index of the layer whose name is being edited, or -1. It is reset whenever a map is set
        /// or a layer is deleted, because those change which layer an index refers to.
        /// </summary>
        private int _renamingLayer = -1;
        /// <summary>
        /// Brush dimensions in tiles; the constructor's SetBrushSize(1) starts them in sync with
        /// the brush UI.
        /// </summary>
        private int _brushW = 1, _brushH = 1, _brushSize = 1;
        /// <summary>
        /// Grid visibility; the constructor copies it to MapCanvas.ShowGrid, and ToggleGrid flips
        /// it.
        /// </summary>
        private bool _showGrid = true;
        private readonly Random _rng = new();
        /// <summary>
        /// Undo snapshots; SetMap clears them and pushes the newly set map as the first entry.
        /// </summary>
        private readonly List<TileMapSnapshot> _history = new();
        /// <summary>
        /// Position within _history; -1 only between SetMap's clear and its first PushHistory.
        /// </summary>
        private int _historyPos = -1;
        /// <summary>
        /// Tool buttons paired with their tool, filled by BuildToolRail so the tool UI can mark the
        /// current one.
        /// </summary>
        private readonly List<(Button Btn, Tool T)> _toolButtons = new();
        /// <summary>Whether the current stroke started with the right button (erases along the drag).</summary>
        private bool _strokeErase;

        /// <summary>
        /// Order matters here: InitializeComponent must run before any named control is touched,
        /// and the tool rail must exist before UpdateToolUi styles it.
        /// </summary>
        public TileMapEditorView()
        {
            InitializeComponent();
            FleckAssets.ApplyNoise(NoiseOverlay, MapCanvas);
            BuildToolRail();
            UpdateToolUi();
            MapCanvas.ShowGrid = _showGrid;

            // Pointer input on the map reaches the editor only through these canvas events; the
            // canvas reports cells, not pixels.
            MapCanvas.CellPressed += OnCellPressed;
            MapCanvas.CellDragged += OnCellDragged;
            MapCanvas.CellReleased += OnCellReleased;
            MapCanvas.CellHover += OnCellHover;
            MapCanvas.ViewChanged += UpdateZoomUi;
            Picker.RegionSelected += OnRegionSelected;

            // Both open buttons, the toolbar one and the empty-state one, share a single picker
            // flow.
            OpenButton.Click += async (_, _) => await OpenAsync();
            EmptyOpenButton.Click += async (_, _) => await OpenAsync();
            NewMapButton.Click += (_, _) => ShowNewMapDialog();
            EmptyNewButton.Click += (_, _) => ShowNewMapDialog();
            UndoButton.Click += (_, _) => Undo();
            RedoButton.Click += (_, _) => Redo();
            SaveButton.Click += async (_, _) => await SaveMapAsync();
            ExportButton.Click += async (_, _) => await ExportPng();
            FlipXBtn.Click += (_, _) => ApplyOrientation(TileOrientation.FlipX);
            FlipYBtn.Click += (_, _) => ApplyOrientation(TileOrientation.FlipY);
            RotateBtn.Click += (_, _) => ApplyOrientation(TileOrientation.RotateCw);
            RandomBtn.Click += (_, _) => ToggleRandom();
            AutotileBtn.Click += (_, _) => ToggleAutotile();
            GridToggleBtn.Click += (_, _) => ToggleGrid();
            BrushMinusBtn.Click += (_, _) => SetBrushSize(_brushSize - 1);
            BrushPlusBtn.Click += (_, _) => SetBrushSize(_brushSize + 1);
            AddTilesetButton.Click += async (_, _) => await AddTilesetAsync();
            AddLayerButton.Click += (_, _) => AddLayer();
            TerrainOpenButton.Click += (_, _) => OpenTerrainDialog();
            TerrainClearButton.Click += (_, _) => ClearTerrain();
            TerrainDoneButton.Click += (_, _) => CloseTerrainDialog();
            NewMapOkButton.Click += (_, _) => TryCreateMapFromDialog();
            NewMapCancelButton.Click += (_, _) => NewMapOverlay.IsVisible = false;
            // Every edit in the four new-map boxes recomputes the pixel-size readout, so the user
            // sees the result before confirming.
            foreach (var box in new[] { NewMapCols, NewMapRows, NewTileW, NewTileH })
                box.TextChanged += (_, _) => UpdateNewMapPx();
            SliceOkButton.Click += (_, _) => TryCompleteSlice();
            SliceCancelButton.Click += (_, _) => CompleteSlice(null);
            SliceTileW.TextChanged += (_, _) => UpdateSliceMeta();
            SliceTileH.TextChanged += (_, _) => UpdateSliceMeta();
            // Key handlers are on the whole view, so shortcuts work wherever focus sits inside it.
            KeyDown += OnEditorKeyDown;
            KeyUp += OnEditorKeyUp;
            WindowPan.Install(RootPanel, MapCanvas);
            // On a language switch, OnLanguageChanged rebuilds every localized text, including the
            // generated terrain slots.
            Localizer.Instance.Changed += OnLanguageChanged;

            // the toolbar toggle/action buttons must not take keyboard focus
            foreach (var b in new[] { FlipXBtn, FlipYBtn, RotateBtn, RandomBtn, AutotileBtn, GridToggleBtn, OpenButton,
                                      NewMapButton, AddLayerButton, AddTilesetButton, BrushMinusBtn, BrushPlusBtn })
                b.Focusable = false;

            // The view starts on the empty screen. With no tileset yet, BuildTerrainGrid only
            // disables the terrain buttons and returns.
            ShowEmptyState(true);
            SetBrushSize(1);
            BuildTerrainGrid();
        }

        /// <summary>Opened from the sprite editor's SKETCH A MAP ▸: the atlas stays linked to it.</summary>
        public TileMapEditorView(Tileset tileset) : this()
        {
            // The passed tileset becomes the only list entry and is selected. The new-map dialog
            // then opens prefilled with that tileset's tile size.
            _tilesets.Add(tileset);
            _activeTileset = 0;
            Picker.Tileset = tileset;
            BuildTilesetsList();
            // Sync notifications are acted on only for tilesets still in this view's list; removed
            // ones are ignored.
            TilesetSync.Changed += ts => { if (_tilesets.Contains(ts)) OnLinkedTilesetChanged(ts); };
            ShowNewMapDialog(tileset.TileWidth, tileset.TileHeight);
        }

        /// <summary>
        /// Focusing the canvas on activation lets keyboard shortcuts reach the editor without a
        /// click first.
        /// </summary>
        public void OnTabActivated() => MapCanvas.Focus();

        private void OnLanguageChanged()
        {
            // Tool tips, tool and brush labels, meta texts and terrain mask labels all hold
            // localized strings, so each is rebuilt.
            UpdateToolTips();
            UpdateToolUi();
            UpdateBrushUi();
            SetMetaTexts();
            BuildTerrainGrid();
        }

        private void ShowEmptyState(bool empty)
        {
            // The empty-state panel and the canvas are shown exclusively: exactly one is visible.
            EmptyState.IsVisible = empty;
            MapCanvas.IsVisible = !empty;
        }

        // ───────────────────────── Open / new ─────────────────────────

        private async Task OpenAsync()
        {
            // Without a top level, for example when the view is not attached to a window, there is
            // no storage provider, so nothing opens.
            TopLevel? top = TopLevel.GetTopLevel(this);
            if (top is null) return;
            var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Localizer.T("TmOpenTitle"),
                AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("Fleck tilemap") { Patterns = new[] { "*.fleckmap" } } },
            });
            // Only the first chosen file is used. A file with no local path yields null and is
            // ignored.
            string? path = files.FirstOrDefault()?.TryGetLocalPath();
            if (path is not null) OpenPath(path);
        }

        /// <summary>Opens a .fleckmap; its tilesets become the tilesets list.</summary>
        public void OpenPath(string path)
        {
            // Load runs before anything is cleared. A failing file therefore leaves the current
            // map and tileset list as they were and only shows the error.
            try
            {
                TileMap map = FleckTileMap.Load(path);
                _tilesets.Clear();
                // Collects each distinct layer tileset once, in first-use order; layers using A,
                // B, A give the list [A, B].
                foreach (TileLayer layer in map.Layers)
                    if (!_tilesets.Contains(layer.Tileset)) _tilesets.Add(layer.Tileset);
                // Selects the first tileset, or -1 when the map has no layers and so contributes
                // none.
                _activeTileset = _tilesets.Count > 0 ? 0 : -1;
                SetMap(map, path);
            }
            catch (Exception ex)
            {
                ShowError(Localizer.T("TmOpenFailed", ex.Message));
            }
        }

        /// <summary>Makes <paramref name="map"/> the edited map, with a fresh history.</summary>
        private void SetMap(TileMap map, string? path)
        {
            // SetMap also clears the dirty flag and save path bookkeeping, so a freshly opened map
            // counts as saved and a new map as unsaved but unchanged.
            _map = map;
            _savePath = path;
            _dirty = false;
            _renamingLayer = -1;
            MapCanvas.Map = map;
            ShowEmptyState(false);
            // History is cleared before PushHistory, so undo cannot step back into a previous map;
            // the newly set map is the base entry.
            _history.Clear();
            _historyPos = -1;
            PushHistory();
            SetActiveLayer(map.ActiveLayerIndex);
            BuildLayersList();
            BuildTilesetsList();
            SetMetaTexts();
            ShellWindow.SetTitle(this, map.Name);
            // FitToView runs before UpdateZoomUi so the zoom readout shows the fitted scale.
            MapCanvas.FitToView();
            UpdateZoomUi();
        }

        private void ShowNewMapDialog() => ShowNewMapDialog(null, null);

        /// <summary>
        /// Tile size is taken from the explicit argument first, then the current tileset, then 16.
        /// A linked 32×32 tileset gives 32. The column and row boxes keep their previous text.
        /// </summary>
        private void ShowNewMapDialog(int? tileW, int? tileH)
        {
            Tileset? ts = CurrentTileset;
            NewTileW.Text = (tileW ?? ts?.TileWidth ?? 16).ToString();
            NewTileH.Text = (tileH ?? ts?.TileHeight ?? 16).ToString();
            NewMapErrText.Text = "";
            UpdateNewMapPx();
            NewMapOverlay.IsVisible = true;
            // Focus is posted rather than set directly, so it applies after the overlay has become
            // visible.
            Dispatcher.UIThread.Post(() => { NewMapCols.Focus(); NewMapCols.SelectAll(); });
        }

        /// <summary>
        /// Trims, parses and checks an inclusive range. " 12 " in 1..1024 gives 12 and true; "0",
        /// empty text or null text give false.
        /// </summary>
        private static bool TryParseIn(TextBox box, int min, int max, out int value) =>
            int.TryParse(box.Text?.Trim(), out value) && value >= min && value <= max;

        /// <summary>
        /// Uses &amp; rather than &amp;&amp;, so every TryParseIn runs and assigns its out value,
        /// which this method's own out parameters require. Columns and rows range 1–1024, tile
        /// sizes 1–256.
        /// </summary>
        private bool TryReadNewMap(out int cols, out int rows, out int tw, out int th) =>
            TryParseIn(NewMapCols, 1, 1024, out cols) & TryParseIn(NewMapRows, 1, 1024, out rows)
            & TryParseIn(NewTileW, 1, 256, out tw) & TryParseIn(NewTileH, 1, 256, out th);

        private void UpdateNewMapPx()
        {
            // Shows the map's pixel size, for example 20 columns × 16 px = 320 wide; the text is
            // blank while any box is invalid.
            NewMapPxText.Text = TryReadNewMap(out int cols, out int rows, out int tw, out int th)
                ? Localizer.T("TmNewPx", cols * tw, rows * th) : "";
        }

        private void TryCreateMapFromDialog()
        {
            // Invalid input keeps the dialog open with an error message instead of creating
            // anything.
            if (!TryReadNewMap(out int cols, out int rows, out int tw, out int th))
            {
                NewMapErrText.Text = Localizer.T("TmNewErr");
                return;
            }
            NewMapOverlay.IsVisible = false;
            // The map is sized in pixels; 20×15 tiles of 16 px give 320×240. The canvas tile size
            // is set before SetMap so the first fit and grid use it.
            var map = new TileMap(cols * tw, rows * th) { Name = "untitled_map" };
            MapCanvas.TileWidth = tw;
            MapCanvas.TileHeight = th;
            // A map starts with one layer when there is a tileset to paint with.
            Tileset? ts = CurrentTileset ?? _tilesets.FirstOrDefault();
            // With no tileset the map starts layerless; adding a tileset later creates its first
            // layer in AddTilesetAsync.
            if (ts is not null) map.Layers.Add(NewLayer(map, ts));
            SetMap(map, null);
            StatusOk(Localizer.T("TmMapCreated", map.Name));
        }

        // ───────────────────────── Layers ─────────────────────────

        /// <summary>An empty layer covering the whole map in the tileset's tile size.</summary>
        private static TileLayer NewLayer(TileMap map, Tileset ts)
        {
            // Ceiling division, so a partial tile at the edge is still covered: 320 px with 24 px
            // tiles gives (320 + 23) / 24 = 14 columns.
            int w = (map.PixelWidth + ts.TileWidth - 1) / ts.TileWidth;
            int h = (map.PixelHeight + ts.TileHeight - 1) / ts.TileHeight;
            // Naming starts at count + 1 and skips names already taken. With "Tiles 1" and "Tiles
            // 3" present, n starts at 3 and settles on 4.
            int n = map.Layers.Count + 1;
            while (map.Layers.Any(l => l.Name == $"Tiles {n}")) n++;
            return new TileLayer { Name = $"Tiles {n}", Width = w, Height = h, Tileset = ts, Cells = new uint[w * h] };
        }

        /// <summary>Adds a layer on top with the tileset selected in the list.</summary>
        private void AddLayer()
        {
            // The list selection is used when its index is valid, else CurrentTileset. Without
            // either, an error asks for a tileset first.
            if (_map is null) return;
            Tileset? ts = _activeTileset >= 0 && _activeTileset < _tilesets.Count ? _tilesets[_activeTileset] : CurrentTileset;
            if (ts is null) { ShowError(Localizer.T("TmAddTilesetTip")); return; }
            // Index 0 is the top of the stack, so the new layer goes on top and becomes active
            // before the history snapshot is taken.
            _map.Layers.Insert(0, NewLayer(_map, ts));
            _map.ActiveLayerIndex = 0;
            PushHistory();
            SetActiveLayer(0);
            MapCanvas.Refresh();
        }

        /// <summary>
        /// Swaps a layer with its neighbour at index + delta; a move past either end does nothing.
        /// </summary>
        private void MoveLayer(int index, int delta)
        {
            if (_map is null) return;
            int target = index + delta;
            // If the active layer is at 2, moving index 2 by -1 makes it 1. Moving index 1 by +1
            // while 2 is active also gives 1, because the active layer was swapped down.
            if (index < 0 || index >= _map.Layers.Count || target < 0 || target >= _map.Layers.Count) return;
            (_map.Layers[index], _map.Layers[target]) = (_map.Layers[target], _map.Layers[index]);
            // The selection follows the layer it was on.
            if (_map.ActiveLayerIndex == index) _map.ActiveLayerIndex = target;
            else if (_map.ActiveLayerIndex == target) _map.ActiveLayerIndex = index;
            PushHistory();
            BuildLayersList();
            MapCanvas.Refresh();
        }

        private void DeleteLayer(int index)
        {
            // Out-of-range indices and a missing map are ignored.
            if (_map is null || index < 0 || index >= _map.Layers.Count) return;
            _map.Layers.RemoveAt(index);
            _renamingLayer = -1;
            // The index drops by one when a layer above it in the list is removed, so it keeps
            // pointing at the same layer. Deleting the active layer itself leaves the index on
            // whichever layer slid into its place.
            if (_map.ActiveLayerIndex > index) _map.ActiveLayerIndex--;
            // Clamps into range, and to 0 on an empty list. With three layers, deleting index 2
            // while 2 is active gives 1.
            _map.ActiveLayerIndex = Math.Clamp(_map.ActiveLayerIndex, 0, Math.Max(0, _map.Layers.Count - 1));
            PushHistory();
            SetActiveLayer(_map.ActiveLayerIndex);
            BuildLayersList();
            // The tileset list is rebuilt because the deleted layer may have been a tileset's last
            // user, which re-enables that tileset's remove button.
            BuildTilesetsList();
            MapCanvas.Refresh();
        }

        // ───────────────────────── Tilesets ─────────────────────────

        private async Task AddTilesetAsync()
        {
            // This mirrors OpenAsync: without a top level or a local path, nothing is imported.
            TopLevel? top = TopLevel.GetTopLevel(this);
            if (top is null) return;
            var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Localizer.T("TmAddTilesetTitle"),
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Fleck · PNG") { Patterns = new[] { "*.fleck", "*.xfleck", "*.png" } },
                },
            });
            string? path = files.FirstOrDefault()?.TryGetLocalPath();
            if (path is not null) await AddTilesetAsync(path);
        }

        /// <summary>Imports a .fleck document (its tile size, if it has one) or a .png atlas (sliced in the dialog).</summary>
        private async Task AddTilesetAsync(string path)
        {
            // A Fleck document has frame 0 flattened into a pixel buffer and converted to an
            // image, and supplies its own tile size when it has one. Any other file is loaded as
            // an image and named after its file.
            SixLabors.ImageSharp.Image<Rgba32> atlas;
            string name;
            (int W, int H)? tile = null;
            try
            {
                if (FleckIO.IsDocument(path))
                {
                    LoadedDocument loaded = FleckIO.Load(path);
                    var flat = new uint[loaded.Document.Width * loaded.Document.Height];
                    loaded.Document.CompositeFrame(0, flat);
                    atlas = ToImage(flat, loaded.Document.Width, loaded.Document.Height);
                    name = loaded.Name;
                    if (loaded.Tile is { } t) tile = t;
                }
                else
                {
                    atlas = SixLabors.ImageSharp.Image.Load<Rgba32>(path);
                    name = Path.GetFileNameWithoutExtension(path);
                }
            }
            catch (Exception ex)
            {
                // Any load failure shows the error and adds nothing.
                ShowError(Localizer.T("TmOpenFailed", ex.Message));
                return;
            }

            if (tile is null)
            {
                // An unknown tile size goes through the slice dialog, prefilled with one guessed
                // size for both width and height. The tuple is named C and R, but it carries the
                // tile width and height in pixels.
                int guess = TileSizeGuess.For(atlas.Width, atlas.Height);
                (int C, int R)? sliced = await AskSliceAsync(path, atlas.Width, atlas.Height, guess, guess);
                // On cancel the atlas is disposed, since no tileset took ownership of it.
                if (sliced is not { } size) { atlas.Dispose(); return; }
                tile = (size.C, size.R);
            }

            (int tw, int th) = tile.Value;
            // Floor division with a minimum of 1, so leftover pixels at the right and bottom are
            // ignored. A 100×50 atlas with 16 px tiles gives 6 columns, 3 rows and 18 tiles.
            int cols = Math.Max(1, atlas.Width / tw), rows = Math.Max(1, atlas.Height / th);
            var ts = new Tileset
            {
                Atlas = atlas, Name = name,
                TileWidth = tw, TileHeight = th,
                Columns = cols, Count = cols * rows,
                SourcePath = path,
            };
            // The new tileset becomes the selection. A map with no layers then gets one through
            // AddLayer, which picks up this selection.
            _tilesets.Add(ts);
            _activeTileset = _tilesets.Count - 1;
            // A map without layers gets its first layer from the new tileset, so painting can start.
            if (_map is { Layers.Count: 0 }) AddLayer();
            else if (_map?.ActiveLayer is null) { Picker.Tileset = ts; UpdateBrushUi(); }
            BuildTilesetsList();
            StatusOk(Localizer.T("TmTilesetAdded", ts.Name, ts.Count));
        }

        /// <summary>Shows the slice dialog; resolves with the tile size in pixels, or null when cancelled.</summary>
        private Task<(int C, int R)?> AskSliceAsync(string path, int width, int height, int tileW, int tileH)
        {
            // Only one slice request can be pending. An earlier one is resolved with null, as if
            // cancelled, so its caller disposes its atlas and stops.
            _slicePending?.TrySetResult(null);
            // Keeps the atlas pixel size, which bounds the accepted tile sizes and feeds the meta
            // and error texts.
            _sliceContext = (path, width, height);
            SliceTileW.Text = tileW.ToString();
            SliceTileH.Text = tileH.ToString();
            SliceErrText.Text = "";
            UpdateSliceMeta();
            SliceOverlay.IsVisible = true;
            _slicePending = new TaskCompletionSource<(int C, int R)?>();
            // Focus is posted so it lands after the overlay is shown.
            Dispatcher.UIThread.Post(() => { SliceTileW.Focus(); SliceTileW.SelectAll(); });
            return _slicePending.Task;
        }

        /// <summary>The atlas's pixel columns/rows bound the tile size.</summary>
        private bool TryReadSlice(out int tw, out int th) =>
            TryParseIn(SliceTileW, 1, _sliceContext?.Cols ?? 0, out tw)
            & TryParseIn(SliceTileH, 1, _sliceContext?.Rows ?? 0, out th);

        private void UpdateSliceMeta()
        {
            // Shows how many tiles fit: a 128×64 atlas sliced at 16×16 reads 8 × 4.
            SliceMetaText.Text = TryReadSlice(out int tw, out int th) && _sliceContext is { } ctx
                ? Localizer.T("TmSliceMeta", ctx.Cols / tw, ctx.Rows / th) : "";
        }

        private void TryCompleteSlice()
        {
            // Ignored when no slice is pending. Invalid sizes keep the dialog open, and the error
            // names the atlas dimensions.
            if (_sliceContext is not { } ctx) return;
            if (!TryReadSlice(out int tw, out int th))
            {
                SliceErrText.Text = Localizer.T("TmSliceErr", ctx.Cols, ctx.Rows);
                return;
            }
            CompleteSlice((tw, th));
        }

        /// <summary>
        /// A null result means cancel.
        /// </summary>
        private void CompleteSlice((int C, int R)? result)
        {
            SliceOverlay.IsVisible = false;
            TaskCompletionSource<(int C, int R)?>? pending = _slicePending;
            // The fields are cleared before the task is resolved, so code resumed by the result
            // finds no stale slice state.
            _slicePending = null;
            _sliceContext = null;
            pending?.TrySetResult(result);
            MapCanvas.Focus();
        }

        private void BuildTilesetsList()
        {
            // The list is rebuilt from scratch on every change rather than updated in place.
            TilesetsPanel.Children.Clear();
            FontFamily mono = (FontFamily)Application.Current!.Resources["MonoFont"]!;
            for (int i = 0; i < _tilesets.Count; i++)
            {
                Tileset ts = _tilesets[i];
                // Each row's handlers use this per-iteration copy instead of the loop variable.
                int captured = i;
                // A tileset counts as used when any layer of the current map paints with it;
                // without a map, none are used.
                bool used = _map?.Layers.Any(l => l.Tileset == ts) ?? false;
                var label = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock { Text = ts.Name, FontSize = 12.5, FontWeight = FontWeight.SemiBold },
                        new TextBlock
                        {
                            Text = $"{ts.TileWidth}×{ts.TileHeight}px · {ts.Count} {Localizer.T("EdTilesUnit")}",
                            FontFamily = mono, FontSize = 9.5, Foreground = FleckTheme.MutedBrush,
                        },
                    },
                };
                // Only a tileset no layer paints with can be removed.
                Button remove = MiniLayerButton("✕", Localizer.T("TmTilesetRemoveTip"), !used, () => RemoveTileset(captured));
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                row.Children.Add(label);
                Grid.SetColumn(remove, 1);
                row.Children.Add(remove);
                // The selected row is highlighted, and every row except the last gets a bottom
                // divider.
                var border = new Border
                {
                    Padding = new Thickness(10, 7),
                    Background = i == _activeTileset ? (IBrush)Application.Current!.Resources["HalftoneGreen"]! : FleckTheme.PaperBrush,
                    BorderBrush = FleckTheme.InkBrush,
                    BorderThickness = new Thickness(0, 0, 0, i < _tilesets.Count - 1 ? 1 : 0),
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Child = row,
                };
                // Clicking selects the row. The picker follows only when no layer is active,
                // because an active layer keeps it on that layer's tileset.
                border.PointerPressed += (_, e) =>
                {
                    e.Handled = true;
                    _activeTileset = captured;
                    if (_map?.ActiveLayer is null) { Picker.Tileset = _tilesets[captured]; UpdateBrushUi(); }
                    BuildTilesetsList();
                };
                TilesetsPanel.Children.Add(border);
            }
        }

        private void RemoveTileset(int index)
        {
            // Invalid indices are ignored.
            if (index < 0 || index >= _tilesets.Count) return;
            _tilesets.RemoveAt(index);
            // If the selection now falls past the end it moves to the new last entry, or to -1
            // when the list is empty.
            if (_activeTileset >= _tilesets.Count) _activeTileset = _tilesets.Count - 1;
            // With no active layer the picker falls back to CurrentTileset after the removal.
            if (_map?.ActiveLayer is null) Picker.Tileset = CurrentTileset;
            BuildTilesetsList();
            UpdateBrushUi();
        }

        /// <summary>A linked atlas was repainted (sprite editor or project palette): redraw what shows it.</summary>
        private void OnLinkedTilesetChanged(Tileset ts)
        {
            if (Picker.Tileset == ts) Picker.Tileset = ts;
            // The canvas is redrawn only if some layer paints with the changed tileset. The brush
            // and terrain previews are rebuilt regardless.
            if (_map?.Layers.Any(l => l.Tileset == ts) == true) MapCanvas.Refresh();
            UpdateBrushUi();
            BuildTerrainGrid();
        }

        private void SetMetaTexts()
        {
            // Without a map there is nothing to describe; the location line shows the save path,
            // or a not-saved text for a new map.
            if (_map is null) return;
            DocNameText.Text = _map.Name;
            MapNameText.Text = _map.Name;
            DocSizeBadge.Text = $"{_map.PixelWidth} × {_map.PixelHeight} px";
            MapMetaText.Text = _savePath ?? Localizer.T("TmNotSavedYet");
            CornerStamp.Text = $"FLECK STUDIO / TILEMAP EDITOR · {_map.Name.ToUpperInvariant()}";
        }

        // ───────────────────────── PATHS (terrain table) ─────────────────────────

        /// <summary>The tileset whose terrain table the PATHS panel edits.</summary>
        private Tileset? TerrainTileset => _map?.ActiveLayer?.Tileset ?? CurrentTileset;

        /// <summary>
        /// Turns the four direction bits into arrows in north, east, south, west order. North|South
        /// reads "↑↓"; 0 reads as isolated.
        /// </summary>
        private static string MaskLabel(int mask) => mask == 0
            ? Localizer.T("TmMaskIsolated")
            : ((mask & Autotiler.North) != 0 ? "↑" : "") + ((mask & Autotiler.East) != 0 ? "→" : "")
              + ((mask & Autotiler.South) != 0 ? "↓" : "") + ((mask & Autotiler.West) != 0 ? "←" : "");

        /// <summary>
        /// Nearest-neighbour scaling keeps pixel art crisp. An empty tile yields a source-less,
        /// blank image of the same size.
        /// </summary>
        private static Image TileImage(Tileset ts, TileId id, double size)
        {
            var image = new Image { Width = size, Height = size, Stretch = Stretch.Uniform };
            RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.None);
            if (!id.IsEmpty)
            {
                var px = new uint[ts.TileWidth * ts.TileHeight];
                // The tile is composed into a buffer exactly one tile in size, at offset 0,0.
                ts.ComposeTile(id, px, ts.TileWidth, ts.TileHeight, 0, 0);
                image.Source = PixelBitmaps.Write(null, px, ts.TileWidth, ts.TileHeight);
            }
            return image;
        }

        /// <summary>Builds the PATHS panel's 16-mask preview and the terrain dialog's slots.</summary>
        private void BuildTerrainGrid()
        {
            // Builds one small preview and one dialog slot for each 4-bit mask, 0 through 15.
            // Without a terrain tileset both panels stay empty and the buttons are disabled.
            TerrainGridPanel.Children.Clear();
            TerrainSlotsPanel.Children.Clear();
            Tileset? ts = TerrainTileset;
            TerrainOpenButton.IsEnabled = ts is not null;
            TerrainClearButton.IsEnabled = ts?.Terrain is not null;
            if (ts is null) return;
            for (int m = 0; m < 16; m++)
            {
                int mask = m;
                // The terrain table stores raw TileId values per mask. A value of 0 or less means
                // unassigned and is shown empty.
                TileId id = ts.Terrain is { } t && t[m] > 0 ? new TileId((uint)t[m]) : TileId.Empty;
                TerrainGridPanel.Children.Add(new Border
                {
                    Width = 28, Height = 28, Margin = new Thickness(0, 0, 3, 3),
                    BorderThickness = new Thickness(1), BorderBrush = FleckTheme.DividerBrush,
                    Child = TileImage(ts, id, 26),
                });

                // Rotate and flip act only on assigned slots, so they are disabled on empty ones.
                var rotate = new Button { Content = "⟳", Width = 20, Height = 20, Padding = new Thickness(0), FontSize = 10, Focusable = false, IsEnabled = !id.IsEmpty };
                rotate.Classes.Add("fleck");
                ToolTip.SetTip(rotate, Localizer.T("TmSlotRotateTip"));
                // Marking the click handled keeps it from also reaching the slot behind the
                // button, which would reassign the mask.
                rotate.Click += (_, e) => { e.Handled = true; ReorientTerrain(mask, TileOrientation.RotateCw); };
                var flip = new Button { Content = "⇄", Width = 20, Height = 20, Padding = new Thickness(0), FontSize = 10, Focusable = false, IsEnabled = !id.IsEmpty };
                flip.Classes.Add("fleck");
                ToolTip.SetTip(flip, Localizer.T("TmSlotFlipTip"));
                flip.Click += (_, e) => { e.Handled = true; ReorientTerrain(mask, TileOrientation.FlipX); };

                var slot = new Border
                {
                    Margin = new Thickness(3), Padding = new Thickness(4),
                    BorderThickness = new Thickness(1), BorderBrush = FleckTheme.InkBrush,
                    Background = FleckTheme.PaperBrush,
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Child = new StackPanel
                    {
                        Spacing = 3,
                        Children =
                        {
                            new Border { Background = FleckTheme.SurfaceSunkenBrush, Child = TileImage(ts, id, 48) },
                            new TextBlock { Text = MaskLabel(mask), FontSize = 9.5, HorizontalAlignment = HorizontalAlignment.Center },
                            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, HorizontalAlignment = HorizontalAlignment.Center, Children = { rotate, flip } },
                        },
                    },
                };
                // Clicking a slot puts the brush tile (picked in the tileset panel) on that mask.
                slot.PointerPressed += (_, e) => { e.Handled = true; AssignTerrain(mask); };
                TerrainSlotsPanel.Children.Add(slot);
            }
        }

        private void AssignTerrain(int mask)
        {
            // The terrain tileset is the active layer's tileset if there is one, else the current
            // tileset.
            if (TerrainTileset is not { } ts) return;
            // The tile at the brush's top-left cell is used. A tile with index 0 is refused with a
            // message.
            TileId tile = BrushTileAt(0, 0, ts);
            if (tile.Index == 0) { TerrainErrText.Text = Localizer.T("TmTerrainZero"); return; }
            TerrainErrText.Text = "";
            // The 16-entry table is created only on the first assignment.
            ts.Terrain ??= new int[16];
            // Stores the raw value so any orientation carried by the tile is kept. Terrain edits
            // mark the document dirty but add no undo snapshot.
            ts.Terrain[mask] = (int)tile.Raw;
            SetDirty(true);
            BuildTerrainGrid();
            UpdateBrushUi();
        }

        private void ReorientTerrain(int mask, Func<TileId, TileId> op)
        {
            // Acts only on an assigned slot; the op, such as RotateCw or FlipX, turns the stored
            // id into a reoriented one.
            if (TerrainTileset is not { Terrain: { } t } || t[mask] <= 0) return;
            t[mask] = (int)op(new TileId((uint)t[mask])).Raw;
            SetDirty(true);
            BuildTerrainGrid();
            UpdateBrushUi();
        }

        private void ClearTerrain()
        {
            if (TerrainTileset is not { } ts) return;
            // Dropping the whole table empties every slot, and the rebuild then disables the clear
            // button.
            ts.Terrain = null;
            SetDirty(true);
            BuildTerrainGrid();
            UpdateBrushUi();
        }

        private void OpenTerrainDialog()
        {
            // Without a terrain tileset the dialog does not open. Otherwise old errors are cleared
            // and the slots are rebuilt before it is shown.
            if (TerrainTileset is null) return;
            TerrainErrText.Text = "";
            BuildTerrainGrid();
            TerrainOverlay.IsVisible = true;
        }

        private void CloseTerrainDialog()
        {
            TerrainOverlay.IsVisible = false;
            // The brush UI is refreshed on close and focus returns to the canvas so shortcuts work
            // again.
            UpdateBrushUi();
            MapCanvas.Focus();
        }

    }
}
