/*
 * Persists AppSettings as indented camelCase JSON in one file, by default in the user's roaming
 * application data folder. Load never throws and falls back to defaults. Save validates first and
 * throws before touching the disk if the settings are invalid.
 */
using System.Text.Json;

namespace CallerOverlay.Core.Configuration;

public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly string _filePath;

    public SettingsStore(string? filePath = null)
    {
        // A null path picks the default location; an explicit path is used exactly as given.
        _filePath = filePath ?? GetDefaultPath();
    }

    public string FilePath => _filePath;

    public AppSettings Load()
    {
        // Any failure, such as an unreadable file or malformed JSON, yields defaults, as does a
        // JSON null literal. Loaded values are not validated here.
        try
        {
            if (!File.Exists(_filePath))
            {
                return new AppSettings();
            }

            var json = File.ReadAllText(_filePath);
            // Properties absent from the file keep their initializer defaults.
            return JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings.Validate();

        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(settings, JsonOptions);
        File.WriteAllText(_filePath, json);
    }

    public static string GetDefaultPath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(appData, "CallerOverlay", "settings.json");
    }
}
