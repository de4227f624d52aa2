using System.Text.Json;
using Avalonia.Media;

namespace Pixelizer.Desktop.Theming {
  /// <summary>
  /// Themes: a curated set of built-ins plus any number of editor-built customs, persisted as one
  /// small JSON file. <see cref="Changed"/> fires whenever the active palette changes
  /// so the window can retint itself live.
  /// </summary>
  public static class ThemeStore {
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Fleck");
    private static readonly string PathJson = Path.Combine(Dir, "themes.json");

    private static readonly List<ThemeChoice> Customs = new();
    private static string _activeId = FleckThemes.DefaultId;

    public static event Action? Changed;

    /// <summary>All themes in display order — the built-ins first, then the editor's customs.</summary>
    public static IReadOnlyList<ThemeChoice> All()
        => FleckThemes.BuiltIns.Concat(Customs).ToList();

    public static string ActiveId => _activeId;
    /// <summary>
    /// Falls back to the first built-in when the active id matches nothing, so callers always get a
    /// theme.
    /// </summary>
    public static ThemeChoice Active => Find(_activeId) ?? FleckThemes.BuiltIns[0];

    /// <summary>Reads the user's theme file and applies the active theme.</summary>
    public static void Load() {
      try {
        if (File.Exists(PathJson)) {
          var d = JsonSerializer.Deserialize<Dto>(File.ReadAllText(PathJson));
          if (d != null) {
            Customs.Clear();
            foreach (var c in d.Custom ?? []) {
              if (string.IsNullOrWhiteSpace(c.Id)) continue;
              Customs.Add(BuildCustom(c.Id, c.Name ?? c.Id, SeedFromDto(c)));
            }
            // Customs are loaded first so a stored custom id can resolve; an unknown id leaves the
            // current choice unchanged.
            if (!string.IsNullOrWhiteSpace(d.ActiveId) && Find(d.ActiveId!) != null)
              _activeId = d.ActiveId!;
          }
        }
      } catch { /* corrupt file — keep whatever's active */ }
      // Runs even when the file is missing or unreadable, so a palette is always applied at
      // startup.
      FleckTheme.Apply(Active.Palette);
    }

    /// <summary>Switches to a theme by id (built-in or custom) and applies it.</summary>
    public static void SetActive(string id) {
      var c = Find(id);
      // An unknown or already-active id does nothing: no save and no Changed event.
      if (c == null || id == _activeId) return;
      _activeId = id;
      FleckTheme.Apply(c.Palette);
      Save();
      Changed?.Invoke();
    }

    /// <summary>
    /// Saves a custom theme — a new one when <paramref name="id"/> is null, otherwise an in-place
    /// edit of the existing theme with that id — and makes it active. Returns its id.
    /// </summary>
    public static string SaveCustom(string name, ThemeSeed seed, string? id = null) {
      name = string.IsNullOrWhiteSpace(name) ? "Custom" : name.Trim();
      // An id that matches no custom theme, including a built-in id, creates a new theme instead.
      var existing = id != null ? Customs.FirstOrDefault(c => c.Id == id) : null;
      if (existing != null) {
        var i = Customs.IndexOf(existing);
        // Replacing at the same index keeps the theme's place in display order.
        Customs[i] = BuildCustom(existing.Id, name, seed);     // edit in place, keep its id
        _activeId = existing.Id;
      } else {
        var newId = UniqueId(name);
        Customs.Add(BuildCustom(newId, name, seed));
        _activeId = newId;
      }
      FleckTheme.Apply(Active.Palette);
      Save();
      Changed?.Invoke();
      return _activeId;
    }

    /// <summary>Deletes a custom theme. Built-ins can't be removed.</summary>
    public static void DeleteCustom(string id) {
      var c = Customs.FirstOrDefault(x => x.Id == id);
      if (c == null) return;
      Customs.Remove(c);
      if (_activeId == id) {
        // The active theme is gone, so fall back to the default one.
        _activeId = FleckThemes.DefaultId;
        FleckTheme.Apply(Active.Palette);
      }
      Save();
      Changed?.Invoke();
    }

    private static ThemeChoice? Find(string id) => All().FirstOrDefault(c => c.Id == id);

    private static ThemeChoice BuildCustom(string id, string name, ThemeSeed seed)
        => new() { Id = id, BuiltIn = false, Name = name, Seed = seed, Palette = FleckTheme.Derive(seed) };

    /// <summary>Unique custom id from a name: "Sunset" → "custom-sunset", then -2 / -3 on conflict.</summary>
    private static string UniqueId(string name) {
      // "My Theme!" becomes "my-theme". Inner runs stay doubled ("a  b" becomes "a--b"); only the
      // ends are trimmed.
      var slug = new string(name.ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray()).Trim('-');
      if (slug.Length == 0) slug = "custom";
      var baseId = "custom-" + slug;
      var id = baseId; int n = 2;
      while (Find(id) != null) id = $"{baseId}-{n++}";
      return id;
    }

    private static void Save() {
      try {
        Directory.CreateDirectory(Dir);
        var dto = new Dto {
          ActiveId = _activeId,
          Custom = Customs.Select(c => new CustomDto {
            Id = c.Id, Name = c.Name ?? c.Id,
            Paper = Hex(c.Seed!.Paper), Ink = Hex(c.Seed.Ink), Accent = Hex(c.Seed.Accent),
            AccentDeep = Hex(c.Seed.AccentDeep), Danger = Hex(c.Seed.Danger),
            Gold = Hex(c.Seed.Gold), Info = Hex(c.Seed.Info),
          }).ToList(),
        };
        // Write failures are ignored, so the in-memory change stays while the file keeps its old
        // contents.
        File.WriteAllText(PathJson, JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = true }));
      } catch { }
    }

    /// <summary>
    /// Each missing or unreadable colour falls back to the default seed on its own.
    /// </summary>
    private static ThemeSeed SeedFromDto(CustomDto c) => new(
        Parse(c.Paper, FleckThemes.DefaultSeed.Paper),
        Parse(c.Ink, FleckThemes.DefaultSeed.Ink),
        Parse(c.Accent, FleckThemes.DefaultSeed.Accent),
        Parse(c.AccentDeep, FleckThemes.DefaultSeed.AccentDeep),
        Parse(c.Danger, FleckThemes.DefaultSeed.Danger),
        Parse(c.Gold, FleckThemes.DefaultSeed.Gold),
        Parse(c.Info, FleckThemes.DefaultSeed.Info));

    private static Color Parse(string? hex, Color fallback)
        => !string.IsNullOrWhiteSpace(hex) && Color.TryParse(hex!, out var c) ? c : fallback;

    /// <summary>
    /// Alpha is dropped, so reloaded colours come back opaque.
    /// </summary>
    private static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>
    /// Property names are the JSON keys; renaming one makes existing files lose that field.
    /// </summary>
    private sealed class Dto { public string ActiveId { get; set; } = ""; public List<CustomDto> Custom { get; set; } = new(); }
    private sealed class CustomDto {
      public string Id { get; set; } = "";
      public string Name { get; set; } = "";
      public string Paper { get; set; } = ""; public string Ink { get; set; } = "";
      public string Accent { get; set; } = ""; public string AccentDeep { get; set; } = "";
      public string Danger { get; set; } = ""; public string Gold { get; set; } = ""; public string Info { get; set; } = "";
    }
  }
}
