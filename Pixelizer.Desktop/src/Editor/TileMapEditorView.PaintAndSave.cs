/*
 * Paints tiles, keeps the undo history, saves and exports the map, and routes keyboard shortcuts
 * for a tilemap editor tab. A drag reaches PlotLine, which walks the grid cells between two points
 * and passes each to PlotCell. PlotCell picks an autotile, erase, random, size-brush or stamp path
 * and writes TileIds into the active layer. PushHistory stores map snapshots in a capped list, and
 * Undo and Redo move an index through that list. SetDirty and SaveMapAsync keep the unsaved marker
 * in the window title in step with the save state.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Pixelizer.Core.Tiles;
using Pixelizer.Desktop.I18n;
using Pixelizer.Desktop.Projects;
using Pixelizer.Desktop.Theming;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Desktop.Editor
{
    /// <summary>
    /// A tilemap tab. Owns the open map and an optional path to save to.
    /// </summary>
    public partial class TileMapEditorView : UserControl, IFleckTabView, IUnsavedChangesTab, IProjectDocument
    {
        /// <summary>
        /// Paints or erases the brush footprint, with its top-left at cell x,y of the active layer.
        /// A right-button stroke always erases. The branches are checked in order, so autotile mode
        /// wins over erase, erase over random, and random over the plain brush.
        /// </summary>
        private void PlotCell(int x, int y, bool right)
        {
            TileLayer? layer = _map?.ActiveLayer;
            if (layer is null) return;
            bool erase = _tool == Tool.Erase || right;
            if (AutotileActive)
            {
                // Terrain rules are used only when the tileset has a terrain array with at least
                // one positive entry; otherwise the autotiler works from the picked brush cell.
                // Autotiling ignores stamp width and height and covers a _brushSize square.
                int[]? rules = layer.Tileset.Terrain is { } t && t.Any(v => v > 0) ? t : null;
                for (int oy = 0; oy < _brushSize; oy++)
                    for (int ox = 0; ox < _brushSize; ox++)
                    {
                        if (rules is not null) Autotiler.Paint(layer, x + ox, y + oy, rules, erase);
                        else Autotiler.Paint(layer, x + ox, y + oy, _brushCol, _brushRow, erase);
                    }
                return;
            }
            if (erase)
            {
                // a stamp brush clears its own footprint; the size brush still erases a square
                int span = Math.Max(_brushSize, _brushW), rows = Math.Max(_brushSize, _brushH);
                for (int dy = 0; dy < rows; dy++)
                    for (int dx = 0; dx < span; dx++)
                        layer.Set(x + dx, y + dy, TileId.Empty);
                return;
            }
            if (_randomMode)
            {
                for (int oy = 0; oy < _brushSize; oy++)
                    for (int ox = 0; ox < _brushSize; ox++)
                    {
                        // A new random tile is drawn for each cell, and cells whose draw returns
                        // null are left untouched.
                        if (RandomBrushTile(layer.Tileset) is TileId id)
                            layer.Set(x + ox, y + oy, id);
                    }
                return;
            }
            // Only a single picked cell combined with a size above 1 takes this path; size 1 or a
            // multi-cell stamp falls through to the per-offset placements below.
            if (_brushW == 1 && _brushH == 1 && _brushSize > 1)
            {
                // size brush: a brush×brush patch of the picked cell
                var id = BrushTileAt(0, 0, layer.Tileset);
                for (int oy = 0; oy < _brushSize; oy++)
                    for (int ox = 0; ox < _brushSize; ox++)
                        layer.Set(x + ox, y + oy, id);
                return;
            }
            foreach (var (dx, dy, tile) in BrushPlacements(layer.Tileset))
                layer.Set(x + dx, y + dy, tile);
        }

        /// <summary>The random brush paints a random tile from the picked area, with a random
        /// flip (and a random rotation for square tiles). Null if the chosen cell runs off the
        /// sheet or is the empty first tile.</summary>
        private TileId? RandomBrushTile(Tileset ts)
        {
            // Next(n) returns 0 to n-1, so the cell stays inside the picked rectangle. Example: on
            // an 8-column sheet with the pick at column 2, row 1 and size 3×2, c is 2 to 4 and r
            // is 1 to 2, so c=4, r=2 gives idx 20.
            int c = _brushCol + _rng.Next(_brushW), r = _brushRow + _rng.Next(_brushH);
            int idx = r * ts.Columns + c;
            // Checking c against Columns is needed because idx alone would wrap a too-wide pick
            // into the next row. idx <= 0 rejects the first tile.
            if (c >= ts.Columns || idx <= 0 || idx >= ts.Count) return null;
            return TileId.FromIndex(idx, _rng.Next(2) == 0, _rng.Next(2) == 0,
                ts.TileWidth == ts.TileHeight && _rng.Next(2) == 0);
        }

        /// <summary>Paint every cell on the Bresenham line from <paramref name="x0"/>,<paramref name="y0"/>
        /// to <paramref name="x1"/>,<paramref name="y1"/> (each through <see cref="PlotCell"/>), so a fast
        /// drag leaves a solid stroke instead of isolated points. In autotile mode, each diagonal step
        /// also paints the orthogonal corner cell the line would otherwise cut across — otherwise the
        /// road would trace a staircase instead of forming a continuous diagonal band.</summary>
        private void PlotLine(int x0, int y0, int x1, int y1, bool right)
        {
            // dy is kept negative so that one error term serves both axes. Example: from (0,0) to
            // (3,1), dx=3, dy=-1 and err starts at 2.
            int dx = Math.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1;
            int dy = -Math.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1;
            int err = dx + dy;
            while (true)
            {
                PlotCell(x0, y0, right);
                // The end check runs after painting, so the end cell is included and a zero-length
                // stroke paints exactly one cell.
                if (x0 == x1 && y0 == y1) break;
                int e2 = 2 * err;
                // Tracing (0,0) to (3,1) gives cells (0,0), (1,0), (2,1), (3,1); the move from
                // (1,0) is diagonal, so autotile mode also paints (2,0).
                bool diagX = e2 >= dy, diagY = e2 <= dx;
                if (diagX && diagY && AutotileActive) PlotCell(x0 + sx, y0, right);
                if (diagX) { err += dy; x0 += sx; }
                if (diagY) { err += dx; y0 += sy; }
            }
        }

        /// <summary>
        /// The title changes only when the flag flips, and a trailing bullet marks unsaved edits.
        /// </summary>
        private void SetDirty(bool value)
        {
            if (_dirty == value) return;
            _dirty = value;
            if (_map is not null)
                ShellWindow.SetTitle(this, value ? _map.Name + " ●" : _map.Name);
        }

        private void PushHistory()
        {
            if (_map is null) return;
            // The flag is set before the new snapshot is added, so only pushes after the first
            // mark the map as edited.
            if (_history.Count > 0) SetDirty(true);       // the first push is just the as-opened state
            // After an undo, a new edit drops every snapshot past the current position, so Redo
            // cannot reach them again.
            if (_historyPos < _history.Count - 1)
                _history.RemoveRange(_historyPos + 1, _history.Count - _historyPos - 1);
            _history.Add(_map.Snapshot());
            // At most 48 snapshots are kept. Dropping the oldest shifts the indices down, which is
            // why the position is then reset to the last entry.
            if (_history.Count > 48) _history.RemoveAt(0);
            _historyPos = _history.Count - 1;
        }

        private void Undo()
        {
            // Index 0 is the earliest state still held, so undo stops there.
            if (_map is null || _historyPos <= 0) return;
            _historyPos--;
            RestoreSnapshot();
        }

        private void Redo()
        {
            if (_map is null || _historyPos >= _history.Count - 1) return;
            _historyPos++;
            RestoreSnapshot();
        }

        /// <summary>
        /// Has no null check of its own and relies on Undo and Redo checking _map first. The active
        /// layer is re-applied before the list is rebuilt so the list reflects the restored layers.
        /// The dirty flag is left unchanged.
        /// </summary>
        private void RestoreSnapshot()
        {
            _map.Restore(_history[_historyPos]);
            SetActiveLayer(_map.ActiveLayerIndex);
            BuildLayersList();
            MapCanvas.Refresh();
        }

        /// <summary>Save the map, asking for a path when none is set yet or for Save As.</summary>
        private async Task SaveMapAsync(bool saveAs = false)
        {
            if (_map is null) return;
            TopLevel? top = TopLevel.GetTopLevel(this);
            if (top is null) return;

            string? path = _savePath;
            if (saveAs || path is null)
            {
                IStorageProvider sp = top.StorageProvider;
                // The project folder is suggested only when this tab's ProjectId matches the
                // currently open project.
                string? projDir = ProjectId is { } pid && ProjectManager.Current is { } proj && proj.Id == pid
                    ? proj.Dir : null;
                IStorageFolder? suggest = projDir is not null ? await sp.TryGetFolderFromPathAsync(projDir) : null;
                IStorageFile? file = await sp.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = Localizer.T("TmSaveTitle"),
                    SuggestedFileName = _map.Name + ".fleckmap",
                    SuggestedStartLocation = suggest,
                    DefaultExtension = "fleckmap",
                    FileTypeChoices = new[]
                    {
                        new FilePickerFileType("Fleck tilemap") { Patterns = new[] { "*.fleckmap" } },
                    },
                });
                string? picked = file?.TryGetLocalPath();
                // A cancelled picker, or a file with no local path, ends the save with nothing
                // written.
                if (picked is null) return;
                path = picked;
                // The map takes the picked file name, so the title and recent-file records below
                // use it.
                _map.Name = Path.GetFileNameWithoutExtension(picked);
            }
            // If Save throws, _savePath and the dirty flag keep their old values. If recording the
            // thumbnail throws, the file is already written but an error is still shown.
            try
            {
                FleckTileMap.Save(path, _map);
                _savePath = path;
                // The flag is set directly because the title is rewritten explicitly two lines
                // below.
                _dirty = false;
                SetMetaTexts();
                ShellWindow.SetTitle(this, _map.Name);
                StatusOk(Localizer.T("TmSaved", Path.GetFileName(path)));
                var comp = MapCanvas.CompositePixels;
                // Thumbnails are recorded only when the canvas has composite pixels, and the image
                // is disposed after both records use it.
                if (comp is not null)
                    using (Image<Rgba32> thumb = ToImage(comp, _map.PixelWidth, _map.PixelHeight))
                    {
                        RecentProjects.Record(path, "tilemap", thumb, _map.Name);
                        ProjectManager.NoteFileSaved(ProjectId, path, "tilemap", _map.Name, thumb);
                    }
            }
            catch (Exception ex)
            {
                ShowError(Localizer.T("TmSaveFailed", ex.Message));
            }
        }

        private async Task ExportPng()
        {
            if (_map is null) return;
            uint[]? pixels = MapCanvas.CompositePixels;
            if (pixels is null) return;
            TopLevel? top = TopLevel.GetTopLevel(this);
            if (top is null) return;
            using Image<Rgba32> image = ToImage(pixels, _map.PixelWidth, _map.PixelHeight);
            IStorageFile? file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = Localizer.T("RoomExportTitle"),
                SuggestedFileName = _map.Name + ".png",
                FileTypeChoices = new[] { FilePickerFileTypes.ImagePng },
            });
            if (file is null) return;
            await using (Stream stream = await file.OpenWriteAsync())
                image.Save(stream, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
            StatusOk(Localizer.T("RoomExported"));
        }

        /// <summary>
        /// Expects row-major pixels with at least width×height entries. Each uint is used unchanged
        /// as the Rgba32 packed value, so the buffer must already use that channel layout.
        /// </summary>
        internal static Image<Rgba32> ToImage(uint[] pixels, int width, int height)
        {
            var image = new Image<Rgba32>(width, height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    image[x, y] = new Rgba32 { PackedValue = pixels[y * width + x] };
            return image;
        }

        private void StatusOk(string message)
        {
            StatusText.Foreground = FleckTheme.AccentDeepBrush;
            StatusText.Text = message;
        }

        private void ShowError(string message)
        {
            StatusText.Foreground = FleckTheme.DangerBrush;
            StatusText.Text = message;
        }

        private void OnEditorKeyDown(object? sender, KeyEventArgs e)
        {
            // An open overlay takes every key, so Enter and Escape act on the dialog and no
            // shortcut reaches the canvas.
            if (NewMapOverlay.IsVisible)
            {
                if (e.Key == Key.Enter) { TryCreateMapFromDialog(); e.Handled = true; }
                else if (e.Key == Key.Escape) { NewMapOverlay.IsVisible = false; e.Handled = true; }
                return;
            }
            if (SliceOverlay.IsVisible)
            {
                if (e.Key == Key.Enter) { TryCompleteSlice(); e.Handled = true; }
                else if (e.Key == Key.Escape) { CompleteSlice(null); e.Handled = true; }
                return;
            }
            if (TerrainOverlay.IsVisible)
            {
                if (e.Key is Key.Enter or Key.Escape) { CloseTerrainDialog(); e.Handled = true; }
                return;
            }
            if (e.Source is TextBox) return;   // typing a map name/size, not a shortcut

            // Pan mode stays on while Space is held and is cleared in OnEditorKeyUp.
            if (e.Key == Key.Space) { MapCanvas.SpacePan = true; e.Handled = true; return; }

            // With Ctrl held, any key not listed here returns early, so Ctrl+X, for example, never
            // flips a tile.
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                switch (e.Key)
                {
                    case Key.Z:
                        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) Redo();
                        else Undo();
                        e.Handled = true; return;
                    // Ctrl+Y redoes, while plain Y below flips vertically.
                    case Key.Y: Redo(); e.Handled = true; return;
                    case Key.S:
                        // The save task is not awaited; file errors are caught and shown inside
                        // SaveMapAsync.
                        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) _ = SaveMapAsync(saveAs: true);
                        else _ = SaveMapAsync();
                        e.Handled = true; return;
                }
                return;
            }
            switch (e.Key)
            {
                case Key.Add: case Key.OemPlus: MapCanvas.ZoomIn(); e.Handled = true; return;
                case Key.Subtract: case Key.OemMinus: MapCanvas.ZoomOut(); e.Handled = true; return;
                case Key.D0: MapCanvas.FitToView(); e.Handled = true; return;
                case Key.X: ApplyOrientation(TileOrientation.FlipX); e.Handled = true; return;
                case Key.Y: ApplyOrientation(TileOrientation.FlipY); e.Handled = true; return;
                case Key.R: ApplyOrientation(TileOrientation.RotateCw); e.Handled = true; return;
                case Key.T: ToggleAutotile(); e.Handled = true; return;
                case Key.H: ToggleGrid(); e.Handled = true; return;
                case Key.V: ToggleRandom(); e.Handled = true; return;
                case Key.OemCloseBrackets: SetBrushSize(_brushSize + 1); e.Handled = true; return;
                case Key.OemOpenBrackets: SetBrushSize(_brushSize - 1); e.Handled = true; return;
            }
            // Tool keys are checked only when no shortcut above matched.
            foreach (var (tool, _, key, _) in ToolDefs)
                if (e.Key == key) { SetTool(tool); e.Handled = true; return; }
        }

        private void OnEditorKeyUp(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space) MapCanvas.SpacePan = false;
        }
    }
}
