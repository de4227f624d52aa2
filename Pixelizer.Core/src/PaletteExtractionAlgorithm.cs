/*
 * Three choices, MedianCut, KMeans and Octree, with values 0 to 2 in declared order.
 */
namespace Pixelizer.Core;

public enum PaletteExtractionAlgorithm
{
	MedianCut,
	KMeans,
	Octree
}
