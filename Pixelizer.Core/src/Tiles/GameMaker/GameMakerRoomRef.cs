/*
 * Immutable record pairing a room Name with its YyPath string, compared by value.
 */
namespace Pixelizer.Core.Tiles.GameMaker;

public sealed record GameMakerRoomRef(string Name, string YyPath);
