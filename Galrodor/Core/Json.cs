using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galrodor.Core;

/// <summary>The one JSON shape for every file in the data folder and every page message.</summary>
public static class Json
{
    public static readonly JsonSerializerOptions Opts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>A missing or unreadable file gives a new T.</summary>
    public static T Load<T>(string path) where T : new()
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Opts) ?? new T() : new T(); }
        catch { return new T(); }
    }

    /// <summary>Writes the file in place, creating its folder first when it is missing.</summary>
    public static void Save<T>(string path, T value)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, JsonSerializer.Serialize(value, Opts));
    }
}
