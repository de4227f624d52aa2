using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Pixelizer.Desktop;

/// <summary>Spec for a new project: name plus palette preset.</summary>
public sealed record NewProjectSpec(
    string Name,
    FleckPalette Palette,
    string ParentFolder,
    string? CloneUrl = null);
