using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.Configuration;

/// <summary>
/// Local JSON file store for the network policy. Backs the
/// <c>network-policy.json</c> file in the gateway data directory.
/// </summary>
/// <remarks>
/// <para>
/// Atomic write via tmp+rename. Concurrent read/write protected by a static lock —
/// admin Apply and policy reads are both rare so contention is nil.
/// </para>
/// <para>
/// The store also rehydrates <see cref="GatewayOptions.AllowedDomains"/> on boot so
/// <see cref="Hosting.NetworkPolicyHostedService"/> can push the union into HttpGuard's
/// allowlist before the first request fires. The <see cref="NetworkPolicyDocument.AllowedHosts"/>
/// list is the source of truth; <c>AllowedDomains</c> is a derived cache that
/// <see cref="Write"/> refreshes.
/// </para>
/// <para>
/// Tolerates missing file and malformed JSON — returns an empty document and logs a
/// warning. This protects the gateway against operator edits that would otherwise
/// brick startup.
/// </para>
/// </remarks>
public sealed class NetworkPolicyStore
{
    public const string FileName = "network-policy.json";

    private readonly IOptions<GatewayOptions> m_options;
    private readonly ILogger<NetworkPolicyStore> m_logger;
    private static readonly JsonSerializerOptions s_fileJson = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
    /// <summary>
    /// One lock shared by every instance, so two store objects over the same data directory still
    /// serialize their reads and writes.
    /// </summary>
    private static readonly object s_lock = new();

    public NetworkPolicyStore(IOptions<GatewayOptions> options, ILogger<NetworkPolicyStore> logger)
    {
        m_options = options;
        m_logger = logger;
    }

    /// <summary>
    /// Resolved on each access, so a changed DataDirectory takes effect on the next read or write.
    /// </summary>
    private string FilePath => Path.Combine(m_options.Value.DataDirectory, FileName);

    /// <summary>Reads the policy document from disk; returns an empty document if absent or malformed.</summary>
    public NetworkPolicyDocument Read()
    {
        lock (s_lock)
        {
            return ReadUnlocked();
        }
    }

    /// <summary>
    /// Caller must hold s_lock; RehydrateCache calls this directly because the lock is not
    /// re-entered through Read.
    /// </summary>
    private NetworkPolicyDocument ReadUnlocked()
    {
        var path = FilePath;
        if (!File.Exists(path))
        {
            return new NetworkPolicyDocument();
        }

        try
        {
            var json = File.ReadAllText(path);
            // A file holding just the JSON literal null yields null here rather than throwing.
            var doc = JsonSerializer.Deserialize<NetworkPolicyDocument>(json, s_fileJson);
            if (doc is null)
            {
                m_logger.LogWarning(
                    "Network policy file at {Path} deserialized to null; treating as empty.",
                    path);
                return new NetworkPolicyDocument();
            }
            // Normalize on read in case the operator hand-edited the file with uppercase,
            // a scheme or a path. Strip empty entries left behind by a previous bad edit.
            var normalized = doc with
            {
                AllowedHosts = (doc.AllowedHosts ?? Enumerable.Empty<AllowedHostEntry>())
                    .Select(e => e with { Host = NormalizeHost(e.Host) })
                    .Where(e => !string.IsNullOrWhiteSpace(e.Host))
                    .ToList(),
            };
            return normalized;
        }
        catch (Exception ex) when (ex is JsonException or IOException or NotSupportedException)
        {
            m_logger.LogWarning(ex,
                "Network policy file at {Path} is malformed; treating as empty.", path);
            return new NetworkPolicyDocument();
        }
    }

    /// <summary>
    /// Persists the policy document atomically and updates
    /// <see cref="GatewayOptions.AllowedDomains"/> so HttpGuard observes the change through
    /// <c>IOptionsMonitor</c>. Caller deduplicates — this method writes verbatim.
    /// </summary>
    public void Write(NetworkPolicyDocument doc)
    {
        ArgumentNullException.ThrowIfNull(doc);

        lock (s_lock)
        {
            var path = FilePath;
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // The temp file sits in the same directory so the move is a rename, and a reader never
            // sees a half-written policy file.
            var tmp = path + ".tmp";
            var json = JsonSerializer.Serialize(doc, s_fileJson);
            File.WriteAllText(tmp, json);
            // overwrite: true replaces the previous policy file; without it the second save would
            // throw because the file exists.
            File.Move(tmp, path, overwrite: true);

            var hosts = ToHostList(doc.AllowedHosts);
            // Updated only after the move succeeds; if the write or move throws, AllowedDomains
            // keeps its previous value.
            m_options.Value.AllowedDomains = hosts;
            m_logger.LogInformation(
                "Network policy: {Count} hosts saved.", hosts.Count);
        }
    }

    /// <summary>Reads the allowlist from disk (normalized, deduplicated and sorted).</summary>
    public IReadOnlyList<string> GetAllowedHosts()
    {
        // Read takes the lock itself, so this method must not be called while s_lock is held.
        return ToHostList(Read().AllowedHosts);
    }

    /// <summary>
    /// Boot rehydration: reads the file and pushes hosts into <see cref="GatewayOptions.AllowedDomains"/>.
    /// Caller is the boot <c>IHostedService</c>; idempotent.
    /// </summary>
    public IReadOnlyList<string> RehydrateCache()
    {
        lock (s_lock)
        {
            var hosts = ToHostList(ReadUnlocked().AllowedHosts);
            m_options.Value.AllowedDomains = hosts;
            m_logger.LogInformation(
                "Network policy: {Count} hosts loaded from disk.", hosts.Count);
            return hosts;
        }
    }

    private static List<string> ToHostList(IReadOnlyList<AllowedHostEntry> entries)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var hosts = new List<string>();
        foreach (var e in entries)
        {
            var h = NormalizeHost(e.Host);
            if (string.IsNullOrWhiteSpace(h))
            {
                continue;
            }
            if (seen.Add(h))
            {
                hosts.Add(h);
            }
        }
        // Stable ordering so operators reading the resolved hosts see consistent
        // ordering across rehydrate → edit → apply cycles.
        hosts.Sort(StringComparer.Ordinal);
        return hosts;
    }

    /// <summary>
    /// Strips scheme + path, lower-cases, so the operator-entered value matches how
    /// <c>HttpEvaluator.IsAllowed</c> normalises the request host before lookup.
    /// </summary>
    internal static string NormalizeHost(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }
        var trimmed = raw.Trim();
        var schemeIdx = trimmed.IndexOf("://", StringComparison.Ordinal);
        if (schemeIdx >= 0)
        {
            trimmed = trimmed[(schemeIdx + 3)..];
        }
        // Only a path is cut; a port, query without a slash, or leading dot stays in the result.
        var slashIdx = trimmed.IndexOf('/', StringComparison.Ordinal);
        if (slashIdx >= 0)
        {
            trimmed = trimmed[..slashIdx];
        }
        // Invariant lower-casing gives the same result on any machine culture, so ordinal
        // comparison in ToHostList is consistent.
        return trimmed.ToLowerInvariant();
    }
}
