using System.Text.Json;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Small JSON state files under <c>&lt;data&gt;/config/</c>: camelCase, written through a side
/// file and a move, read as null when absent or unreadable.
/// </summary>
internal static class ConfigJsonFile
{
    /// <summary>
    /// Enums are stored by name, so renaming a member makes older files fail to read, and TryRead
    /// then returns null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    public static string GetPath(string dataDirectory, string fileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        return Path.Combine(dataDirectory, "config", fileName);
    }

    public static T? TryRead<T>(string dataDirectory, string fileName) where T : class
    {
        try
        {
            var path = GetPath(dataDirectory, fileName);
            // A blank data directory still throws, because ArgumentException is outside the catch
            // filter.
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public static void Write<T>(string dataDirectory, string fileName, T value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var path = GetPath(dataDirectory, fileName);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Readers only ever see a whole file. A .tmp file left by an interrupted write is
        // overwritten by the next write.
        var temporaryPath = path + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(value, JsonOptions));
        File.Move(temporaryPath, path, overwrite: true);
    }

    public static void Delete(string dataDirectory, string fileName)
    {
        var path = GetPath(dataDirectory, fileName);
        if (File.Exists(path))
            File.Delete(path);
    }
}
