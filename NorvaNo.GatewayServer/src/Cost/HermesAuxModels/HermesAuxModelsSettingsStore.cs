using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.GatewayServer.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.Cost.HermesAuxModels;

/// <summary>
/// Parsed body of the persisted aux-models settings document. The settings are user
/// intent about Hermes' side-task (auxiliary) model routing — portable, serverless
/// — no Windows credential store. The credentials this plan DRIVES (the
/// <c>AUXILIARY_*</c> keys) already persist in <c>hermes.env</c>, so the document only
/// carries the routing. <see cref="OwnedKeys"/> is the routing-owned set: the exact
/// <c>AUXILIARY_*</c> keys the document claims, so a later merge removes every routing
/// key (including ones no longer present in the plan) yet never touches an unrelated
/// key. A key in <c>hermes.env</c> that is NOT here is user-authored, which is why the
/// save/load blend seeds the picker from the file's existing lines BEFORE applying this
/// document. Value semantics; no secret exists in this document at all.
/// </summary>
public sealed record HermesAuxModelsSettingsDocument
{
    /// <summary>Document schema version, <c>hermes-aux-models/v1</c>.</summary>
    public string Schema { get; init; } = "hermes-aux-models/v1";

    /// <summary>Master switch — off merges an agnostic
    /// <see cref="AuxClassificationMode.Unset"/> preamble so Hermes auto-classifies.</summary>
    public bool EnableAuxRouting { get; init; }

    /// <summary>Reveal the advanced tasks in the UI.</summary>
    public bool IncludeAdvanced { get; init; }

    /// <summary>Per-task routes keyed by Hermes task name.</summary>
    public IReadOnlyDictionary<string, AuxTaskRoute> Tasks { get; init; } =
        new Dictionary<string, AuxTaskRoute>(StringComparer.Ordinal);

    /// <summary>Frozen <c>AUXILIARY_*</c> keys the document owns — every
    /// routing key a save merged in, kept so an older apply is fully lifted later.</summary>
    public IReadOnlyList<HermesFailoverOwnedKey> OwnedKeys { get; init; } = Array.Empty<HermesFailoverOwnedKey>();

    /// <summary>Last write timestamp (diagnostics only).</summary>
    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>Project a restored document back into a Core plan for the byte-exact key deriver.</summary>
    public HermesAuxModelPlan ToPlan() => new()
    {
        Enabled = EnableAuxRouting,
        IncludeAdvanced = IncludeAdvanced,
        Tasks = new Dictionary<string, AuxTaskRoute>(Tasks, StringComparer.Ordinal)
    };
}

/// <summary>
/// Persists the Hermes aux-models document as one versioned JSON file under the
/// gateway's data directory — serverless, no Windows credential store.
/// Shape mirrors <see cref="NorvaNo.GatewayServer.Cost.HermesFailover.HermesFailoverSettingsStore"/>:
/// snake_case, tolerant read (a missing, malformed, or null-deserialized file yields
/// defaults and never throws), and an atomic temp-plus-<see cref="File.Move(string, string, bool)"/>
/// write under a process-wide lock. No secret is ever involved — every aux credential
/// still persists as its <c>AUXILIARY_*</c> line in <c>hermes.env</c>.
/// </summary>
public sealed class HermesAuxModelsSettingsStore
{
    /// <summary>File name inside <see cref="GatewayOptions.DataDirectory"/>.</summary>
    public const string FileName = "hermes-aux-models.json";

    // Single process-wide lock: these are rare, tiny writes from the loopback-only admin
    // forms; one shared lock is all the whole-file read-modify-write or read ever needs.
    private static readonly object s_lock = new();

    /// <summary>
    /// Snake_case names and camelCase enum strings define the on-disk format; changing either makes
    /// existing files read back with defaults for renamed members. Null members are left out when
    /// written, and on read their initializers stand.
    /// </summary>
    private static readonly JsonSerializerOptions s_fileJson = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    private readonly IOptions<GatewayOptions> _options;
    private readonly ILogger<HermesAuxModelsSettingsStore> _logger;

    /// <summary>Creates the store from the gateway options and logger.</summary>
    public HermesAuxModelsSettingsStore(IOptions<GatewayOptions> options, ILogger<HermesAuxModelsSettingsStore> logger)
    {
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Resolved on each access, so a changed DataDirectory option takes effect on the next read or
    /// write.
    /// </summary>
    private string FilePath => Path.Combine(_options.Value.DataDirectory, FileName);

    /// <summary>
    /// Reads the persisted document, or a default-valued one when the file is missing,
    /// blank, or unparseable. Never throws — fail-closed on the server side.
    /// </summary>
    public HermesAuxModelsSettingsDocument Read()
    {
        // Reads share the write lock so a read never lands between the temp write and the rename.
        lock (s_lock)
        {
            return ReadUnlocked();
        }
    }

    private HermesAuxModelsSettingsDocument ReadUnlocked()
    {
        string path = FilePath;
        // A missing file is the normal first-run state, so it returns defaults without a warning.
        if (!File.Exists(path))
        {
            return new HermesAuxModelsSettingsDocument();
        }

        try
        {
            HermesAuxModelsSettingsDocument? doc = JsonSerializer.Deserialize<HermesAuxModelsSettingsDocument>(
                File.ReadAllText(path), s_fileJson);
            // A file containing just "null" parses without error but yields null, so it is mapped
            // to defaults like a missing file.
            if (doc is null)
            {
                _logger.LogWarning("Hermes aux-models settings at {Path} deserialized to null; using defaults.", path);
                return new HermesAuxModelsSettingsDocument();
            }

            return doc;
        }
        catch (Exception ex) when (ex is JsonException or IOException or NotSupportedException)
        {
            // Tolerant by design: a hand-edit gone wrong degrades to "no saved aux
            // routing, leave the keys as they are" rather than erroring the read.
            _logger.LogWarning(ex, "Hermes aux-models settings at {Path} are malformed; using defaults.", path);
            return new HermesAuxModelsSettingsDocument();
        }
    }

    /// <summary>Atomically overwrites the persisted document (write-temp-then-rename under the lock).</summary>
    public void Write(HermesAuxModelsSettingsDocument doc)
    {
        // Rejects null before taking the lock, so a null document never creates the temp file.
        ArgumentNullException.ThrowIfNull(doc);
        lock (s_lock)
        {
            WriteUnlocked(doc);
        }
    }

    private void WriteUnlocked(HermesAuxModelsSettingsDocument doc)
    {
        string path = FilePath;
        string? dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            // The data directory may not exist on first save; CreateDirectory is a no-op when it
            // already does. An empty dir means a bare relative path, which needs no creation.
            Directory.CreateDirectory(dir);
        }

        // Write-temp-then-rename so a crash mid-write can never leave a half-file: the
        // real file is either the previous complete document or the new complete one.
        string tempPath = path + ".tmp";
        // The temp file sits beside the target so the rename stays on the same volume; a fixed
        // ".tmp" name is safe only because every writer holds s_lock.
        File.WriteAllText(tempPath, JsonSerializer.Serialize(doc, s_fileJson));
        // Rename over the existing file with overwrite so the saved file is only ever the old
        // complete document or the new one; without overwrite the move throws once a file exists.
        File.Move(tempPath, path, overwrite: true);
        // Counts only tasks whose route kind is not Off; owned keys are counted whatever the
        // plan holds.
        _logger.LogInformation(
            "Hermes aux-models settings saved: enabled={Enabled} routedTasks={Routed} ownedKeys={Owned}.",
            doc.EnableAuxRouting, doc.Tasks.Count(t => t.Value.Kind != AuxRouteKind.Off), doc.OwnedKeys.Count);
    }
}
