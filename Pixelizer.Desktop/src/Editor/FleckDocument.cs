/*
 * Converts a PixelDocument, with its palette, tile size and animation tags, to and from one JSON
 * file. Save builds a DocDto tree whose frames hold LayerDto records, each carrying a layer's
 * offset, buffer size and pixels as a base64 PNG. Load reads that tree back into fresh PixelLayers
 * and repairs out-of-range values. Palette and tag colours travel as six-digit hex, so their alpha
 * is not stored.
 */
using System.Text.Json;
using Pixelizer.Core;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Desktop.Editor;

/// <summary>
/// A Pixelizer sprite document (.fleck): a layer-carrying pixel grid, a named palette, plus tag
/// metadata, serialised to JSON. Each layer's pixels are embedded as a small PNG
/// (base64) with its own visibility and opacity.
/// </summary>
public static class FleckDocument
{
	public const string Extension = ".fleck";

	public static void Save(string path, PixelDocument doc, (string Name, uint[] Colors) palette,
		string name, string? paletteId = null, string paletteSubtitle = "",
		(int Width, int Height)? tile = null)
	{
		// Only Frames is filled here; the top-level Layers list stays empty, and Version is
		// written as its default, which Load never reads.
		var dto = new DocDto
		{
			Name = name,
			Width = doc.Width,
			Height = doc.Height,
			TileWidth = tile?.Width ?? 0,
			TileHeight = tile?.Height ?? 0,
			PaletteName = palette.Name,
			PaletteId = paletteId,
			PaletteSubtitle = paletteSubtitle,
			Palette = palette.Colors.Select(ToHex).ToList(),
			ActiveLayer = doc.ActiveLayerIndex,
			Fps = doc.Fps,
			Frames = doc.Frames.Select(f => new FrameDto
			{
				Layers = f.Layers.Select(l => Encode(l, doc.Width, doc.Height)).ToList(),
				DurationMs = f.DurationMs,
			}).ToList(),
			Tags = doc.Tags.Select(t => new TagDto
			{
				Name = t.Name, From = t.From, To = t.To, Color = ToHex(t.Color),
				Direction = t.Direction.ToString(), Repeat = t.Repeat,
			}).ToList(),
		};
		File.WriteAllText(path, JsonSerializer.Serialize(dto));
	}

	/// <summary>
	/// A W or H of zero means the buffer takes the document size; Blend matches "Multiply"
	/// case-insensitively, and any other text becomes Normal.
	/// </summary>
	static PixelFrame Decode(List<LayerDto> layers, DocDto dto)
	{
		var frame = new PixelFrame();
		foreach (var l in layers)
		{
			int w = l.W > 0 ? l.W : dto.Width, h = l.H > 0 ? l.H : dto.Height;
			var layer = new PixelLayer(l.Name, l.X, l.Y, w, h)
			{ Visible = l.Visible, Opacity = l.Opacity,
			  Blend = string.Equals(l.Blend, "Multiply", StringComparison.OrdinalIgnoreCase)
				  ? LayerBlendMode.Multiply : LayerBlendMode.Normal };
			// An empty Png leaves the buffer as the PixelLayer constructor made it.
			DecodeLayer(l.Png, layer.Pixels, w, h);
			frame.Layers.Add(layer);
		}
		return frame;
	}

	static LayerDto Encode(PixelLayer layer, int docWidth, int docHeight)
	{
		// Trim is called before the offset and buffer size are read, so the stored X, Y, W, H and
		// PNG all describe the buffer Trim leaves.
		layer.Trim(docWidth, docHeight);
		return new LayerDto
		{
			Name = layer.Name, Visible = layer.Visible, Opacity = layer.Opacity,
			Blend = layer.Blend.ToString(),
			X = layer.OffsetX, Y = layer.OffsetY, W = layer.BufWidth, H = layer.BufHeight,
			Png = EncodeLayer(layer.Pixels, layer.BufWidth, layer.BufHeight),
		};
	}

	public static LoadedDocument Load(string path)
	{
		var dto = JsonSerializer.Deserialize<DocDto>(File.ReadAllText(path))
			?? throw new InvalidDataException("Empty or invalid .fleck file.");
		// A missing or non-positive Fps falls back to 30.
		var doc = new PixelDocument(dto.Width, dto.Height) { Fps = dto.Fps > 0 ? dto.Fps : 30.0 };
		// Frame-based files turn a non-positive duration into null; files without frames decode
		// the top-level Layers as one frame. The sequence is lazy and is decoded while LoadFrames
		// enumerates it.
		var frames = dto.Frames.Count > 0
			? dto.Frames.Select(f => { var fr = Decode(f.Layers, dto); fr.DurationMs = f.DurationMs > 0 ? f.DurationMs : null; return fr; })
			: new[] { Decode(dto.Layers, dto) };
		// Frames without layers are dropped, and an empty result gets one "Pixels" layer, so the
		// clamp's upper bound is at least 0: ActiveLayer 7 with 3 layers gives 2, and -1 gives 0.
		doc.LoadFrames(frames.Where(f => f.Layers.Count > 0));
		if (doc.Layers.Count == 0) doc.AddLayer("Pixels");
		doc.ActiveLayerIndex = Math.Clamp(dto.ActiveLayer, 0, doc.Layers.Count - 1);
		// Direction parses case-insensitively, falling back to Forward, and negative Repeat
		// becomes 0; ClampTags runs once after every tag is added.
		foreach (var t in dto.Tags)
			doc.Tags.Add(new AnimTag { Name = t.Name, From = t.From, To = t.To, Color = SafeHex(t.Color),
				Direction = Enum.TryParse<AnimDirection>(t.Direction, true, out var dir) ? dir : AnimDirection.Forward,
				Repeat = Math.Max(0, t.Repeat) });
		doc.ClampTags();
		// Palette entries go through PackHex directly, without SafeHex's fallback.
		var colours = dto.Palette.Select(PixelDocument.PackHex).ToArray();
		(int, int)? tile = dto.TileWidth > 0 && dto.TileHeight > 0 ? (dto.TileWidth, dto.TileHeight) : null;
		return new LoadedDocument(doc, (dto.PaletteName, colours), dto.Name, dto.PaletteId, dto.PaletteSubtitle, tile);
	}

	/// <summary>
	/// Low byte first: packed 0xFF38E8A9 gives "#A9E838"; bits 24–31 are dropped.
	/// </summary>
	static string ToHex(uint packed) =>
		$"#{(byte)(packed & 0xFF):X2}{(byte)((packed >> 8) & 0xFF):X2}{(byte)((packed >> 16) & 0xFF):X2}";

	static uint SafeHex(string hex)
	{
		// Only format, argument and overflow errors are replaced by a fixed colour; other
		// exceptions propagate.
		try { return PixelDocument.PackHex(hex); }
		catch (Exception e) when (e is FormatException or ArgumentException or OverflowException) { return PixelDocument.Pack(169, 232, 56, 255); }
	}

	static string EncodeLayer(uint[] pixels, int width, int height)
	{
		// Pixels are read row-major at y*width+x, so the array must hold at least width*height
		// values.
		using var image = new Image<Rgba32>(width, height);
		for (int y = 0; y < height; y++)
			for (int x = 0; x < width; x++)
				image[x, y] = new Rgba32 { PackedValue = pixels[y * width + x] };
		using var ms = new MemoryStream();
		image.Save(ms, new PngEncoder());
		return Convert.ToBase64String(ms.ToArray());
	}

	static void DecodeLayer(string base64, uint[] pixels, int width, int height)
	{
		if (string.IsNullOrEmpty(base64)) return;
		using var image = Image.Load<Rgba32>(Convert.FromBase64String(base64));
		// Only the overlap is copied, with rows strided by the buffer width: a 10×4 PNG into an
		// 8×8 buffer fills x 0–7, y 0–3 and leaves the rest untouched.
		int h = Math.Min(height, image.Height), w = Math.Min(width, image.Width);
		for (int y = 0; y < h; y++)
			for (int x = 0; x < w; x++)
				pixels[y * width + x] = image[x, y].PackedValue;
	}

	sealed class DocDto
	{
		public int Version { get; set; } = 5;
		public string Name { get; set; } = "untitled";
		public int TileWidth { get; set; }
		public int TileHeight { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }
		public string PaletteName { get; set; } = "RISO-16";
		public string? PaletteId { get; set; }
		public string PaletteSubtitle { get; set; } = "";
		public List<string> Palette { get; set; } = [];
		public int ActiveLayer { get; set; }
		public double Fps { get; set; } = 30.0;
		public List<LayerDto> Layers { get; set; } = [];
		public List<FrameDto> Frames { get; set; } = [];
		public List<TagDto> Tags { get; set; } = [];
	}

	sealed class FrameDto
	{
		public int? DurationMs { get; set; }
		public List<LayerDto> Layers { get; set; } = [];
	}

	sealed class TagDto
	{
		public string Name { get; set; } = "";
		public int From { get; set; }
		public int To { get; set; }
		public string Color { get; set; } = "#a9e838";
		public string Direction { get; set; } = "Forward";
		public int Repeat { get; set; }
	}

	sealed class LayerDto
	{
		public string Name { get; set; } = "Layer";
		public bool Visible { get; set; } = true;
		public float Opacity { get; set; } = 1f;
		public string Blend { get; set; } = "Normal";
		public int X { get; set; }
		public int Y { get; set; }
		public int W { get; set; }
		public int H { get; set; }
		public string Png { get; set; } = "";
	}
}
