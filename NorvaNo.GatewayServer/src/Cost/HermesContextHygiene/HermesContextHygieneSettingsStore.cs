using System.Text.Json;
using System.Text.Json.Serialization;
using NorvaNo.GatewayServer.Configuration;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.Cost.HermesContextHygiene;

/// <summary>
/// File-backed store for Hermes' context-hygiene settings + owned-key
/// list (<c>&lt;data&gt;/hermes-context-hygiene.json</c>).
/// A JSON file under
/// <see cref="GatewayOptions.DataDirectory" />, a process-wide lock for
/// writes, atomic temp+rename. Reads are tolerant of missing/corrupt
/// files (logs a warning and returns defaults).
/// </summary>
public sealed class HermesContextHygieneSettingsStore
{
    /// <summary>File name relative to the data directory.</summary>
    public const string FileName = "hermes-context-hygiene.json";

    /// <summary>
    /// Static so every instance in the process shares one lock; a per-instance lock would let two
    /// stores race on the same file and the same ".tmp" path.
    /// </summary>
    private static readonly object s_lock = new();

    /// <summary>
    /// Snake-case names and camelCase enum strings define the on-disk format, so changing either
    /// makes existing files read back with default values for the renamed members.
    /// </summary>
    private static readonly JsonSerializerOptions s_fileJson = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private readonly IOptions<GatewayOptions> _options;
    private readonly ILogger<HermesContextHygieneSettingsStore> _logger;

    public HermesContextHygieneSettingsStore(
        IOptions<GatewayOptions> options,
        ILogger<HermesContextHygieneSettingsStore> logger)
    {
        _options = options;
        _logger = logger;
    }

    private string FilePath => Path.Combine(_options.Value.DataDirectory, FileName);

    /// <summary>
    /// Snapshot of the persisted state. Falls back to a fresh
    /// <see cref="HermesContextHygieneSettingsDocument" /> when the file
    /// is missing or malformed.
    /// </summary>
    public HermesContextHygieneSettingsDocument Read()
    {
        // Reads take the write lock too, so a read never overlaps a temp-file write or rename made
        // through this store.
        lock (s_lock)
        {
            return ReadUnlocked();
        }
    }

    private HermesContextHygieneSettingsDocument ReadUnlocked()
    {
        var path = FilePath;
        // A missing file is the normal first-run state and returns defaults without logging a
        // warning.
        if (!File.Exists(path))
        {
            return new HermesContextHygieneSettingsDocument();
        }
        try
        {
            var raw = File.ReadAllText(path);
            var doc = JsonSerializer.Deserialize<HermesContextHygieneSettingsDocument>(raw, s_fileJson);
            // A file whose whole content is the JSON literal null deserializes to null instead of
            // throwing.
            if (doc is null)
            {
                _logger.LogWarning(
                    "Hermes context-hygiene settings at {Path} deserialized to null; using defaults.",
                    path);
                return new HermesContextHygieneSettingsDocument();
            }
            return doc;
        }
        catch (Exception ex)
            when (ex is JsonException or IOException or NotSupportedException)
        {
            _logger.LogWarning(
                ex,
                "Hermes context-hygiene settings at {Path} are malformed; using defaults.",
                path);
            return new HermesContextHygieneSettingsDocument();
        }
    }

    /// <summary>
    /// Atomically replaces the persisted doc.
    /// <see cref="HermesContextHygieneSettingsDocument.UpdatedAt" />
    /// is the caller's responsibility.
    /// </summary>
    public void Write(HermesContextHygieneSettingsDocument doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        lock (s_lock)
        {
            WriteUnlocked(doc);
        }
    }

    private void WriteUnlocked(HermesContextHygieneSettingsDocument doc)
    {
        var path = FilePath;
        // When DataDirectory is empty the path has no directory part, so nothing is created and
        // the file lands in the working directory.
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        // The fixed temp name is only safe because writes are serialized by the static lock.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(doc, s_fileJson));
        // The rename swaps the whole file in one step, so readers see either the old or the new
        // content and never a partly written file.
        File.Move(tmp, path, overwrite: true);
        _logger.LogInformation(
            "Hermes context-hygiene settings saved: enabled={Enabled} ownedKeys={Owned}.",
            doc.EnableHygiene,
            doc.OwnedKeys.Count);
    }
}
