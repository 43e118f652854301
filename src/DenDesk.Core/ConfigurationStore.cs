using System.Text.Json;

namespace DenDesk.Core;

/// <summary>
/// Reads and writes the configuration as JSON, by default in settings.json beside the shortcut
/// backup folder.
/// </summary>
public sealed class ConfigurationStore
{
    private readonly string _path;

    public ConfigurationStore(string? path = null)
    {
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelreLin", "DenDesk", "settings.json");
    }

    /// <summary>
    /// Without a saved file, gives one empty category per id that ShortcutClassifier returns.
    /// </summary>
    public AppConfiguration Load()
    {
        if (File.Exists(_path)) return JsonSerializer.Deserialize<AppConfiguration>(File.ReadAllText(_path)) ?? new AppConfiguration();
        return new AppConfiguration
        {
            Categories =
            [
                new CategoryConfiguration { Id = "browsers", Name = "Браузеры" },
                new CategoryConfiguration { Id = "games", Name = "Игры" },
                new CategoryConfiguration { Id = "work", Name = "Работа" },
                new CategoryConfiguration { Id = "media", Name = "Медиа" },
                new CategoryConfiguration { Id = "other", Name = "Прочее" },
            ]
        };
    }

    public void Save(AppConfiguration configuration)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, JsonSerializer.Serialize(configuration, new JsonSerializerOptions { WriteIndented = true }));
    }
}
