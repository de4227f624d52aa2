global using static Pixelizer.Desktop.UnsavedChangesGuard;

namespace Pixelizer.Desktop;

/// <summary>A view hosted as a shell tab (or in a detached window) that wants to know when it
/// becomes the visible one, e.g. to refresh its lists or take keyboard focus.</summary>
public interface IFleckTabView
{
    void OnTabActivated();
}

/// <summary>
/// Holds the contract of tabs that can hold unsaved work. Imported with <c>global using static</c>,
/// so the interface answers both to <c>UnsavedChangesGuard.IUnsavedChangesTab</c> and to the bare
/// <c>IUnsavedChangesTab</c>.
/// </summary>
public static class UnsavedChangesGuard
{
    /// <summary>A tab the shell asks Save / Don't save / Cancel about before it closes.</summary>
    public interface IUnsavedChangesTab
    {
        bool HasUnsavedChanges { get; }

        /// <summary>Saves; may return without saving (e.g. a cancelled file picker), so callers
        /// re-check <see cref="HasUnsavedChanges"/>.</summary>
        Task SaveAsync();
    }
}

/// <summary>Answer of the unsaved-changes prompt; Cancel is a null result.</summary>
public enum UnsavedChangesChoice { Save, Discard }

/// <summary>Answer of the large-image prompt; a dismissed dialog is a null result.</summary>
public enum LargeImageChoice { OpenAsIs, Compress }

/// <summary>Per-colour decision for a colour that is not in the palette: repaint it to the
/// nearest palette colour, or add it to the palette.</summary>
public enum ColorChoice { Map, Add }

/// <summary>Cell size picked in the slice-frames dialog, and the whole cells it yields.</summary>
public sealed record SliceSpec(int CellWidth, int CellHeight, int Count);

/// <summary>First guess of a square tile/frame size for an image.</summary>
public static class TileSizeGuess
{
    private static readonly int[] Sizes = [64, 48, 32, 24, 16, 8];

    public static int For(int width, int height)
    {
        if (width <= 0 || height <= 0) return 16;
        int small = Math.Min(width, height), large = Math.Max(width, height);
        // A strip of square frames (e.g. 128×32): the short side is the cell.
        if (large > small && large % small == 0) return small;
        // Otherwise the largest common size that divides both sides and gives more than one cell.
        foreach (var s in Sizes)
            if (s < large && width % s == 0 && height % s == 0) return s;
        return Math.Min(16, small);
    }
}
