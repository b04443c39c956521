using System.Collections.Generic;

namespace NorvaNo.Common.Canonicalization;

/// <summary>
/// Analysis result for exec command scope checking.
/// </summary>
public sealed record ExecScopeAnalysis
{
    /// <summary>Detected out-of-scope folder paths.</summary>
    public IReadOnlyList<string> OutOfScopeFolders { get; init; } = [];

    /// <summary>Detected out-of-scope domain strings.</summary>
    public IReadOnlyList<string> OutOfScopeDomains { get; init; } = [];

    /// <summary>SHA-256 fingerprints of resolved out-of-scope folder paths, keyed by folder path.</summary>
    public IReadOnlyDictionary<string, string> OutOfScopeFolderFingerprints { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>SHA-256 fingerprint of the aggregated resolution state across all tokens.</summary>
    public string ResolutionFingerprint { get; init; } = string.Empty;

    /// <summary>True if any out-of-scope tokens were detected.</summary>
    public bool HasOutOfScope => OutOfScopeFolders.Count > 0 || OutOfScopeDomains.Count > 0;
}
