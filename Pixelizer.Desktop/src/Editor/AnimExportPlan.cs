namespace Pixelizer.Desktop.Editor;

public enum AnimExportFormat { Png, Gif, Sheet, Sequence }

/// <summary>How a sheet lays its frames out: a near-square grid, one row, or one column.</summary>
public enum SheetLayout { Grid, Row, Column }

/// <summary>What the export dialog chose: format, frames (all, or a tag's range), scale, GIF
/// looping, the sheet's JSON sidecar and layout.</summary>
public sealed record AnimExportPlan(AnimExportFormat Format, AnimTag? Tag, int Scale, bool Loop,
    bool Json, SheetLayout Layout);
