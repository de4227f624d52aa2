using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Pixelizer.Ai;
using Pixelizer.Core.Tiles;
using Pixelizer.Desktop.Projects;

namespace Pixelizer.Desktop.Editor;

/// <summary>
/// Tileset-aware map editor: add/remove/slice tilesets, paint grid tiles with per-cell
/// flip/mirror/rotate, edit several tile layers per map.
/// </summary>
public partial class TileMapEditorView : UserControl, IFleckTabView, IUnsavedChangesTab, IProjectDocument
{
    private TileMap? _map;
    private string? _savePath;
    public string? ProjectId { get; set; }
    string? IProjectDocument.SavePath => _savePath;

    void IProjectDocument.ApplyProjectPalette(FleckPalette palette, FleckPalette? from)
    {
        // With no map or no tilesets there is nothing to recolour, and the tab is not marked
        // dirty.
        if (_map == null || _tilesets.Count == 0) return;
        var mapper = new PaletteRecolor.Mapper(palette, from);
        foreach (var ts in _tilesets)
        {
            // Recolours the atlas of every loaded tileset, not only the one on the active layer,
            // so every layer picks up the project palette.
            mapper.Apply(ts.Atlas);
            // Each recoloured tileset has to be propagated to what links to it; without this the
            // canvas keeps the old colours.
            OnLinkedTilesetChanged(ts);
        }
        SetDirty(true);
    }

    void IProjectDocument.ReloadFromDisk()
    {
        if (_savePath is { } path) OpenPath(path);
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        ProjectManager.Track(this);
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        ProjectManager.Untrack(this);
    }

    SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>? IProjectDocument.RenderThumbnail()
    {
        // Returns null until the canvas has produced composite pixels, so callers must handle a
        // missing thumbnail.
        if (_map == null || MapCanvas.CompositePixels is not { } px) return null;
        return ToImage(px, _map.PixelWidth, _map.PixelHeight);
    }
    private Tool _tool = Tool.Stamp;
    private int _brushCol, _brushRow;
    private bool _brushFlip, _brushMirror, _brushRotate;
    private bool _autotile, _randomMode;  // MC "Auto" + random variation
    private bool _stroking;
    /// <summary>
    /// (-1, -1) means no cell has been painted yet in the current stroke.
    /// </summary>
    private (int Col, int Row) _lastCell = (-1, -1);
    private TaskCompletionSource<(int C, int R)?>? _slicePending;
    private (string Path, int Cols, int Rows)? _sliceContext;

    /// <summary>Tileset of the active layer, or else the tileset selected in the list (if any).</summary>
    private Tileset? CurrentTileset
    {
        get
        {
            var ts = _map?.ActiveLayer?.Tileset;
            if (ts == null)
            {
                // Guards the list index, since no list selection is held as a negative index and
                // the list can shrink.
                if (_activeTileset < 0 || _activeTileset >= _tilesets.Count) return null;
                ts = _tilesets[_activeTileset];
            }
            return ts;
        }
    }

    /// <summary>Terrain config of the active tileset (if any) — for the paint gate + MC autotile preview.</summary>
    private int[]? ActiveTerrain
    {
        get
        {
            var t = _map?.ActiveLayer?.Tileset.Terrain;
            // A terrain array of only zeros or negatives counts as unconfigured, so the paint gate
            // and autotile preview treat it as null.
            return t != null && t.Any(v => v > 0) ? t : null;
        }
    }

    /// <summary>"Auto" only does anything on cells with surroundings — i.e. a configured tileset (Minecraft or
    /// Syrup 47) or a 4×4 4-bit brush. On a bare tile there's nothing to match, so the brush is used as-is.</summary>
    private bool AutotileActive => _autotile && (ActiveTerrain != null || (_brushW == Autotiler.BlockSize && _brushH == Autotiler.BlockSize));

    private bool _dirty;
    bool IUnsavedChangesTab.HasUnsavedChanges => _dirty;
    Task IUnsavedChangesTab.SaveAsync() => SaveMapAsync(saveAs: false);
}
