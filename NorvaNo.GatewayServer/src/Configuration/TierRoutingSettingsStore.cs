using System.Text.Json;
using System.Text.Json.Serialization;
using NorvaNo.Contracts.Cost;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.Configuration;

/// <summary>
/// Per-agent override block on the tier-routing settings file (<c>tier-routing.json</c>). Wire format: snake_case JSON
/// with omit-when-null.
/// </summary>
public sealed record RoutingAgentOverride
{
    /// <summary>When set, bypasses analysis and routing and uses the agent's selected model verbatim.</summary>
    public bool OptOut { get; init; }

    /// <summary>Per-agent profile fields merged over the global block; ignored when <see cref="OptOut"/> is set.</summary>
    public TierRoutingProfile? Profile { get; init; }
}

/// <summary>
/// File-backed storage for the internal tier-routing settings, including per-agent overrides, kept in its own file
/// under the data directory.
/// </summary>
/// <remarks>
/// Every read returns a document (a missing or corrupt file falls back to defaults, the bad file is never deleted),
/// and every write validates first — a structurally invalid document throws rather than persisting.
/// </remarks>
public sealed class TierRoutingSettingsStore
{
    public const string FileName = "tier-routing.json";

    /// <summary>
    /// Static, so every store instance in the process shares one lock over the single file;
    /// separate processes are not serialised by it.
    /// </summary>
    private static readonly Lock s_lock = new();
    private static readonly JsonSerializerOptions s_fileJson = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };

    private readonly IOptions<GatewayOptions> _options;
    private readonly ILogger<TierRoutingSettingsStore> _logger;

    public TierRoutingSettingsStore(IOptions<GatewayOptions> options, ILogger<TierRoutingSettingsStore> logger)
    {
        _options = options;
        _logger = logger;
    }

    private string FilePath => Path.Combine(_options.Value.DataDirectory, FileName);

    /// <summary>
    /// Read the tier-routing settings. Returns defaults when the file is missing, corrupt, or invalid; never throws
    /// on a bad file.
    /// </summary>
    public TierRoutingSettingsDocument Read()
    {
        lock (s_lock)
        {
            return ReadUnlocked();
        }
    }

    private TierRoutingSettingsDocument ReadUnlocked()
    {
        string path = FilePath;
        // A missing file is the normal first-run case and is returned as defaults without a
        // warning.
        if (!File.Exists(path))
        {
            return new TierRoutingSettingsDocument();
        }

        try
        {
            // A JSON literal null deserialises to a null document rather than throwing, hence the
            // separate check below.
            var doc = JsonSerializer.Deserialize<TierRoutingSettingsDocument>(File.ReadAllText(path), s_fileJson);
            if (doc is null)
            {
                _logger.LogWarning("Tier-routing settings at {Path} deserialized to null; using defaults.", path);
                return new TierRoutingSettingsDocument();
            }

            string? problem = Validate(doc);
            if (problem is not null)
            {
                _logger.LogWarning("Tier-routing settings at {Path} are invalid ({Error}); using defaults.", path, problem);
                // A file that parses but fails validation is left on disk untouched; the next
                // successful Write replaces it.
                return new TierRoutingSettingsDocument();
            }

            return doc;
        }
        catch (Exception ex) when (ex is JsonException or IOException or NotSupportedException)
        {
            _logger.LogWarning(ex, "Tier-routing settings at {Path} are malformed; using defaults.", path);
            return new TierRoutingSettingsDocument();
        }
    }

    /// <summary>
    /// Persist the document, replacing the file through a temporary file. Throws on a structurally invalid document.
    /// </summary>
    public void Write(TierRoutingSettingsDocument doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        // Validation runs outside the lock, so a rejected document never blocks readers.
        string? problem = Validate(doc);
        if (problem is not null)
        {
            throw new ArgumentException($"Invalid tier-routing settings: {problem}", nameof(doc));
        }

        lock (s_lock)
        {
            WriteUnlocked(doc);
        }
    }

    private void WriteUnlocked(TierRoutingSettingsDocument doc)
    {
        string path = FilePath;
        string? dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            // The data directory is created on first write; reads never create it.
            Directory.CreateDirectory(dir);
        }

        // The fixed temp name is safe only because every writer in this process holds the lock;
        // writing the whole file first means a crash leaves the old file intact instead of a
        // truncated one.
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(doc, s_fileJson));
        // Overwrite replaces the existing file in one step, so readers see either the old document
        // or the new one.
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Structural validation shared by <see cref="Read"/> and <see cref="Write"/>. Returns null when the document is OK,
    /// or a human-readable problem string otherwise.
    /// </summary>
    public static string? Validate(TierRoutingSettingsDocument doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        // Only empty or whitespace agent keys are rejected here; the override contents themselves
        // are not checked.
        if (doc.PerAgentOverrides.Any(kv => string.IsNullOrWhiteSpace(kv.Key)))
        {
            return "perAgentOverrides must not contain empty agent keys.";
        }

        return null;
    }
}
