/*
 * Holds the canonicalized parameters of one tool request with an optional path resolution and
 * fingerprints, and owns that path resolution until it is disposed.
 */
using NorvaNo.Common.Filesystem;
using NorvaNo.Contracts.Tools;

namespace NorvaNo.Executor.Canonicalization;

internal sealed class ExecutorValidationContext : IDisposable
{
    private PathResolutionResult? _pathResolution;

    public ExecutorValidationContext(
        ToolCategory tool,
        ToolAction action,
        IReadOnlyDictionary<string, string> canonicalParameters,
        PathResolutionResult? pathResolution = null,
        string? actionResolutionFingerprint = null,
        string? usePathFingerprint = null)
    {
        Tool = tool;
        Action = action;
        CanonicalParameters = canonicalParameters;
        _pathResolution = pathResolution;
        ActionResolutionFingerprint = actionResolutionFingerprint;
        UsePathFingerprint = usePathFingerprint;
    }

    public ToolCategory Tool { get; }

    public ToolAction Action { get; }

    public IReadOnlyDictionary<string, string> CanonicalParameters { get; }

    /// <summary>
    /// Both path views read the live field, so they return null after Dispose as well as when no
    /// path was resolved.
    /// </summary>
    public PathResolutionSnapshot? PathSnapshot => _pathResolution?.Snapshot;

    public ResolvedPathLease? PathLease => _pathResolution?.Lease;

    public string? ActionResolutionFingerprint { get; }

    public string? UsePathFingerprint { get; }

    public void Dispose()
    {
        // The atomic swap disposes the resolution only once, even if Dispose runs twice.
        Interlocked.Exchange(ref _pathResolution, null)?.Dispose();
    }
}
