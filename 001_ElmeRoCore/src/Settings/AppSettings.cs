/*
 * Stores the user's settings (theme, manual flavor override, last published flavor, sidebar state,
 * language) as one indented JSON file, or in memory only. JsonSettingsStore reads the file once in
 * its constructor and exposes a single mutable AppSettings. Callers change its properties and then
 * call Save, which rewrites the whole object.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ElmeRo.Core.Api;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.Settings;

public sealed class AppSettings
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ThemeMode Theme { get; set; }

    /// <summary>
    /// Null flavors are left out of the file, so a missing key reads back as null.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ApiFlavor? FlavorOverride { get; set; }

    // Last flavor the server published — the fallback when the fetch cannot.
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ApiFlavor? PublishedFlavor { get; set; }

    public bool SidebarCollapsed { get; set; }

    public string Language { get; set; } = "ar";
}

public sealed class JsonSettingsStore : ISettingsStore
{
    private readonly string _path;
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public JsonSettingsStore(string path)
    {
        _path = path;
        Current = Load(path);
    }

    public AppSettings Current { get; }

    public void Save()
    {
        string? dir = Path.GetDirectoryName(_path);
        // GetDirectoryName returns an empty string for a bare file name, so in that case no
        // directory is created.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(_path, JsonSerializer.Serialize(Current, Json));
    }

    private static AppSettings Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                // A file holding JSON null becomes the defaults. Any read or parse exception is
                // swallowed below and also yields the defaults, and nothing is written back.
                var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Json) ?? new AppSettings();
                // A corrupt or fabricated file cannot make the shell look blank.
                loaded.Language = Localizer.Sanitize(loaded.Language);
                return loaded;
            }
        }
        catch (Exception)
        {
        }
        return new AppSettings();
    }
}

// No file, no disk: for tests and for hosts that shouldn't write settings.
public sealed class MemorySettingsStore : ISettingsStore
{
    public AppSettings Current { get; } = new();
    public int SaveCount { get; private set; }
    public void Save() => SaveCount++;
}
