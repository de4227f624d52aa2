namespace Pixelizer.Desktop.Theming {
  /// <summary>
  /// A selectable theme. Each carries the <see cref="Seed"/> its palette is derived from, so every
  /// palette can be shown side by side.
  /// </summary>
  public class ThemeChoice {
    public string Id { get; set; } = "";                // unique key ("default", "dark", or "custom-…")
    public bool BuiltIn { get; set; }
    public string? Name { get; set; }                   // custom display name (null for built-ins)
    public ThemeSeed? Seed { get; set; }                // the seed colours the palette is derived from
    /// <summary>
    /// Only custom themes get this from the store, which always sets it; a null here would make
    /// derived colours fail.
    /// </summary>
    public ThemePalette Palette { get; set; } = null!;  // the live, derived palette
  }
}
