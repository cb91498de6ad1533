/*
 * Persists AppSettings as indented camelCase JSON at the path given to the constructor. Load falls
 * back to defaults when the file is missing, unreadable or malformed. Save writes a temporary file
 * in the same folder and then moves it over the target.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelsaVik.Core.Settings;

public sealed class JsonSettingsStore(string path) : ISettingsStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AI Reply", "settings.json");

    public AppSettings Load()
    {
        try
        {
            if (!File.Exists(path)) return new AppSettings();
            // A file containing the JSON literal null deserializes to null, which also yields
            // defaults.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Options) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        // The temp file sits beside the target, so a failed write leaves the existing settings
        // file untouched.
        var temp = Path.Combine(directory, $".settings-{Guid.NewGuid():N}.tmp");
        File.WriteAllText(temp, JsonSerializer.Serialize(settings, Options));
        File.Move(temp, path, true);
    }
}
