/*
 * Four named directions; their underlying values run 0 to 3 in declared order, Top first.
 */
namespace Pixelizer.Core;

public enum Direction
{
	Top,
	Bottom,
	Left,
	Right
}
