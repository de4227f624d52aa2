namespace Pixelizer.Core.Tiles.GameMaker;

/// <summary>
/// Canonical representation of a GameMaker sprite layer.
/// </summary>
public sealed record GameMakerSpriteLayer(
	string Guid,
	string DisplayName,
	bool Visible,
	float Opacity,
	int BlendMode);
