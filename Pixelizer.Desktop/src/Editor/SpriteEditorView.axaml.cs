using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Pixelizer.Ai;
using Pixelizer.Core;
using Pixelizer.Core.Tiles;

namespace Pixelizer.Desktop.Editor;

/// <summary>Full pixel-art sprite editor (frames, tools, onion-skin playback, layers).</summary>
public partial class SpriteEditorView : UserControl, IFleckTabView, IUnsavedChangesTab, Pixelizer.Desktop.Projects.IProjectDocument
{
    // ---- Document / palette ----
    private readonly PixelDocument _doc;
    private string _docName;
    private string _saveFolder;   // where this sprite lives on disk
    private string _savePath;     // Save target; null = never saved
    // Visual identity for the editor UI.
    private string _palName;
    private string _palSubtitle;
    private bool _palDirty;
    private int _palSelected;
    private bool _minimapOpen;
    // Layer drag-and-drop reorder (LayersPanel); _dragMarker is the shared insertion line.
    private bool _isDraggingLayer;
    private Point _dragStartPoint;
    private Border? _dragMarker;
    // ---- Pixel tools ----
    private Tool _tool = Tool.Pencil;
    private uint _color = 0x1B1619, _color2 = PaletteScreen.DefaultSecondary;   // top pen + alt pen
    /// <summary>
    /// Starts at 0, so the alt pen erases to transparent until an alpha is chosen for it.
    /// </summary>
    private byte _alpha2 = 0;  // alt-pen alpha; 0 makes the alt pen draw transparent
    private bool _alphaSuppress;
    private BrushShape _brushShape = BrushShape.Round;
    private bool _pixelPerfect, _mirror, _showGrid;
    // In-progress shapes / strokes (held preview until release)
    private bool _stroking;
    private uint _strokeColor;
    private (int X, int Y) _lastCell, _anchor;
    private PixelLayer? _layerBackup;     // pre-stroke pixels
    /// <summary>
    /// Base copy taken before a shape starts; pixel-perfect erase is worked out against this
    /// instead of the partly drawn layer.
    /// </summary>
    private PixelLayer? _strokeBackup;    // pre-shape base for pixel-perfect erase
    private PixelLayer? _ditherLayer;     // the dither stroke is drawn into this temp layer
    private PixelLayer? _ditherBackup;    // pristine pre-dither copy
    private PixelLayer? _moveBase;
    private uint[]? _moveBuffer;
    private PixelRect _moveRegion;
    private (int X, int Y) _moveStart;
    private bool _rotatePending, _rotating;
    private Point _rotatePressView;
    private Point _rotateMenuPos;
    private PixelRect _rotateRegion;
    private (double X, double Y) _rotateCenter;
    private double _rotateStartAngle, _rotateLastAngle;
    private PixelLayer? _rotateBase;
    private uint[]? _rotateBuffer;
    private (int X, int Y)? _textAnchor;
    // ---- Tiles (see Pixelizer.Core.Tiles) ----
    private int _tileW, _tileH;            // tile dims; 0 = image mode (no grouping)
    private int _selTileCol, _selTileRow;  // the selected tile
    private Tileset? _tileset;             // unique-tile table + m×n repeat map (derived)
    // ---- Color picker panel ----
    private double _inlineH, _inlineS = 1, _inlineV = 1;        // last-set HSV
    /// <summary>
    /// Set while code updates the picker fields, so the TextChanged handlers that follow do not
    /// feed the value back in.
    /// </summary>
    private bool _inlineSuppress;                                // guard against TextChanged feedback loops
    private const double InlineSvSize = 188, InlineHueHeight = 188;
    // ---- playback (instance + statics that survive cross-sprite tab switches) ----
    private bool _dirty;
    private bool _playing;
    /// <summary>
    /// Static so the onion-skin setting stays the same when switching between sprite tabs.
    /// </summary>
    private static bool _onionOn;
    private AnimTag? _playTag;
    private bool _pingPongBack;
    private int _playedCycles;
    /// <summary>
    /// Holds a whole frame, including its timing, so a pasted frame keeps its duration.
    /// </summary>
    private PixelFrame? _frameClipboard;   // copy/paste frame (keeps timing)
    // Frames-strip drag-and-drop reorder
    private bool _isDraggingFrame;
    private Point _frameDragStart;
    /// <summary>
    /// Horizontal spacing of one cell in the frames strip, used for reorder by drag and drop.
    /// </summary>
    private const double CellPitch = 52;
    // Icon glyphs in a 12-unit design space.
    private const string IconPlay = "M2.5,1 L10.5,6 L2.5,11 Z";
    private const string IconPause = "M2.5,1 H5 V11 H2.5 Z M7,1 H9.5 V11 H7 Z";
    private const string IconPrev = "M1.5,1 H3 V11 H1.5 Z M10.5,1 L4,6 L10.5,11 Z";
    private const string IconNext = "M10.5,1 H9 V11 H10.5 Z M1.5,1 L8,6 L1.5,11 Z";
    private const string IconRewind = "M1.5,1 H3 V11 H1.5 Z M10.5,1 L6,6 L10.5,11 Z M6.5,1 L6.5,11 L4,6 Z";
    private const string IconAdd = "M6,1.5 V10.5 M1.5,6 H10.5";
    private const string IconDuplicate = "M4,1.5 H10.5 V8 M1.5,4 H8 V10.5 H1.5 Z";  // offset back square + front square
    private const string IconDelete = "M2,2 L10,10 M10,2 L2,10";                     // simple X
    // Onion "paper sheets" (offset squares) — outline only.
    private const string IconOnion = "M1.5,3 H6.5 V9 H1.5 Z M4,2 H9 V8 M6.5,1 H10.5 V7";
    // Tint droplet (teardrop: pointed apex on top, round bulb below).
    private const string IconTint = "M6,1.5 C6,1.5 2.5,5.6 2.5,7.6 A3.5,3.5 0 0,0 9.5,7.6 C9.5,5.6 6,1.5 6,1.5 Z";
    // Loop toggle: a three-quarter circle capped by an arrowhead — the "repeat / loop playback" glyph.
    private const string IconWrap = "M9.9,5.2 A4,4 0 1,0 9.4,8.8 M9.9,5.2 L7.7,5.8 M9.9,5.2 L10.8,7.3";
    private const string IconGhostPast = "M5,1.5 L1,5.5 L5,9.5 Z";   // prev-frame thumbnail nub
    private const string IconGhostFuture = "M1,1.5 L5,5.5 L1,9.5 Z"; // next-frame thumbnail nub
    private const string IconCopy = "M1.5,1.5 H7 V7 H1.5 Z M4,9 V10.5 H10.5 V4 H9"; // duplicate-style back+front
    private const string IconPaste = "M4.5,1.5 H7.5 V3 H4.5 Z M3,2.5 H1.5 V10.5 H10.5 V2.5 H9"; // clipboard (tab on top)
    private const string IconHold = "M1.5,1.5 H10.5 V10.5 H1.5 Z M4.75,4 V8 M7.25,4 V8"; // micro timeline bar w/ two tick marks
    private const string IconTag = "M1.5,2.5 H7.5 L10.5,6 L7.5,9.5 H1.5 Z"; // pentagon tag
    // U-turn arrow (reverse): runs right, turns back below, arrowhead pointing left on the top run.
    private const string IconReverse = "M2,3.5 H8 A2.5,2.5 0 0,1 8,8.5 H2 M2,3.5 L4,1.8 M2,3.5 L4,5.2";

    private static Action<object>? s_deferredCallback;

    /// <summary>
    /// The unsaved-changes guard reads the document dirty flag directly, so every edit path has to
    /// set _dirty for a prompt to appear.
    /// </summary>
    bool IUnsavedChangesTab.HasUnsavedChanges => _dirty;

    /// <summary>
    /// Saves through the normal save path, passing false for its flag.
    /// </summary>
    Task IUnsavedChangesTab.SaveAsync() => SaveDocument(false);

    /// <summary>True when tile dims are set (tileset mode).</summary>
    private bool IsTileset => _tileW > 0 && _tileH > 0;

    /// <summary>
    /// Number of tile columns, rounded up so a partial tile at the right edge still counts.
    /// Example: width 20 with 8-wide tiles gives (20+7)/8 = 3. Only meaningful when IsTileset
    /// holds; with _tileW at 0 this divides by zero.
    /// </summary>
    private int TileCols => (_doc.Width + _tileW - 1) / _tileW;

    /// <summary>
    /// Number of tile rows, rounded up the same way. Example: height 17 with 16-high tiles gives
    /// (17+15)/16 = 2. Needs _tileH above 0.
    /// </summary>
    private int TileRows => (_doc.Height + _tileH - 1) / _tileH;

    /// <summary>Top pen colour with its alpha.</summary>
    private uint DrawColor => (_color & 0xFFFFFF) | ((uint)_alpha << 24);

    /// <summary>Alt pen colour with its alpha; fully transparent when the alt alpha is 0.</summary>
    private uint DrawColor2 => _alpha2 != 0 ? (_color2 & 0xFFFFFF) | ((uint)_alpha2 << 24) : 0u;

    /// <summary>
    /// Picks the pen colour for the button that started the stroke: true selects the alt pen, false
    /// the top pen.
    /// </summary>
    private uint DrawColorFor(bool right) => right ? DrawColor2 : DrawColor;

    /// <summary>The focused pen's colour.</summary>
    private uint ActiveColor
    {
        // Returns the stored RGB value without folding in alpha; DrawColor and DrawColor2 add the
        // alpha when painting.
        get => _rightActive ? _color2 : _color;
        set
        {
            // Writes go only to the focused pen, leaving the other pen's colour unchanged.
            if (_rightActive) { _color2 = value; return; }
            _color = value;
        }
    }

    /// <summary>The focused pen's alpha.</summary>
    private byte ActiveAlpha
    {
        get => _rightActive ? _alpha2 : _alpha;
        set
        {
            // Same routing as ActiveColor. Setting the alt alpha to 0 makes DrawColor2 fully
            // transparent regardless of _color2.
            if (_rightActive) { _alpha2 = value; return; }
            _alpha = value;
        }
    }

    /// <summary>Name of this sprite document.</summary>
    public string? DocName => _docName;

    public string? ProjectId { get; set; }

    string? Pixelizer.Desktop.Projects.IProjectDocument.SavePath => _savePath;

    /// <summary>
    /// Recolours the canvas with the project palette and marks the document dirty, because the
    /// pixels have changed even though the user made no edit.
    /// </summary>
    void Pixelizer.Desktop.Projects.IProjectDocument.ApplyProjectPalette(FleckPalette palette, FleckPalette? from)
    {
        // The repaint's slot mapping goes first, so the canvas matches the repainted file; the
        // nearest-colour snap then leaves every pixel as it is.
        new Pixelizer.Desktop.Projects.PaletteRecolor.Mapper(palette, from).Apply(_doc);
        ApplyPaletteToCanvas(palette);
        SetDirty(true);
    }

    void Pixelizer.Desktop.Projects.IProjectDocument.ReloadFromDisk()
    {
        if (_savePath is null) return;
        var loaded = FleckIO.Load(_savePath);
        ApplyPaletteToCanvas(new FleckPalette(loaded.Palette.Name, loaded.PaletteSubtitle,
            loaded.Palette.Colors.Select(c => new SixLabors.ImageSharp.PixelFormats.Rgba32 { PackedValue = c | 0xFF000000 }).ToArray(), loaded.PaletteId));
        // The file's pixels replace the snapped ones, in the history step the palette load pushed.
        RestoreSnapshot(loaded.Document.Snapshot());
        _history[_historyPos] = _doc.Snapshot();
        SetDirty(false);
    }

    SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32> Pixelizer.Desktop.Projects.IProjectDocument.RenderThumbnail()
    {
        // Uses the flattened image of all layers, so the thumbnail matches what the canvas shows.
        uint[] pixels = EdCanvas.CompositePixels;
        // With no composite available there is no thumbnail, and null is returned.
        if (pixels == null) return null;
        return ToImage(pixels, _doc.Width, _doc.Height);
    }

    /// <summary>
    /// Parameterless constructor that opens a starter document with a default palette and name, and
    /// no save folder, save path or project.
    /// </summary>
    public SpriteEditorView()
        : this(PixelDocument.CreateStarter(), ("RISO-16", DefaultPalette), "forest_hero", null, null, null, "", null)
    {
    }
}
