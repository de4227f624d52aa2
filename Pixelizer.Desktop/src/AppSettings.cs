using System.Text.Json;
using Pixelizer.Desktop.I18n;

namespace Pixelizer.Desktop;

/// <summary>
/// Small app-wide preferences — interface language, paper grain, the AI model profile —
/// persisted as %APPDATA%/Fleck/settings.json beside recents.json and themes.json.
/// <see cref="Changed"/> fires after every change.
/// </summary>
public static class AppSettings
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Fleck");
    private static readonly string PathJson = Path.Combine(Dir, "settings.json");

    public static event Action? Changed;

    public static AppLang Language { get; private set; } = AppLang.En;
    public static bool ShowGrain { get; private set; } = true;
    public static string? AiModelProfileId { get; private set; }

    /// <summary>Reads the settings file (defaults when missing or unreadable) and applies the
    /// language to the Localizer.</summary>
    public static void Load()
    {
        var d = new Dto();
        try
        {
            if (File.Exists(PathJson))
                d = JsonSerializer.Deserialize<Dto>(File.ReadAllText(PathJson)) ?? new Dto();
        }
        catch { /* corrupt file — defaults */ }
        Language = d.Language;
        ShowGrain = d.ShowGrain;
        AiModelProfileId = d.AiModelProfileId;
        Localizer.Instance.Language = Language;
        Changed?.Invoke();
    }

    public static void SetLanguage(AppLang lang)
    {
        Language = lang;
        Localizer.Instance.Language = lang;
        Save();
        Changed?.Invoke();
    }

    public static void SetShowGrain(bool on)
    {
        ShowGrain = on;
        Save();
        Changed?.Invoke();
    }

    public static void SetAiModelProfileId(string id)
    {
        AiModelProfileId = id;
        Save();
        Changed?.Invoke();
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            var dto = new Dto { Language = Language, ShowGrain = ShowGrain, AiModelProfileId = AiModelProfileId };
            File.WriteAllText(PathJson, JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    private sealed class Dto
    {
        public AppLang Language { get; set; } = AppLang.En;
        public bool ShowGrain { get; set; } = true;
        public string? AiModelProfileId { get; set; }
    }
}
