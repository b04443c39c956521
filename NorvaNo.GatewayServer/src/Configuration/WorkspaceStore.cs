/*
 * Keeps the workspace-folder whitelist in a JSON file under the data directory and mirrors it into
 * three GatewayOptions fields: root paths, root-to-fingerprint map and write-trusted roots. Writes
 * resolve every root through RealPathResolver, store its locator path and identity fingerprint,
 * write a temp file and move it over the target, then refresh the cache. Reads re-resolve each
 * stored root and drop any whose fingerprint is missing or no longer matches. RehydrateCache runs
 * at boot and seeds an empty file when none exists. One static lock serializes file access and
 * cache refresh across all WorkspaceStore instances.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using NorvaNo.Common.Filesystem;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.Configuration;

internal static class WorkspaceRootConstraintFactory
{
    /// <summary>
    /// Pairs each non-blank root with its fingerprint from the cached map, or null when the map has
    /// none; e.g. roots ["A", " ", "B"] with only A fingerprinted give [(A, fpA), (B, null)]. Paths
    /// default to the cached WorkspaceRoots when none are passed.
    /// </summary>
    internal static IReadOnlyList<PathRootConstraint> Create(
        GatewayOptions options,
        IReadOnlyList<string>? paths = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        return (paths ?? options.WorkspaceRoots)
            .Where(static path => !string.IsNullOrWhiteSpace(path))
            .Select(path => new PathRootConstraint(
                path,
                options.WorkspaceRootFingerprints.TryGetValue(path, out var fingerprint) ? fingerprint : null))
            .ToArray();
    }
}

/// <summary>
/// Reads and persists <c>workspace-policy.json</c> — the durable source of truth for the
/// workspace-folder whitelist. Rehydrating refreshes the in-memory
/// <see cref="GatewayOptions.WorkspaceRoots"/> cache that the policy engine reads.
/// </summary>
public sealed class WorkspaceStore
{
    public const string FileName = "workspace-policy.json";

    /// <summary>
    /// Static, so separate store instances still share one lock for the file and the cache.
    /// </summary>
    private static readonly object s_lock = new();
    /// <summary>
    /// Snake-case naming means IdentityFingerprint is stored as identity_fingerprint; null values
    /// are left out of the file.
    /// </summary>
    private static readonly JsonSerializerOptions s_fileJson = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// A candidate root that equals any of these folders, or contains one of them, is rejected by
    /// IsDangerousRoot.
    /// </summary>
    private static readonly Environment.SpecialFolder[] s_dangerousSpecialFolders =
    [
        Environment.SpecialFolder.UserProfile,
        Environment.SpecialFolder.Windows,
        Environment.SpecialFolder.System,
        Environment.SpecialFolder.SystemX86,
        Environment.SpecialFolder.ProgramFiles,
        Environment.SpecialFolder.ProgramFilesX86,
    ];

    private IOptions<GatewayOptions> options;
    private ILogger<WorkspaceStore> logger;

    public WorkspaceStore(IOptions<GatewayOptions> options, ILogger<WorkspaceStore> logger)
    {
        this.options = options;
        this.logger = logger;
    }

    /// <summary>
    /// Rebuilt on each access from the current options, so it follows the configured DataDirectory.
    /// </summary>
    private string FilePath => Path.Combine(this.options.Value.DataDirectory, FileName);

    /// <summary>Reads the persisted document; returns an empty document when the file is missing or malformed.</summary>
    public WorkspaceDocument Read()
    {
        lock (s_lock)
        {
            return this.ReadUnlocked();
        }
    }

    /// <summary>
    /// Callers must already hold s_lock. A missing file silently yields an empty document; only a
    /// null or malformed file is logged.
    /// </summary>
    private WorkspaceDocument ReadUnlocked()
    {
        var path = this.FilePath;
        if (!File.Exists(path))
        {
            return new WorkspaceDocument();
        }

        try
        {
            var json = File.ReadAllText(path);
            var doc = JsonSerializer.Deserialize<WorkspaceDocument>(json, s_fileJson);
            if (doc is null)
            {
                this.logger.LogWarning("Workspace policy file at {Path} deserialized to null; treating as empty.", path);
                return new WorkspaceDocument();
            }

            var validEntries = new List<WorkspaceRootEntry>(doc.Roots.Count);
            foreach (var entry in doc.Roots)
            {
                // Each stored root is re-resolved now; one that was moved, replaced or written
                // without a fingerprint is dropped rather than failing the whole read.
                var validated = ValidatePersistedEntry(entry);
                if (validated is null)
                {
                    this.logger.LogWarning(
                        "Workspace policy root was ignored because its filesystem identity is unavailable or changed.");
                    continue;
                }

                validEntries.Add(validated);
            }

            // The schema is kept as read; only the root list is replaced with the surviving
            // entries.
            return doc with { Roots = validEntries };
        }
        catch (Exception ex) when (ex is JsonException or IOException or NotSupportedException)
        {
            this.logger.LogWarning(ex, "Workspace policy file at {Path} is malformed; treating as empty.", path);
            return new WorkspaceDocument();
        }
    }

    /// <summary>
    /// Persists <paramref name="doc"/> atomically (temp file + move) and refreshes the in-memory
    /// workspace cache. Paths are resolved and fingerprinted before they are written.
    /// </summary>
    public void Write(WorkspaceDocument doc)
    {
        ArgumentNullException.ThrowIfNull(doc);

        lock (s_lock)
        {
            // Roots are normalized eagerly here, and NormalizeEntryForWrite throws for any root
            // that cannot be resolved or whose identity changed, so one bad root aborts the save
            // before the file or cache is touched.
            var normalized = doc with
            {
                Schema = "workspace-policy/v3",
                Roots = doc.Roots.Select(NormalizeEntryForWrite).ToList(),
            };

            var path = this.FilePath;
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // The target file is replaced only after the full JSON is on disk in the temp file.
            var tmp = path + ".tmp";
            var json = JsonSerializer.Serialize(normalized, s_fileJson);
            File.WriteAllText(tmp, json);
            File.Move(tmp, path, overwrite: true);

            // The cache is refreshed only after the move succeeds; if any earlier step throws, the
            // in-memory roots keep their previous values.
            var roots = ToRootList(normalized.Roots);
            this.options.Value.WorkspaceRoots = roots;
            this.options.Value.WorkspaceRootFingerprints = ToRootFingerprintMap(normalized.Roots);
            this.options.Value.WriteTrustedWorkspaceRoots = ToWriteTrustedRootList(normalized.Roots);
            this.logger.LogInformation("Workspace policy: {Count} root(s) saved.", roots.Count);
        }
    }

    /// <summary>Flat list of normalized root paths.</summary>
    public IReadOnlyList<string> GetRoots()
    {
        // Reads the file each call instead of the cache, so the result reflects the current file
        // with re-validation applied.
        return ToRootList(this.Read().Roots);
    }

    /// <summary>
    /// At gateway boot: reads the policy file and populates the in-memory workspace cache that the policy
    /// engine reads. If the file does not exist yet, an empty policy file is written so subsequent edits
    /// are persisted. Returns the loaded roots list.
    /// </summary>
    public IReadOnlyList<string> RehydrateCache()
    {
        lock (s_lock)
        {
            if (!File.Exists(this.FilePath))
            {
                // First run: an empty file is written so later edits have a file to replace, and
                // the cache is set to empty lists.
                var seeded = this.SeedEmpty();
                this.options.Value.WorkspaceRoots = ToRootList(seeded.Roots);
                this.options.Value.WorkspaceRootFingerprints = ToRootFingerprintMap(seeded.Roots);
                this.options.Value.WriteTrustedWorkspaceRoots = ToWriteTrustedRootList(seeded.Roots);
                this.logger.LogInformation("Workspace policy: initialized empty on first run.");
                return this.options.Value.WorkspaceRoots;
            }

            // Entries dropped by validation are only left out of the cache; the file still holds
            // them until the next Write.
            var doc = this.ReadUnlocked();
            var roots = ToRootList(doc.Roots);
            this.options.Value.WorkspaceRoots = roots;
            this.options.Value.WorkspaceRootFingerprints = ToRootFingerprintMap(doc.Roots);
            this.options.Value.WriteTrustedWorkspaceRoots = ToWriteTrustedRootList(doc.Roots);
            this.logger.LogInformation("Workspace policy: {Count} root(s) loaded from disk.", roots.Count);
            return roots;
        }
    }

    /// <summary>
    /// Callers must hold s_lock; uses the same temp-file-then-move sequence as Write.
    /// </summary>
    private WorkspaceDocument SeedEmpty()
    {
        var doc = new WorkspaceDocument { Roots = Array.Empty<WorkspaceRootEntry>() };

        var path = this.FilePath;
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var tmp = path + ".tmp";
        var json = JsonSerializer.Serialize(doc, s_fileJson);
        File.WriteAllText(tmp, json);
        File.Move(tmp, path, overwrite: true);
        return doc;
    }

    private static List<string> ToRootList(IReadOnlyList<WorkspaceRootEntry> entries)
    {
        // Blank paths are removed, duplicates collapsed and the result sorted, all ordinally and
        // case-sensitively; e.g. ["b", "a", "b", "A"] becomes ["A", "a", "b"].
        return entries
            .Select(e => e.Path)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(p => p, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Maps normalized root path → identity fingerprint for entries that carry one.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ToRootFingerprintMap(
        IReadOnlyList<WorkspaceRootEntry> entries)
    {
        // Only entries with both a path and a fingerprint are mapped; for a duplicated path the
        // first entry's fingerprint wins.
        return entries
            .Where(e => !string.IsNullOrWhiteSpace(e.Path) && !string.IsNullOrWhiteSpace(e.IdentityFingerprint))
            .GroupBy(e => e.Path, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().IdentityFingerprint!, StringComparer.Ordinal);
    }

    private static List<string> ToWriteTrustedRootList(IReadOnlyList<WorkspaceRootEntry> entries)
    {
        // Same filtering and ordering as ToRootList, restricted to entries marked WriteTrusted.
        return entries
            .Where(e => e.WriteTrusted)
            .Select(e => e.Path)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(p => p, StringComparer.Ordinal)
            .ToList();
    }

    private static WorkspaceRootEntry NormalizeEntryForWrite(WorkspaceRootEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // The resolver result is disposed when this method returns, so only copied strings from
        // its snapshot are kept.
        using var result = RealPathResolver.Resolve(
            entry.Path,
            [],
            PathOperationIntent.WorkspaceConfiguration);
        if (!result.Success || result.Snapshot is null)
        {
            throw new InvalidOperationException("Workspace root could not be resolved safely.");
        }

        // A fingerprint already on the entry must match the one resolved now; an entry without one
        // takes the freshly computed fingerprint.
        if (!string.IsNullOrWhiteSpace(entry.IdentityFingerprint) &&
            !string.Equals(
                entry.IdentityFingerprint,
                result.Snapshot.Fingerprint,
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Workspace root identity changed before persistence.");
        }

        // The stored path is the snapshot's LocatorPath, whereas NormalizeRootPath returns
        // ResolvedPath.
        return entry with
        {
            Path = result.Snapshot.LocatorPath,
            IdentityFingerprint = result.Snapshot.Fingerprint,
        };
    }

    private static WorkspaceRootEntry? ValidatePersistedEntry(WorkspaceRootEntry entry)
    {
        // An entry persisted without a fingerprint is never trusted on load.
        if (string.IsNullOrWhiteSpace(entry.IdentityFingerprint))
        {
            return null;
        }

        using var result = RealPathResolver.Resolve(
            entry.Path,
            [],
            PathOperationIntent.WorkspaceConfiguration);
        if (!result.Success ||
            result.Snapshot is null ||
            !string.Equals(
                entry.IdentityFingerprint,
                result.Snapshot.Fingerprint,
                StringComparison.Ordinal))
        {
            return null;
        }

        // The stored fingerprint is kept and the path is refreshed to the current LocatorPath.
        return entry with { Path = result.Snapshot.LocatorPath };
    }

    /// <summary>
    /// Returns an empty string for blank or unresolvable input; callers treat an empty result as
    /// failure.
    /// </summary>
    internal static string NormalizeRootPath(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        using var result = RealPathResolver.Resolve(
            raw.Trim(),
            [],
            PathOperationIntent.WorkspaceConfiguration);
        return result.Success && result.Snapshot is not null
            ? result.Snapshot.ResolvedPath
            : string.Empty;
    }

    /// <summary>
    /// Validates a proposed workspace root. Rejects empty/relative input, paths that cannot be
    /// resolved, and "dangerous" roots (drive root, user profile, system dirs)
    /// whose violation would effectively disable the sandbox. Returns <c>Ok</c> for everything else.
    /// </summary>
    public static WorkspaceRootValidation ValidateRoot(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return new WorkspaceRootValidation(WorkspaceRootValidationKind.Reject, "Path must not be empty.");
        }

        var trimmed = raw.Trim();
        // Require an absolute path for safety — relative roots are ambiguous across cwd changes.
        if (!Path.IsPathRooted(trimmed))
        {
            return new WorkspaceRootValidation(WorkspaceRootValidationKind.Reject, "Workspace folders must be absolute paths.");
        }
        // Checks below run on the resolved path, not on the text as typed.
        var full = NormalizeRootPath(trimmed);
        if (string.IsNullOrWhiteSpace(full))
        {
            return new WorkspaceRootValidation(WorkspaceRootValidationKind.Reject, "Path is not a valid filesystem path.");
        }

        // A root that passes every earlier check but is too broad is still rejected here.
        if (IsDangerousRoot(full))
        {
            return new WorkspaceRootValidation(
                WorkspaceRootValidationKind.Reject,
                "This folder is too broad to whitelist (a drive root, system directory, or your home folder). Choose a specific project folder.");
        }

        return new WorkspaceRootValidation(WorkspaceRootValidationKind.Ok, null);
    }

    private static bool IsDangerousRoot(string normalizedFull)
    {
        // Drive root (or UNC share root) — e.g. "C:\" or "\\server\share".
        var driveRoot = Path.GetPathRoot(normalizedFull);
        // The drive root is resolved the same way as the candidate so both strings compare in the
        // same form; e.g. a candidate that resolves to its own drive root is rejected.
        if (!string.IsNullOrEmpty(driveRoot) && PathEquals(NormalizeRootPath(driveRoot), normalizedFull))
        {
            return true;
        }

        foreach (var special in s_dangerousSpecialFolders)
        {
            var folder = Environment.GetFolderPath(special);
            if (string.IsNullOrWhiteSpace(folder))
            {
                continue;
            }

            var resolvedFolder = NormalizeRootPath(folder);
            // A candidate that equals a special folder or contains one is rejected, while folders
            // inside it pass; e.g. with profile C:\Users\me, both C:\Users\me and C:\Users are
            // rejected, but C:\Users\me\proj is allowed.
            if (PathEquals(resolvedFolder, normalizedFull) || IsAncestorPath(normalizedFull, resolvedFolder))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsAncestorPath(string ancestor, string descendant)
    {
        // The trailing separator stops sibling names from matching; e.g. ancestor C:\Foo gives the
        // prefix C:\Foo\, which C:\Foobar\x does not start with. The comparison is ordinal and
        // case-sensitive.
        var prefix = ancestor.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return descendant.StartsWith(prefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// Exact ordinal comparison; paths differing only in case or trailing separator are not equal.
    /// </summary>
    internal static bool PathEquals(string a, string b) =>
        string.Equals(a, b, StringComparison.Ordinal);
}

/// <summary>
/// On-disk shape of <c>workspace-policy.json</c> — the durable source of truth for the
/// workspace-folder whitelist: schema tag + root entries.
/// </summary>
public sealed record WorkspaceDocument
{
    /// <summary>
    /// Matches the schema tag that Write stamps on every saved document.
    /// </summary>
    public string Schema { get; init; } = "workspace-policy/v3";
    public IReadOnlyList<WorkspaceRootEntry> Roots { get; init; } = Array.Empty<WorkspaceRootEntry>();
}
