/*
 * Defines the sprite editor's twelve private tool kinds.
 */
using Avalonia.Controls;
using Pixelizer.Desktop.Projects;

namespace Pixelizer.Desktop.Editor;

public partial class SpriteEditorView : UserControl, IFleckTabView, IUnsavedChangesTab, IProjectDocument
{
    /// <summary>
    /// Pencil equals zero, so it is default(Tool).
    /// </summary>
    private enum Tool { Pencil, Eraser, Bucket, Dropper, Line, Rect, Ellipse, Select, Move, Text, Dither, Blur }
}
