/*
 * Stores the heartbeat-collapse switches as indented snake_case JSON and reads them back,
 * returning defaults for a missing or unparseable file. Read and Write share one process-wide
 * lock. Write replaces the file through a temporary copy, so a reader never sees a half-written
 * document.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorvaNo.GatewayServer.Configuration;

namespace NorvaNo.GatewayServer.Cost.Heartbeat;

/// <summary>
/// <c>heartbeat-collapse.json</c> in the gateway data directory (snake_case, tmp+rename). A
/// missing or malformed file reads as the defaults.
/// </summary>
public sealed class HeartbeatCollapseSettingsStore
{
    public const string FileName = "heartbeat-collapse.json";

    /// <summary>
    /// Static so that every instance of the store serializes its access to the same file, not only
    /// calls made through one instance.
    /// </summary>
    private static readonly object s_lock = new();
    private static readonly JsonSerializerOptions s_fileJson = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    private readonly IOptions<GatewayOptions> _options;
    private readonly ILogger<HeartbeatCollapseSettingsStore> _logger;

    public HeartbeatCollapseSettingsStore(IOptions<GatewayOptions> options, ILogger<HeartbeatCollapseSettingsStore> logger)
    {
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Recomputed from the options on each use, so it follows the DataDirectory value current at
    /// that moment.
    /// </summary>
    private string FilePath => Path.Combine(_options.Value.DataDirectory, FileName);

    public HeartbeatCollapseSettingsDocument Read()
    {
        lock (s_lock)
        {
            if (!File.Exists(FilePath))
            {
                return new HeartbeatCollapseSettingsDocument();
            }

            try
            {
                return JsonSerializer.Deserialize<HeartbeatCollapseSettingsDocument>(File.ReadAllText(FilePath), s_fileJson) ?? new HeartbeatCollapseSettingsDocument();
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                _logger.LogWarning(ex, "Heartbeat-collapse settings at {Path} are unreadable; using defaults.", FilePath);
                return new HeartbeatCollapseSettingsDocument();
            }
        }
    }

    public void Write(HeartbeatCollapseSettingsDocument doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        lock (s_lock)
        {
            // Makes sure a fresh data directory exists before the first write.
            Directory.CreateDirectory(_options.Value.DataDirectory);
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(doc, s_fileJson));
            // The rename with overwrite swaps in the complete file. The .tmp name is fixed, and
            // the lock keeps two writes in this process from using it at once.
            File.Move(temp, FilePath, overwrite: true);
        }
    }
}
