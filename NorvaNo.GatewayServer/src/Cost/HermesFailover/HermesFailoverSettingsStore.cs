using System.Text.Json;
using Microsoft.Extensions.Options;
using NorvaNo.GatewayServer.Configuration;

namespace NorvaNo.GatewayServer.Cost.HermesFailover;

/// <summary>
/// Reads and writes <see cref="HermesFailoverSettingsDocument"/> at
/// <c>{GatewayOptions.DataDirectory}/hermes-failover.json</c>. Reads tolerate absence or a malformed
/// file by returning <see cref="HermesFailoverSettingsDocument"/> with defaults. Writes are atomic
/// (temp file + move) and serialized under a lock.
/// </summary>
public sealed class HermesFailoverSettingsStore(
    IOptions<GatewayOptions> options,
    ILogger<HermesFailoverSettingsStore> logger)
{
    public const string FileName = "hermes-failover.json";

    /// <summary>
    /// Static, so every store instance in the process shares one lock; reads and writes never
    /// interleave even if several instances exist.
    /// </summary>
    private static readonly object s_lock = new();

    // Persisted file: snake_case property names and camelCase enum values.
    // Enum parsing is case-insensitive and also accepts integer values.
    private static readonly JsonSerializerOptions s_fileJson = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private string FilePath => Path.Combine(options.Value.DataDirectory, FileName);

    public HermesFailoverSettingsDocument Read()
    {
        lock (s_lock) return ReadUnlocked();
    }

    private HermesFailoverSettingsDocument ReadUnlocked()
    {
        var path = FilePath;
        // A missing file means settings were never saved, so defaults apply without logging a
        // warning.
        if (!File.Exists(path)) return new HermesFailoverSettingsDocument();
        try
        {
            var doc = JsonSerializer.Deserialize<HermesFailoverSettingsDocument>(File.ReadAllText(path), s_fileJson);
            if (doc is null)
            {
                logger.LogWarning("Hermes failover settings at {Path} deserialized to null; using defaults.", path);
                return new HermesFailoverSettingsDocument();
            }
            return doc;
        }
        catch (Exception ex) when (ex is JsonException or IOException or NotSupportedException)
        {
            logger.LogWarning(ex, "Hermes failover settings at {Path} are malformed; using defaults.", path);
            return new HermesFailoverSettingsDocument();
        }
    }

    public void Write(HermesFailoverSettingsDocument doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        lock (s_lock) WriteUnlocked(doc);
    }

    private void WriteUnlocked(HermesFailoverSettingsDocument doc)
    {
        var path = FilePath;
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

        var tempPath = path + ".tmp";
        // The full file is written to the temp path first. If serialization or the write fails,
        // the existing settings file is left as it was.
        File.WriteAllText(tempPath, JsonSerializer.Serialize(doc, s_fileJson));
        // Replacing the file with a move means readers see either the old file or the new one,
        // never a partial write. A leftover temp file from a failed write is simply overwritten on
        // the next save.
        File.Move(tempPath, path, overwrite: true);
        logger.LogInformation("Hermes failover settings saved: enabled={Enabled} ownedKeys={Owned}.", doc.EnableFailover, doc.OwnedKeys.Count);
    }
}
