/*
 * Holds tile layers and an active-layer index; equality compares the Layers array by reference,
 * not contents.
 */
namespace Pixelizer.Core.Tiles;

public sealed record TileMapSnapshot(TileLayer[] Layers, int ActiveLayer);
