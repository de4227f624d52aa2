/*
 * Holds the channel and channel-sum spreads from GetScales, each being range / 100.
 */
namespace Pixelizer.Core;

public struct Scales
{
    public double RGB { get; set; }
    public double RG { get; set; }
    public double GB { get; set; }
    public double BR { get; set; }
    public double R { get; set; }
    public double G { get; set; }
    public double B { get; set; }
}
