/*
 * Saves agent config snapshots as indented JSON, one file per record named by its id, and lists,
 * reads and deletes them. Save and SaveRaw give each record a fresh time-ordered id and UTC time,
 * then Write puts it on disk. List and Get read files back through ReadFile, which skips
 * unreadable ones. Writes and deletes in this process share one lock; reads take none.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Pre-write and manual snapshots of agent configs, one JSON file each under
/// <c>&lt;data&gt;/snapshots/config/</c>.
/// </summary>
public static class OpenClawConfigSnapshotStore
{
    /// <summary>
    /// One options instance serves both writing and reading, so ReadFile parses exactly the form
    /// Write produced.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new() { WriteIndented = true };
    /// <summary>
    /// Serialises writes and deletes within this process only.
    /// </summary>
    private static readonly object s_lock = new();

    /// <summary>Where snapshot failures are logged; the host may replace it.</summary>
    public static ILogger Logger { get; set; } = NullLogger.Instance;

    public static string GetDirectory() =>
        Path.Combine(OpenClawService.GetNorvaNoDataDirectory(), "snapshots", "config");

    /// <summary>Saves the user-canonical openclaw.json subset.</summary>
    public static OpenClawConfigSnapshotRecord Save(string trigger, string? label, JsonObject userConfig, string? openClawVersion) =>
        Write(new OpenClawConfigSnapshotRecord
        {
            Id = NewId(),
            CreatedAt = DateTimeOffset.UtcNow,
            Trigger = trigger,
            Label = label,
            OpenClawVersion = openClawVersion,
            UserConfig = (JsonObject)userConfig.DeepClone(),
        });

    /// <summary>Saves an agent's raw config text (Hermes config.yaml).</summary>
    public static OpenClawConfigSnapshotRecord SaveRaw(
        string trigger,
        string? label,
        string rawText,
        string agent,
        string? version = null) =>
        Write(new OpenClawConfigSnapshotRecord
        {
            Id = NewId(),
            CreatedAt = DateTimeOffset.UtcNow,
            Trigger = trigger,
            Label = label,
            OpenClawVersion = version,
            Agent = agent,
            RawText = rawText,
        });

    /// <summary>All snapshots, newest first.</summary>
    public static IReadOnlyList<ConfigSnapshotMetadata> List()
    {
        // A folder that was never created, because nothing was saved yet, lists as empty.
        var dir = GetDirectory();
        if (!Directory.Exists(dir))
            return Array.Empty<ConfigSnapshotMetadata>();

        // Files that fail to parse, or vanish between listing and reading, come back null and are
        // dropped. The order comes from each record's CreatedAt, not the file name.
        return Directory.EnumerateFiles(dir, "*.json")
            .Select(path => ReadFile(path))
            .OfType<OpenClawConfigSnapshotRecord>()
            .OrderByDescending(r => r.CreatedAt)
            .Select(r => new ConfigSnapshotMetadata(r.Id, r.CreatedAt, r.Trigger, r.Label, r.OpenClawVersion, r.Agent))
            .ToList();
    }

    /// <summary>
    /// An id holding anything but ASCII letters, digits and '-' returns null without touching the
    /// disk.
    /// </summary>
    public static OpenClawConfigSnapshotRecord? Get(string id) =>
        IsValidId(id) ? ReadFile(Path.Combine(GetDirectory(), id + ".json")) : null;

    public static bool Delete(string id)
    {
        if (!IsValidId(id))
            return false;
        var path = Path.Combine(GetDirectory(), id + ".json");
        // The existence check and the delete share the lock, so of two deletes of one id in this
        // process only the first returns true.
        lock (s_lock)
        {
            if (!File.Exists(path))
                return false;
            File.Delete(path);
            return true;
        }
    }

    private static OpenClawConfigSnapshotRecord Write(OpenClawConfigSnapshotRecord record)
    {
        var dir = GetDirectory();
        lock (s_lock)
        {
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, record.Id + ".json");
            // Writing to .tmp and then moving it into place means a reader never meets a
            // half-written file under the final name.
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(record, s_json));
            File.Move(path + ".tmp", path, overwrite: true);
        }

        return record;
    }

    private static OpenClawConfigSnapshotRecord? ReadFile(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<OpenClawConfigSnapshotRecord>(File.ReadAllText(path), s_json)
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // The file is logged and skipped, so one bad snapshot does not fail List or Get.
            Logger.LogWarning(ex, "Unreadable config snapshot {Path} skipped.", path);
            return null;
        }
    }

    // Sortable by time, unique within a process: yyyyMMddTHHmmssfff plus a short random suffix.
    private static string NewId() =>
        DateTimeOffset.UtcNow.ToString("yyyyMMdd'T'HHmmssfff") + "-" + Guid.NewGuid().ToString("N")[..8];

    // Ids name files, so only the characters NewId produces are accepted.
    private static bool IsValidId(string id) =>
        !string.IsNullOrWhiteSpace(id) && id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');
}
