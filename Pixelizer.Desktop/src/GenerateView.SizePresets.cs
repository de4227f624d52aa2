/*
 * Restarts the size debounce timer, so size changes are handled only after input pauses.
 */
using Avalonia.Controls;

namespace Pixelizer.Desktop;

public partial class GenerateView : UserControl, IFleckTabView
{
    private static readonly int[] SizePresets = { 16, 32, 48, 64, 128 };

    // ---- size presets --------------------------------------------------------

    private void RestartSizeDebounce()
    {
        // Stopping before starting resets the countdown on every call.
        _sizeDebounce.Stop();
        _sizeDebounce.Start();
    }
}
