using System.Collections.Generic;
using Pixelizer.Desktop.Projects;

namespace Pixelizer.Desktop;

/// <summary>A project palette change to confirm: the palette before and after, and the files it repaints.</summary>
public sealed record PaletteEditPlan(FleckPalette From, FleckPalette To, IReadOnlyList<ProjectFile> Affected);
