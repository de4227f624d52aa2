/*
 * Routes load and save by path: GameMaker sprite paths are checked first, then the exploded
 * extension, and any other path falls through to FleckDocument.
 */
using Pixelizer.Core;

namespace Pixelizer.Desktop.Editor;

/// <summary>
/// Open/save dispatch by file extension. Only external sprite formats drop animation metadata.
/// </summary>
public static class FleckIO
{
	const StringComparison Ic = StringComparison.OrdinalIgnoreCase;
	static bool IsExploded(string path) => path.EndsWith(XFleckDocument.Extension, Ic);

	static bool IsGameMaker(string path) => GmSpriteDocument.IsSprite(path);

	public static bool IsDocument(string path) =>
		path.EndsWith(FleckDocument.Extension, Ic) || path.EndsWith(XFleckDocument.Extension, Ic) ||
		GmSpriteDocument.IsSprite(path);

	/// <summary>External sprite containers do not carry tags or frame durations.</summary>
	public static bool DropsAnimationMetadata(string path, PixelDocument doc) =>
		IsGameMaker(path) && (doc.Tags.Count > 0 || doc.Frames.Any(f => f.DurationMs != null));

	/// <summary>
	/// Because the GameMaker test runs first, a path that IsSprite accepts loads through
	/// GmSpriteDocument whatever its extension.
	/// </summary>
	public static LoadedDocument Load(string path) =>
		IsGameMaker(path)
			? GmSpriteDocument.Load(path)
			: IsExploded(path) ? XFleckDocument.Load(path) : FleckDocument.Load(path);

	public static void Save(string path, PixelDocument doc, (string Name, uint[] Colors) palette,
		string name, string? paletteId = null, string paletteSubtitle = "",
		(int Width, int Height)? tile = null)
	{
		// The GameMaker save receives only the document and name; palette, palette id, subtitle
		// and tile size are not passed on.
		if (IsGameMaker(path)) { GmSpriteDocument.Save(path, doc, name); return; }
		if (IsExploded(path)) XFleckDocument.Save(path, doc, palette, name, paletteId, paletteSubtitle, tile);
		else FleckDocument.Save(path, doc, palette, name, paletteId, paletteSubtitle, tile);
	}
}
