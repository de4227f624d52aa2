namespace Pixelizer.Ai;

/// <summary>Bytes received so far of one model download; TotalBytes is -1 when the server did not say.</summary>
public readonly record struct DownloadProgress(long BytesReceived, long TotalBytes)
{
    /// <summary>0..1, or -1 when the total is unknown.</summary>
    public double Fraction => TotalBytes > 0 ? (double)BytesReceived / TotalBytes : -1;
}
