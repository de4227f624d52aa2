using System.Globalization;
using Avalonia;

namespace Pixelizer.Desktop.Editor;

public enum AnimDirection { Forward, Reverse, PingPong }

public enum LayerBlendMode { Normal, Multiply }

public enum BrushShape { Square, Round }

/// <summary>Onion-skin ghosts: how many frames before/after, tinted or not, wrapping around the
/// clip ends, and the ghost opacity.</summary>
public sealed record OnionSkinSettings(int Before = 1, int After = 1, double Opacity = 0.35,
    bool Tint = true, bool Wrap = false);

/// <summary>A named, inclusive frame range with a colour, a play direction and a repeat count
/// (0 = loop forever). Tags are compared by reference.</summary>
public sealed class AnimTag
{
    public string Name { get; set; } = "";
    public int From { get; set; }
    public int To { get; set; }
    public uint Color { get; set; } = PixelDocument.Pack(169, 232, 56, 255);
    public AnimDirection Direction { get; set; } = AnimDirection.Forward;
    public int Repeat { get; set; }
}

/// <summary>One animation frame: its own copy of the document's layer stack and an optional
/// hold time (null follows the document's fps).</summary>
public sealed class PixelFrame
{
    public PixelFrame() { }
    public PixelFrame(IEnumerable<PixelLayer> layers) => Layers.AddRange(layers);

    public List<PixelLayer> Layers { get; } = new();
    public int? DurationMs { get; set; }

    public PixelFrame Clone() =>
        new(Layers.Select(l => l.CloneData())) { DurationMs = DurationMs };
}

/// <summary>A deep copy of a document for the undo history.</summary>
public sealed class DocumentSnapshot
{
    internal DocumentSnapshot(PixelDocument doc)
    {
        Width = doc.Width;
        Height = doc.Height;
        Fps = doc.Fps;
        Frames = doc.Frames.Select(f => f.Clone()).ToList();
        // The tag objects are kept with a copy of their values, so a restore puts the very same
        // objects back and a pinned tag stays pinned.
        Tags = doc.Tags.Select(t => (t, new AnimTag
        {
            Name = t.Name, From = t.From, To = t.To, Color = t.Color, Direction = t.Direction, Repeat = t.Repeat,
        })).ToList();
        ActiveFrame = doc.ActiveFrameIndex;
        ActiveLayer = doc.ActiveLayerIndex;
    }

    public int Width { get; }
    public int Height { get; }
    internal double Fps { get; }
    internal List<PixelFrame> Frames { get; }
    internal List<(AnimTag Tag, AnimTag Values)> Tags { get; }
    internal int ActiveFrame { get; }
    internal int ActiveLayer { get; }
}

/// <summary>
/// The sprite editor's document: a canvas size and a list of frames that all carry the same
/// layer stack (same count, names and properties; index 0 is the front layer).
/// </summary>
public sealed class PixelDocument
{
    /// <summary>How far outside the canvas a layer may hold pixels (the overdraw area).</summary>
    public const int OverdrawMargin = 64;

    private readonly List<PixelFrame> _frames = new() { new PixelFrame() };
    private int _activeFrame;
    private int _activeLayer;

    public PixelDocument(int width, int height)
    {
        Width = width;
        Height = height;
    }

    /// <summary>The document a bare editor starts with: 32×32, one empty layer.</summary>
    public static PixelDocument CreateStarter()
    {
        var doc = new PixelDocument(32, 32);
        doc.AddLayer("Pixels");
        return doc;
    }

    public int Width { get; private set; }
    public int Height { get; private set; }

    public double Fps { get; set; } = 30;
    public int DefaultDurationMs => (int)Math.Round(1000.0 / (Fps > 0 ? Fps : 30));
    public int FrameDuration(int index) => _frames[index].DurationMs ?? DefaultDurationMs;

    public List<PixelFrame> Frames => _frames;
    public int FrameCount => _frames.Count;
    public bool IsAnimated => _frames.Count > 1;

    public int ActiveFrameIndex
    {
        get => _activeFrame;
        set => _activeFrame = Math.Clamp(value, 0, _frames.Count - 1);
    }

    /// <summary>The active frame's layer stack.</summary>
    public List<PixelLayer> Layers => _frames[_activeFrame].Layers;

    public IEnumerable<PixelLayer> AllLayers => _frames.SelectMany(f => f.Layers);

    public int ActiveLayerIndex
    {
        get => _activeLayer;
        set => _activeLayer = Layers.Count == 0 ? 0 : Math.Clamp(value, 0, Layers.Count - 1);
    }

    public PixelLayer ActiveLayer => Layers[ActiveLayerIndex];

    public List<AnimTag> Tags { get; } = new();

    // --- layers (every change applies to all frames) ---

    /// <summary>Adds a canvas-sized layer at the front of every frame and makes it active.</summary>
    public PixelLayer AddLayer(string name)
    {
        foreach (var frame in _frames)
            frame.Layers.Insert(0, new PixelLayer(name, 0, 0, Width, Height));
        _activeLayer = 0;
        return Layers[0];
    }

    public void RemoveLayerAt(int index)
    {
        foreach (var frame in _frames)
            if (index >= 0 && index < frame.Layers.Count) frame.Layers.RemoveAt(index);
        ActiveLayerIndex = _activeLayer;
    }

    public void SwapLayers(int a, int b)
    {
        foreach (var frame in _frames)
        {
            var layers = frame.Layers;
            if (a < 0 || b < 0 || a >= layers.Count || b >= layers.Count) continue;
            (layers[a], layers[b]) = (layers[b], layers[a]);
        }
    }

    public void MoveLayer(int from, int to)
    {
        foreach (var frame in _frames)
        {
            var layers = frame.Layers;
            if (from < 0 || from >= layers.Count) continue;
            var layer = layers[from];
            layers.RemoveAt(from);
            layers.Insert(Math.Clamp(to, 0, layers.Count), layer);
        }
    }

    /// <summary>Copies name, visibility, opacity and blend of the active frame's stack to every other frame.</summary>
    public void SyncLayerStack()
    {
        var source = Layers;
        foreach (var frame in _frames)
        {
            if (ReferenceEquals(frame.Layers, source)) continue;
            for (int i = 0; i < frame.Layers.Count && i < source.Count; i++)
                frame.Layers[i].CopyPropertiesFrom(source[i]);
        }
    }

    // --- frames ---

    /// <summary>Inserts a blank frame with the same layer stack, or a copy of frame
    /// <paramref name="copyOf"/>, and makes it active.</summary>
    public PixelFrame InsertFrame(int index, int? copyOf = null)
    {
        index = Math.Clamp(index, 0, _frames.Count);
        PixelFrame frame;
        if (copyOf is int source && source >= 0 && source < _frames.Count)
            frame = _frames[source].Clone();
        else
        {
            frame = new PixelFrame();
            foreach (var l in Layers)
                frame.Layers.Add(new PixelLayer(l.Name, 0, 0, Width, Height)
                    { Visible = l.Visible, Opacity = l.Opacity, Blend = l.Blend });
        }
        _frames.Insert(index, frame);
        // A frame inserted before or inside a tag shifts or extends it.
        foreach (var tag in Tags)
        {
            if (tag.From >= index) { tag.From++; tag.To++; }
            else if (tag.To >= index) tag.To++;
        }
        _activeFrame = index;
        return frame;
    }

    /// <summary>Removes a frame; tags shift, shrink, or are dropped when they covered only it.</summary>
    public void RemoveFrameAt(int index)
    {
        if (_frames.Count <= 1 || index < 0 || index >= _frames.Count) return;
        _frames.RemoveAt(index);
        Tags.RemoveAll(t => t.From == index && t.To == index);
        foreach (var tag in Tags)
        {
            if (tag.From > index) tag.From--;
            if (tag.To >= index) tag.To--;
        }
        ClampTags();
        ActiveFrameIndex = _activeFrame > index ? _activeFrame - 1 : _activeFrame;
    }

    /// <summary>Moves a frame; the active frame follows the moved one.</summary>
    public void MoveFrame(int from, int to)
    {
        if (from < 0 || from >= _frames.Count) return;
        to = Math.Clamp(to, 0, _frames.Count - 1);
        var frame = _frames[from];
        _frames.RemoveAt(from);
        _frames.Insert(to, frame);
        _activeFrame = to;
    }

    /// <summary>Reverses the timeline; tags keep covering the same frames.</summary>
    public void ReverseFrames()
    {
        _frames.Reverse();
        int last = _frames.Count - 1;
        foreach (var tag in Tags)
            (tag.From, tag.To) = (last - tag.To, last - tag.From);
        _activeFrame = last - _activeFrame;
    }

    /// <summary>Replaces every frame. An empty input leaves one empty frame.</summary>
    public void LoadFrames(IEnumerable<PixelFrame> frames)
    {
        _frames.Clear();
        _frames.AddRange(frames);
        if (_frames.Count == 0) _frames.Add(new PixelFrame());
        _activeFrame = 0;
        ActiveLayerIndex = _activeLayer;
    }

    /// <summary>Keeps every tag inside the timeline with From ≤ To.</summary>
    public void ClampTags()
    {
        int last = _frames.Count - 1;
        foreach (var tag in Tags)
        {
            tag.From = Math.Clamp(tag.From, 0, last);
            tag.To = Math.Clamp(tag.To, tag.From, last);
        }
    }

    /// <summary>Changes the canvas size, anchored top-left, in every frame.</summary>
    public void Resize(int width, int height)
    {
        foreach (var layer in AllLayers)
        {
            layer.Reframe(0, 0, width, height);
        }
        Width = width;
        Height = height;
    }

    // --- pixels ---

    public bool InBounds(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height;

    public bool InOverdraw(int x, int y) =>
        x >= -OverdrawMargin && y >= -OverdrawMargin && x < Width + OverdrawMargin && y < Height + OverdrawMargin;

    /// <summary>Writes a pixel in canvas coordinates. A write in the overdraw area outside the
    /// layer's buffer grows the buffer; beyond the overdraw area it is dropped.</summary>
    public void SetPixel(PixelLayer layer, int x, int y, uint color)
    {
        if (!InOverdraw(x, y)) return;
        if (x < layer.OffsetX || y < layer.OffsetY
            || x >= layer.OffsetX + layer.BufWidth || y >= layer.OffsetY + layer.BufHeight)
        {
            if (color == 0) return; // clearing outside the buffer changes nothing
            // Grow with some slack so a stroke off the edge doesn't reallocate on every pixel.
            const int slack = 16;
            int left = Math.Min(layer.OffsetX, Math.Max(-OverdrawMargin, x - slack));
            int top = Math.Min(layer.OffsetY, Math.Max(-OverdrawMargin, y - slack));
            int right = Math.Max(layer.OffsetX + layer.BufWidth, Math.Min(Width + OverdrawMargin, x + slack + 1));
            int bottom = Math.Max(layer.OffsetY + layer.BufHeight, Math.Min(Height + OverdrawMargin, y + slack + 1));
            if (x >= layer.OffsetX && x < layer.OffsetX + layer.BufWidth) { left = layer.OffsetX; right = layer.OffsetX + layer.BufWidth; }
            if (y >= layer.OffsetY && y < layer.OffsetY + layer.BufHeight) { top = layer.OffsetY; bottom = layer.OffsetY + layer.BufHeight; }
            layer.Reframe(left, top, right - left, bottom - top);
        }
        layer.Set(x, y, color);
    }

    /// <summary>Fills the 4-connected region of exactly the colour under (x, y), inside the canvas
    /// and the mask.</summary>
    public void FloodFill(PixelLayer layer, int x, int y, uint color, PixelRect? mask)
    {
        bool Inside(int px, int py) => InBounds(px, py)
            && (mask is not { } m || (px >= m.X && py >= m.Y && px < m.X + m.Width && py < m.Y + m.Height));
        if (!Inside(x, y)) return;
        uint target = layer.Get(x, y);
        if (target == color) return;
        var stack = new Stack<(int X, int Y)>();
        stack.Push((x, y));
        while (stack.Count > 0)
        {
            var (px, py) = stack.Pop();
            if (!Inside(px, py) || layer.Get(px, py) != target) continue;
            SetPixel(layer, px, py, color);
            stack.Push((px + 1, py));
            stack.Push((px - 1, py));
            stack.Push((px, py + 1));
            stack.Push((px, py - 1));
        }
    }

    /// <summary>Composites a frame into a canvas-sized buffer: visible layers back to front with
    /// their opacity and blend mode.</summary>
    public void CompositeFrame(int index, uint[] dest)
    {
        Array.Clear(dest);
        var layers = _frames[index].Layers;
        for (int i = layers.Count - 1; i >= 0; i--)
        {
            var layer = layers[i];
            if (!layer.Visible || layer.Opacity <= 0) continue;
            // An opaque pixel of a plain full-opacity layer simply covers what is below.
            bool plain = layer.Blend == LayerBlendMode.Normal && layer.Opacity >= 1f;
            int x0 = Math.Max(0, layer.OffsetX), y0 = Math.Max(0, layer.OffsetY);
            int x1 = Math.Min(Width, layer.OffsetX + layer.BufWidth);
            int y1 = Math.Min(Height, layer.OffsetY + layer.BufHeight);
            for (int y = y0; y < y1; y++)
            {
                int src = (y - layer.OffsetY) * layer.BufWidth - layer.OffsetX;
                int dst = y * Width;
                for (int x = x0; x < x1; x++)
                {
                    uint p = layer.Pixels[src + x];
                    if (p >> 24 == 0) continue;
                    dest[dst + x] = plain && (p >> 24 == 0xFF || dest[dst + x] == 0)
                        ? p : Blend(dest[dst + x], p, layer.Opacity, layer.Blend);
                }
            }
        }
    }

    /// <summary>The active frame's composite at one canvas point.</summary>
    public uint GetVisiblePixel(int x, int y)
    {
        if (!InBounds(x, y)) return 0;
        uint result = 0;
        var layers = Layers;
        for (int i = layers.Count - 1; i >= 0; i--)
        {
            var layer = layers[i];
            if (!layer.Visible || layer.Opacity <= 0) continue;
            uint p = layer.Get(x, y);
            if (p >> 24 != 0) result = Blend(result, p, layer.Opacity, layer.Blend);
        }
        return result;
    }

    /// <summary>Source-over compositing of straight-alpha colours; Multiply darkens by the
    /// backdrop where there is one.</summary>
    private static uint Blend(uint dst, uint src, float opacity, LayerBlendMode mode)
    {
        float sa = (src >> 24) / 255f * Math.Clamp(opacity, 0f, 1f);
        if (sa <= 0) return dst;
        float da = (dst >> 24) / 255f;
        float outA = sa + da * (1 - sa);
        if (outA <= 0) return 0;
        uint result = 0;
        for (int shift = 0; shift < 24; shift += 8)
        {
            float cs = (src >> shift & 0xFF) / 255f;
            float cb = (dst >> shift & 0xFF) / 255f;
            if (mode == LayerBlendMode.Multiply) cs = (1 - da) * cs + da * cb * cs;
            float c = (cs * sa + cb * da * (1 - sa)) / outA;
            result |= (uint)Math.Clamp((int)Math.Round(c * 255), 0, 255) << shift;
        }
        return result | (uint)Math.Clamp((int)Math.Round(outA * 255), 0, 255) << 24;
    }

    // --- history ---

    public DocumentSnapshot Snapshot() => new(this);

    public void Restore(DocumentSnapshot snapshot)
    {
        Width = snapshot.Width;
        Height = snapshot.Height;
        Fps = snapshot.Fps;
        _frames.Clear();
        // The snapshot stays reusable for redo/undo, so its frames are copied again.
        _frames.AddRange(snapshot.Frames.Select(f => f.Clone()));
        Tags.Clear();
        foreach (var (tag, values) in snapshot.Tags)
        {
            tag.Name = values.Name; tag.From = values.From; tag.To = values.To;
            tag.Color = values.Color; tag.Direction = values.Direction; tag.Repeat = values.Repeat;
            Tags.Add(tag);
        }
        ActiveFrameIndex = snapshot.ActiveFrame;
        ActiveLayerIndex = snapshot.ActiveLayer;
    }

    // --- colours ---

    public static uint Pack(byte r, byte g, byte b, byte a = 255) =>
        (uint)(r | g << 8 | b << 16 | a << 24);

    /// <summary>Parses "#rrggbb" or "rrggbb" to an opaque packed colour.</summary>
    /// <exception cref="FormatException">Not six hex digits.</exception>
    public static uint PackHex(string hex)
    {
        ArgumentNullException.ThrowIfNull(hex);
        var digits = hex.StartsWith('#') ? hex[1..] : hex;
        if (digits.Length != 6) throw new FormatException($"'{hex}' is not a #rrggbb colour.");
        uint rgb = uint.Parse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
        return Pack((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }
}
