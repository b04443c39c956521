using System.Text.Json;
using System.Text.Json.Serialization;
using NorvaNo.GatewayServer.Cost.PromptCache;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.Configuration;

/// <summary>
/// Local JSON file store for the prompt-cache settings. Backs
/// <c>prompt-cache.json</c> in the gateway data directory alongside
/// <c>network-policy.json</c>.
/// </summary>
/// <remarks>
/// <para>Atomic write via tmp+rename; static lock as in <see cref="NetworkPolicyStore"/>.</para>
/// <para>
/// Tolerates missing file, malformed JSON, AND invalid content — returns defaults and logs a warning,
/// so a hand-edited file can't brick the gateway, AND a bad admin PUT can't persist either
/// (<see cref="Write"/> throws on invalid content; controller validates first for clean 400s).
/// </para>
/// </remarks>
public sealed class PromptCacheSettingsStore
{
    public const string FileName = "prompt-cache.json";

    private readonly IOptions<GatewayOptions> m_options;
    private readonly ILogger<PromptCacheSettingsStore> m_logger;
    /// <summary>
    /// Enum values are stored as camelCase strings, so a file value that matches no enum member
    /// throws JsonException on read and yields defaults.
    /// </summary>
    private static readonly JsonSerializerOptions s_fileJson = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };
    /// <summary>
    /// Separate from NetworkPolicyStore's lock, so the two files are written independently.
    /// </summary>
    private static readonly object s_lock = new();

    public PromptCacheSettingsStore(IOptions<GatewayOptions> options, ILogger<PromptCacheSettingsStore> logger)
    {
        m_options = options;
        m_logger = logger;
    }

    private string FilePath => Path.Combine(m_options.Value.DataDirectory, FileName);

    /// <summary>Reads settings from disk; defaults when absent, malformed, or invalid.</summary>
    public PromptCacheSettingsDocument Read()
    {
        lock (s_lock)
        {
            return ReadUnlocked();
        }
    }

    /// <summary>
    /// Caller must hold s_lock.
    /// </summary>
    private PromptCacheSettingsDocument ReadUnlocked()
    {
        var path = FilePath;
        if (!File.Exists(path))
        {
            return new PromptCacheSettingsDocument();
        }

        try
        {
            var json = File.ReadAllText(path);
            var doc = JsonSerializer.Deserialize<PromptCacheSettingsDocument>(json, s_fileJson);
            if (doc is null)
            {
                m_logger.LogWarning("Prompt-cache settings at {Path} deserialized to null; using defaults.", path);
                return new PromptCacheSettingsDocument();
            }
            // Validation runs on read as well as write, so a hand-edited file with mode manual and
            // no retention falls back to defaults instead of reaching the gateway.
            var validationError = Validate(doc);
            if (validationError is not null)
            {
                m_logger.LogWarning(
                    "Prompt-cache settings at {Path} are invalid ({Error}); using defaults.", path, validationError);
                return new PromptCacheSettingsDocument();
            }
            // Returned as deserialized; unlike the network policy, no normalization happens on
            // read.
            return doc;
        }
        catch (Exception ex) when (ex is JsonException or IOException or NotSupportedException)
        {
            m_logger.LogWarning(ex, "Prompt-cache settings at {Path} are malformed; using defaults.", path);
            return new PromptCacheSettingsDocument();
        }
    }

    /// <summary>Persists the settings atomically; throws on content the controller would have rejected.</summary>
    public void Write(PromptCacheSettingsDocument doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        // Validated before taking the lock, so a rejected document never blocks other readers or
        // writers.
        var validationError = Validate(doc);
        if (validationError is not null)
        {
            // Defence in depth: even if a caller bypasses the admin-route validation, persisted
            // content is always one the gateway can act on.
            throw new ArgumentException($"Invalid prompt-cache settings: {validationError}", nameof(doc));
        }

        lock (s_lock)
        {
            WriteUnlocked(doc);
        }
    }

    /// <summary>
    /// Caller must hold s_lock. Temp file plus overwrite-move means a crash mid-write leaves the
    /// previous settings file intact.
    /// </summary>
    private void WriteUnlocked(PromptCacheSettingsDocument doc)
    {
        var path = FilePath;
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(doc, s_fileJson));
        File.Move(tmp, path, overwrite: true);
        m_logger.LogInformation(
            "Prompt-cache settings saved: mode={Mode} manualRetention={Manual} keepWarm={KeepWarm} killSwitch={Kill}.",
            doc.Mode, doc.ManualRetention, doc.KeepWarmEnabled, doc.KillSwitchEngaged);
    }

    /// <summary>
    /// Content validation shared by the controller (for 400 responses) and the persist guard.
    /// Returns null when valid, otherwise a short reason string.
    /// </summary>
    public static string? Validate(PromptCacheSettingsDocument doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        // ManualRetention is not checked for other modes; a stale value is kept and saved.
        if (doc.Mode == PromptCacheMode.Manual && doc.ManualRetention is null)
        {
            return "manualRetention is required when mode is manual.";
        }
        return null;
    }
}
