using System.Text.Json;

namespace NorvaNo.Bootstrap.Core.LocalModels;

/// <summary>
/// Reads and writes <c>ollama-install.json</c> under the NorvaNo data root: the record of an
/// Ollama install NorvaNo made (<see cref="OllamaInstallManifest"/>). Its presence is what makes
/// <see cref="OllamaDetector"/> report the install as NorvaNo-managed.
/// </summary>
public static class OllamaInstallManifestStore
{
    private const string FileName = "ollama-install.json";

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static string GetPath(string dataDirectory) => Path.Combine(dataDirectory, FileName);

    /// <summary>Writes the manifest atomically (temp file, then move over the final path).</summary>
    public static async Task WriteAsync(string dataDirectory, OllamaInstallManifest manifest, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var path = GetPath(dataDirectory);
        Directory.CreateDirectory(dataDirectory);
        var tempPath = path + ".tmp";
        await File.WriteAllTextAsync(tempPath, JsonSerializer.Serialize(manifest, Options), ct).ConfigureAwait(false);
        File.Move(tempPath, path, overwrite: true);
    }

    /// <summary>The recorded manifest, or null when there is none or it cannot be read.</summary>
    public static async Task<OllamaInstallManifest?> ReadAsync(string dataDirectory, CancellationToken ct)
    {
        var path = GetPath(dataDirectory);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<OllamaInstallManifest>(stream, Options, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
