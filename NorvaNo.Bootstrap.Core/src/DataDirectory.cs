using System.Text.Json;
using NorvaNo.Bootstrap.Core.Models;

namespace NorvaNo.Bootstrap.Core;

/// <summary>
/// Manages the data directory structure. Creates subdirectories, checks setup state,
/// and writes/reads bootstrap.json configuration after setup completes.
/// </summary>
public static class DataDirectory
{
    /// <summary>
    /// Only the marker's existence counts as setup being complete. The timestamp written into it is
    /// never read back here.
    /// </summary>
    private const string SetupCompleteMarker = ".setup-complete";
    private const string ConfigFileName = "bootstrap.json";

    /// <summary>
    /// Ensures the data directory and all required subdirectories exist.
    /// Safe to call multiple times.
    /// </summary>
    public static void EnsureCreated(string dataDirectoryPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectoryPath);

        // CreateDirectory does nothing when a folder already exists, which is why repeated calls
        // are harmless.
        Directory.CreateDirectory(dataDirectoryPath);
        Directory.CreateDirectory(Path.Combine(dataDirectoryPath, "db"));
        Directory.CreateDirectory(Path.Combine(dataDirectoryPath, "logs"));
        Directory.CreateDirectory(Path.Combine(dataDirectoryPath, "keys"));
    }

    /// <summary>
    /// Returns true if setup has been completed (marker file exists).
    /// </summary>
    public static bool IsSetupComplete(string dataDirectoryPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectoryPath);
        return File.Exists(Path.Combine(dataDirectoryPath, SetupCompleteMarker));
    }

    /// <summary>
    /// Writes the setup-complete marker file with a timestamp.
    /// </summary>
    public static void MarkSetupComplete(string dataDirectoryPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectoryPath);
        // Creates the folders first, so marking a brand-new path does not fail on a missing
        // directory.
        EnsureCreated(dataDirectoryPath);
        File.WriteAllText(
            Path.Combine(dataDirectoryPath, SetupCompleteMarker),
            DateTimeOffset.UtcNow.ToString("O"));
    }

    /// <summary>
    /// Writes the bootstrap.json configuration file with all setup results.
    /// </summary>
    public static async Task WriteConfigAsync(
        string dataDirectoryPath,
        SetupResult result,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectoryPath);

        EnsureCreated(dataDirectoryPath);

        var configPath = Path.Combine(dataDirectoryPath, ConfigFileName);
        // Uses the source-generated context, so SetupResult must stay registered in
        // SetupResultJsonContext.
        var json = JsonSerializer.Serialize(result, SetupResultJsonContext.Default.SetupResult);
        // Replaces any existing config file in full.
        await File.WriteAllTextAsync(configPath, json, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the bootstrap.json configuration file. Returns null if not found.
    /// </summary>
    public static async Task<SetupResult?> ReadConfigAsync(
        string dataDirectoryPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectoryPath);

        var configPath = Path.Combine(dataDirectoryPath, ConfigFileName);
        if (!File.Exists(configPath))
            return null;

        var json = await File.ReadAllTextAsync(configPath, cancellationToken).ConfigureAwait(false);
        // A file holding the JSON literal null also yields null, and malformed content throws
        // JsonException.
        return JsonSerializer.Deserialize(json, SetupResultJsonContext.Default.SetupResult);
    }
}
