/*
 * Loads a GameMaker room, either from a room .yy file or from a project .yyp, and shows its tile
 * map on a canvas alongside a tileset picker, tool rail, layer list and room selector. Each open
 * route ends in LoadRoom, which fills the header texts, resets undo history to a single snapshot
 * of the loaded map, selects layer 0 and fits the view. Opening a room file works out its project
 * from the folder layout, while opening a project loads its first room. The project context
 * (_projectYypPath, _projectRooms) drives the room selector and new-room creation. Errors from
 * open, add-layer and create are caught and shown through ShowError.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Pixelizer.Core.Tiles;
using Pixelizer.Core.Tiles.GameMaker;
using Pixelizer.Desktop.I18n;
using Pixelizer.Desktop.Theming;

namespace Pixelizer.Desktop.Editor;

public partial class RoomEditorView : UserControl, IFleckTabView
{
    private GameMakerRoom? _room;                 // null until one is opened
    /// <summary>
    /// Stays in step with _room: both are null until LoadRoom runs, which is why handlers test them
    /// first.
    /// </summary>
    private TileMap? _map;                        // convenience = _room?.Map
    private Tool _tool;

    // current brush = a rectangle of tileset tiles (picker selection)
    private int _brushCol, _brushRow;
    /// <summary>
    /// Brush size in tiles, counted from the picker origin (_brushCol, _brushRow); 1×1 paints a
    /// single tile.
    /// </summary>
    private int _brushW = 1, _brushH = 1;
    private bool _brushFlip, _brushMirror, _brushRotate;
    private bool _autotile;

    /// <summary>
    /// The autotile toggle counts only when the brush is exactly Autotiler.BlockSize tiles square,
    /// so any other selection keeps the flag set but leaves it inactive.
    /// </summary>
    private bool AutotileActive => _autotile && _brushW == Autotiler.BlockSize && _brushH == Autotiler.BlockSize;
    private bool _showGrid = true;

    // gesture
    private bool _stroking;
    private (int x, int y) _lastCell;

    // undo/redo (whole-map snapshots)
    private readonly List<TileMapSnapshot> _history = new();
    /// <summary>
    /// -1 means no snapshot yet; each reset sets it back to -1 and then pushes the current map as
    /// the new base.
    /// </summary>
    private int _historyPos = -1;

    // toolbar buttons (for active-state styling)
    private readonly List<(Button Btn, Tool T)> _toolButtons = new();

    // project context (set when a room is opened via a .yyp)
    private string? _projectYypPath;
    /// <summary>
    /// Starts empty rather than null, so the selector handler's bounds check rejects every index
    /// before a project is open.
    /// </summary>
    private IReadOnlyList<GameMakerRoomRef> _projectRooms = Array.Empty<GameMakerRoomRef>();
    /// <summary>
    /// Raised while PopulateRoomSelector rewrites items and selection, so the resulting
    /// SelectionChanged events don't reload a room.
    /// </summary>
    private bool _suppressRoomSelect;
    private readonly ExportScaleDialog _exportScale = new();

    /// <summary>
    /// Chains with null, so the view opens in its empty state.
    /// </summary>
    public RoomEditorView() : this(null) { }

    public RoomEditorView(GameMakerRoom? room)
    {
        // Must run before the lines below, because they all reach named controls created here.
        InitializeComponent();
        FleckAssets.ApplyNoise(NoiseOverlay, MapCanvas);
        RootPanel.Children.Add(_exportScale);
        BuildToolRail();
        UpdateToolUi();

        MapCanvas.CellPressed += OnCellPressed;
        MapCanvas.CellDragged += OnCellDragged;
        MapCanvas.CellReleased += OnCellReleased;
        MapCanvas.CellHover += OnCellHover;
        MapCanvas.ViewChanged += UpdateZoomUi;
        Picker.RegionSelected += OnRegionSelected;

        OpenButton.Click += async (_, _) => await OpenAsync();
        OpenBigButton.Click += async (_, _) => await OpenAsync();
        NewRoomButton.Click += (_, _) => CreateNewRoom();
        AddLayerButton.Click += async (_, _) => await AddLayerAsync();
        UndoButton.Click += (_, _) => Undo();
        RedoButton.Click += (_, _) => Redo();
        SaveButton.Click += (_, _) => SaveRoom();
        ExportButton.Click += async (_, _) => await ExportPng();
        // A ref to the field lets one helper flip any of the three brush flags and style its
        // matching button.
        FlipXBtn.Click += (_, _) => ToggleFlip(ref _brushFlip, FlipXBtn);
        FlipYBtn.Click += (_, _) => ToggleFlip(ref _brushMirror, FlipYBtn);
        RotateBtn.Click += (_, _) => ToggleFlip(ref _brushRotate, RotateBtn);
        AutotileBtn.Click += (_, _) => ToggleAutotile();
        GridToggleBtn.Click += (_, _) => ToggleGrid();
        RoomSelector.SelectionChanged += OnRoomSelectorChanged;
        KeyDown += OnEditorKeyDown;
        KeyUp += OnEditorKeyUp;
        WindowPan.Install(RootPanel, MapCanvas);

        // the toolbar toggle/action buttons must not take keyboard focus
        foreach (var b in new[] { FlipXBtn, FlipYBtn, RotateBtn, AutotileBtn, GridToggleBtn,
                                  OpenButton, NewRoomButton, AddLayerButton })
            b.Focusable = false;

        if (room is not null) LoadRoom(room);
        else ShowEmptyState(true);   // NOT LoadRoom(null) — that would read like a failure
    }

    // IFleckTabView
    public void OnTabActivated() => MapCanvas.Focus();

    /// <summary>
    /// Reused by every open route, so it wipes whatever state belonged to the previous room,
    /// including undo history.
    /// </summary>
    private void LoadRoom(GameMakerRoom room)
    {
        _room = room;
        _map = room.Map;
        ShowEmptyState(false);
        DocNameText.Text = _map.Name;
        RoomNameText.Text = _map.Name;
        DocSizeBadge.Text = $"{_map.PixelWidth} × {_map.PixelHeight} px";
        RoomPathText.Text = room.RoomPath;
        CornerStamp.Text = $"FLECK STUDIO / ROOM EDITOR · {_map.Name.ToUpperInvariant()}";
        ShellWindow.SetTitle(this, _map.Name);

        // non-fatal load warnings (e.g. a layer whose tileset couldn't be found)
        if (room.Warnings.Count > 0)
        {
            // Warnings are joined one per line; an empty list hides the box so warnings from a
            // previous room don't linger.
            WarnBox.IsVisible = true;
            WarnText.Text = string.Join("\n", room.Warnings);
        }
        else WarnBox.IsVisible = false;

        MapCanvas.Map = _map;
        _map.ActiveLayerIndex = 0;     // explicit: never trust post-load selection state
        // Old snapshots belong to the previous map, so history restarts with the freshly loaded
        // map as its only entry.
        _history.Clear(); _historyPos = -1;
        PushHistory();
        SetActiveLayer(0);
        BuildLayersList();
        MapCanvas.FitToView();
        UpdateZoomUi();
        // Clears the status text when the room has tile layers; otherwise shows the localized
        // no-layers notice.
        StatusText.Text = _map.Layers.Count > 0 ? "" : Localizer.T("RoomNoTileLayers");
    }

    private void ShowEmptyState(bool empty)
    {
        EmptyState.IsVisible = empty;
        MapCanvas.IsVisible = !empty;
    }

    // ---------------- open ----------------

    private async Task OpenAsync()
    {
        // With no TopLevel (view not attached to a window) there is no storage provider, so
        // nothing happens.
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open GameMaker project or room",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("GameMaker project / room") { Patterns = new[] { "*.yyp", "*.yy" } },
                new FilePickerFileType("GameMaker project (.yyp)") { Patterns = new[] { "*.yyp" } },
                new FilePickerFileType("GameMaker room (.yy)") { Patterns = new[] { "*.yy" } },
            }
        });
        // A cancelled picker yields an empty list, and TryGetLocalPath may give null; either case
        // ends the open quietly.
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (path is null) return;
        try
        {
            // Case-insensitive, so "Game.YYP" opens as a project; every other path is treated as a
            // room file.
            if (path.EndsWith(".yyp", StringComparison.OrdinalIgnoreCase))
                LoadProject(path);            // opened the project → first room, room picker
            else OpenRoomFile(path);
        }
        catch (Exception e) { ShowError(Localizer.T("RoomOpenFailed", e.Message)); }
    }

    /// <summary>Opens a project (.yyp) or a room (.yy) by extension, mirroring OpenAsync.</summary>
    public void OpenPath(string path)
    {
        // Same dispatch and error reporting as OpenAsync, for callers that already hold a path.
        try
        {
            if (path.EndsWith(".yyp", StringComparison.OrdinalIgnoreCase))
                LoadProject(path);
            else OpenRoomFile(path);
        }
        catch (Exception e) { ShowError(Localizer.T("RoomOpenFailed", e.Message)); }
    }

    private void OpenRoomFile(string roomYyPath)   // a room .yy — project-less
    {
        var room = GameMakerRoom.Load(roomYyPath);
        LoadRoom(room);
        // project context from the room path: <project>/rooms/<name>/<name>.yy
        var projectDir = Directory.GetParent(
            Path.GetDirectoryName(roomYyPath)!)?.Parent?.FullName;
        var yyp = projectDir is not null ? GameMakerProject.FindProjectFile(projectDir) : null;
        _projectYypPath = yyp;
        // New rooms need a project file to register in, so the button follows whether one was
        // found.
        NewRoomButton.IsEnabled = yyp is not null;
        if (yyp is not null) PopulateRoomSelector(GameMakerProject.ListRooms(yyp), roomYyPath);
        else RoomSelector.IsVisible = false;
    }

    private void LoadProject(string yypPath, string? initialRoom = null)
    {
        var rooms = GameMakerProject.ListRooms(yypPath);
        // A project with no rooms shows an error and leaves the current room and project context
        // unchanged.
        if (rooms.Count == 0) { ShowError(Localizer.T("RoomNoRooms")); return; }
        _projectYypPath = yypPath;
        NewRoomButton.IsEnabled = true;
        var first = initialRoom ?? rooms[0].YyPath;
        LoadRoom(GameMakerRoom.Load(first));
        // Runs after LoadRoom, so the selector only switches over once the room has loaded without
        // throwing.
        PopulateRoomSelector(rooms, first);
    }

    private void PopulateRoomSelector(IReadOnlyList<GameMakerRoomRef> rooms, string activePath)
    {
        _projectRooms = rooms;
        _suppressRoomSelect = true;
        RoomSelector.ItemsSource = rooms.Select(r => r.Name).ToList();
        // Paths are compared case-insensitively; with no match the selector falls back to the
        // first entry.
        var i = rooms.ToList().FindIndex(r =>
            string.Equals(r.YyPath, activePath, StringComparison.OrdinalIgnoreCase));
        RoomSelector.SelectedIndex = i >= 0 ? i : 0;
        // With one room there is nothing to switch to, so the selector is hidden.
        RoomSelector.IsVisible = rooms.Count > 1;
        _suppressRoomSelect = false;
    }

    private void OnRoomSelectorChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressRoomSelect) return;
        // Guards against -1 after the items are cleared and against a list that no longer matches
        // _projectRooms.
        if (RoomSelector.SelectedIndex < 0 || RoomSelector.SelectedIndex >= _projectRooms.Count) return;
        try { LoadRoom(GameMakerRoom.Load(_projectRooms[RoomSelector.SelectedIndex].YyPath)); }
        catch (Exception ex) { ShowError(Localizer.T("RoomOpenRoomFailed", ex.Message)); }
    }

    private async Task AddLayerAsync()
    {
        if (_room is null) return;
        try
        {
            // When an existing layer can lend its tileset, no file dialog is needed.
            if (_room.CanAddLayerWithExistingTileset) _room.AddTileLayer("Tiles");
            else
            {
                // no existing layer to borrow a tileset from → explicit pick
                var top = TopLevel.GetTopLevel(this);
                if (top is null) return;
                var pick = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = Localizer.T("RoomPickTileset"),
                    AllowMultiple = false,
                    FileTypeFilter = new[] { new FilePickerFileType("GameMaker tileset (.yy)") { Patterns = new[] { "*.yy" } } }
                });
                var ts = pick.FirstOrDefault()?.TryGetLocalPath();
                // Cancelling the tileset pick returns without adding a layer.
                if (ts is null) return;
                _room.AddTileLayer("Tiles", ts);
            }
            // A room shown with no layers is lifted out of the empty state once a layer exists.
            ShowEmptyState(false);
            SetActiveLayer(0);
            BuildLayersList();
            MapCanvas.Refresh();
            // History restarts from the map with its new layer, so undo never steps back past the
            // addition.
            _history.Clear(); _historyPos = -1; PushHistory();
            StatusText.Foreground = FleckTheme.AccentDeepBrush;
            StatusText.Text = Localizer.T("RoomLayerAdded");
        }
        catch (Exception ex) { ShowError(Localizer.T("RoomAddLayerFailed", ex.Message)); }
    }

    private void CreateNewRoom()
    {
        // New rooms are written into a project, so a room opened without a .yyp can't create one.
        if (_projectYypPath is null) { ShowError(Localizer.T("RoomNewNeedsProject")); return; }
        try
        {
            var tilesets = GameMakerProject.ListTilesets(_projectYypPath);
            if (tilesets.Count == 0) { ShowError(Localizer.T("RoomNoTilesets")); return; }
            // Prefers the tileset of the active layer, so the new room starts with the tileset
            // already in use.
            var preferred = _map?.ActiveLayer?.Tileset.Name;
            var ts = tilesets.FirstOrDefault(t => t.Name == preferred) ?? tilesets[0];
            var existing = GameMakerProject.ListRooms(_projectYypPath)
                                           .Select(r => r.Name)
                                           .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Takes the first free name: with room_1 and room_2 taken, the loop tries both and
            // settles on room_3; the set ignores case, so Room_1 also counts as taken.
            int n = 1;
            string name;
            do { name = $"room_{n++}"; } while (existing.Contains(name));
            var newPath = GameMakerProject.CreateRoom(_projectYypPath, name, ts.YyPath);
            LoadRoom(GameMakerRoom.Load(newPath));          // LoadRoom auto-fits the view
            // The project is re-listed so the selector includes the room just created and marks it
            // active.
            PopulateRoomSelector(GameMakerProject.ListRooms(_projectYypPath), newPath);
            StatusText.Foreground = FleckTheme.AccentDeepBrush;
            StatusText.Text = Localizer.T("RoomCreated", name);
        }
        catch (Exception e) { ShowError(Localizer.T("RoomCreateFailed", e.Message)); }
    }
}
