/*
 * Declares the tile map editor's four private tool modes and a layer-and-file record.
 */
using Avalonia.Controls;
using Pixelizer.Desktop.Projects;

namespace Pixelizer.Desktop.Editor;

public partial class TileMapEditorView : UserControl, IFleckTabView, IUnsavedChangesTab, IProjectDocument
{
    private enum Tool
    {
        Stamp,
        Fill,
        Erase,
        Pick
    }
}

/// <summary>
/// Being a record, two instances are equal when both Layer and File match.
/// </summary>
public sealed record ForeignEdit(string Layer, string File);
