using System.Text.Json;
using System.Text.Json.Serialization;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Bootstrap.Core.Integrations;

/// <summary>
/// Read/write helpers for <c>&lt;data_dir&gt;/data/mcp-upstreams.json</c>.
///
/// Whole file is rewritten on each mutation via temp-file-then-rename.
/// Concurrent mutations are serialised through a lock on this class.
/// </summary>
public static class McpUpstreams
{
    private const string RegistryFileName = "mcp-upstreams.json";
    private const string SchemaUrl = "https://norvano.example/schemas/mcp-upstreams/v1.json";
    private const int CurrentVersion = 1;

    private static readonly object s_lock = new();

    /// <summary>
    /// Read the registry. Returns a copy of the dictionary so callers don't
    /// see mutations affect the file unless they explicitly write back.
    /// </summary>
    public static IReadOnlyDictionary<string, UpstreamRecord> ReadAll()
    {
        // Reads share the lock with writers so a read never observes the registry between a temp
        // write and its rename.
        lock (s_lock)
        {
            var file = LoadOrEmpty();
            // Copies with ordinal keys so callers get case-sensitive lookups and never hold the
            // deserialized instance.
            return new Dictionary<string, UpstreamRecord>(file.Upstreams, StringComparer.Ordinal);
        }
    }

    /// <summary>Get a single record by instance id, or null if missing.</summary>
    public static UpstreamRecord? Get(string instanceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(instanceId);
        lock (s_lock)
        {
            var file = LoadOrEmpty();
            return file.Upstreams.TryGetValue(instanceId, out var rec) ? rec : null;
        }
    }

    /// <summary>
    /// Insert the record under <paramref name="instanceId"/>. Returns false if
    /// a record with that id already exists.
    /// </summary>
    public static bool TryAdd(string instanceId, UpstreamRecord record)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(instanceId);
        ArgumentNullException.ThrowIfNull(record);
        lock (s_lock)
        {
            var file = LoadOrEmpty();
            // Add-only: an existing id is left untouched and no file is written, so a duplicate
            // add costs only a read.
            if (file.Upstreams.ContainsKey(instanceId)) return false;
            // Copies before inserting because the loaded dictionary is exposed as read-only.
            var updated = new Dictionary<string, UpstreamRecord>(file.Upstreams, StringComparer.Ordinal)
            {
                [instanceId] = record
            };
            Save(new McpUpstreamsFile
            {
                Schema = SchemaUrl,
                Version = CurrentVersion,
                Upstreams = updated
            });
            return true;
        }
    }

    /// <summary>Remove the record under <paramref name="instanceId"/>. Returns true if it existed.</summary>
    public static bool Remove(string instanceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(instanceId);
        lock (s_lock)
        {
            var file = LoadOrEmpty();
            // Missing id returns early without rewriting the file.
            if (!file.Upstreams.ContainsKey(instanceId)) return false;
            var updated = new Dictionary<string, UpstreamRecord>(file.Upstreams, StringComparer.Ordinal);
            updated.Remove(instanceId);
            Save(new McpUpstreamsFile
            {
                Schema = SchemaUrl,
                Version = CurrentVersion,
                Upstreams = updated
            });
            return true;
        }
    }

    private static string GetRegistryPath()
        => Path.Combine(OpenClawService.GetNorvaNoDataDirectory(), RegistryFileName);

    /// <summary>
    /// Missing file, a JSON null literal and unparsable JSON all read as an empty registry; I/O
    /// errors still propagate.
    /// </summary>
    private static McpUpstreamsFile LoadOrEmpty()
    {
        var path = GetRegistryPath();
        if (!File.Exists(path))
        {
            return Empty();
        }

        try
        {
            var json = File.ReadAllText(path);
            var file = JsonSerializer.Deserialize(json, McpUpstreamsJsonContext.Default.McpUpstreamsFile);
            // A file containing just null deserializes to null, which is mapped to empty here.
            return file ?? Empty();
        }
        catch (JsonException)
        {
            // Corrupt file: treat as empty; the next successful write replaces it.
            return Empty();
        }
    }

    /// <summary>
    /// Ordinal comparer keeps ids case-sensitive, matching the copies made in ReadAll, TryAdd and
    /// Remove.
    /// </summary>
    private static McpUpstreamsFile Empty()
        => new()
        {
            Schema = SchemaUrl,
            Version = CurrentVersion,
            Upstreams = new Dictionary<string, UpstreamRecord>(StringComparer.Ordinal)
        };

    private static void Save(McpUpstreamsFile file)
    {
        var path = GetRegistryPath();
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Fixed temp name is only race-free because every Save runs under s_lock.
        var tempPath = path + ".tmp";
        var json = JsonSerializer.Serialize(file, McpUpstreamsJsonContext.Default.McpUpstreamsFile);
        File.WriteAllText(tempPath, json);
        // Rename with overwrite replaces the file in one step, so readers see either the old or
        // the new registry, never a partial write.
        File.Move(tempPath, path, overwrite: true);
    }
}
