namespace Pixelizer.Ai;

/// <summary>
/// A cooperative pause flag for a download that can outlive any one window.
///
/// The downloader polls <see cref="IsPaused"/> between chunks and stops feeding bytes to its caller
/// when it goes true, without dropping the connection: the point is that a paused transfer earns its
/// keep by keeping the bytes it already has, so abandoning the socket would defeat it. Held by the
/// installer rather than by any UI, which is what lets a download started in Progress carry on when
/// the window that asked for it closes.
/// </summary>
public sealed class DownloadPauseSignal
{
    /// <summary>True while the download is held.</summary>
    public bool IsPaused { get; private set; }

    /// <summary>Holds the download at its next chunk, or releases it.</summary>
    /// <param name="paused"><c>true</c> to hold, <c>false</c> to let it continue.</param>
    public void SetPaused(bool paused) => IsPaused = paused;
}
