using System.Collections.ObjectModel;
using NorvaNo.Common.Filesystem;
using NorvaNo.Contracts.Policy;
using NorvaNo.Contracts.Tools;
using NorvaNo.GatewayServer.Configuration;
using NorvaNo.Bootstrap.Core.Prerequisites;

namespace NorvaNo.GatewayServer.Decisioning;

/// <summary>
/// Immutable execution-authority material captured for one decision.
/// </summary>
internal sealed class ExecutionAuthoritySnapshot
{
    /// <summary>
    /// Only Capture builds instances, so every list held here is a fresh read-only copy, sorted
    /// ordinally, not the caller's collections.
    /// </summary>
    private ExecutionAuthoritySnapshot(
        IReadOnlyList<PathRootConstraint> workspaceRoots,
        IReadOnlyList<PathRootConstraint> writeTrustedRoots,
        IReadOnlyList<string> allowedDomains,
        int maxTokenLifetimeSeconds,
        int lowTrustThreshold,
        int criticalTrustThreshold,
        PolicyOutcome policyDefaultOutcome,
        bool requireApprovalForWrites,
        bool allowRuntimeAccessGrants,
        string? managedNodeBinDirectory)
    {
        WorkspaceRoots = workspaceRoots;
        WriteTrustedRoots = writeTrustedRoots;
        AllowedDomains = allowedDomains;
        MaxTokenLifetimeSeconds = maxTokenLifetimeSeconds;
        LowTrustThreshold = lowTrustThreshold;
        CriticalTrustThreshold = criticalTrustThreshold;
        PolicyDefaultOutcome = policyDefaultOutcome;
        RequireApprovalForWrites = requireApprovalForWrites;
        AllowRuntimeAccessGrants = allowRuntimeAccessGrants;
        ManagedNodeBinDirectory = managedNodeBinDirectory;
    }

    /// <summary>
    /// Gets the root constraints for workspace-root boundary checks.
    /// </summary>
    public IReadOnlyList<PathRootConstraint> WorkspaceRoots { get; }

    /// <summary>
    /// Gets the root paths for workspace-root boundary checks.
    /// </summary>
    public IReadOnlyList<string> WorkspaceRootPaths =>
        new ReadOnlyCollection<string>(WorkspaceRoots.Select(root => root.Path).ToArray());

    /// <summary>
    /// Gets the configured write-trusted roots.
    /// </summary>
    public IReadOnlyList<PathRootConstraint> WriteTrustedRoots { get; }

    /// <summary>
    /// Gets the network domains approved for this decision.
    /// </summary>
    public IReadOnlyList<string> AllowedDomains { get; }

    /// <summary>
    /// Gets the maximum lifetime allowed for an issued token.
    /// </summary>
    public int MaxTokenLifetimeSeconds { get; }

    /// <summary>
    /// Gets the low trust warning threshold used by downstream policy providers.
    /// </summary>
    public int LowTrustThreshold { get; }

    /// <summary>
    /// Gets the critical trust threshold used by downstream policy providers.
    /// </summary>
    public int CriticalTrustThreshold { get; }

    /// <summary>
    /// Gets the fallback policy outcome used by downstream policy providers.
    /// </summary>
    public PolicyOutcome PolicyDefaultOutcome { get; }

    /// <summary>
    /// Gets whether write-like tools require explicit human approval.
    /// </summary>
    public bool RequireApprovalForWrites { get; }

    /// <summary>
    /// Gets whether runtime access grants are accepted in this decision snapshot.
    /// </summary>
    public bool AllowRuntimeAccessGrants { get; }

    public string? ManagedNodeBinDirectory { get; }

    /// <summary>
    /// Captures an immutable execution authority snapshot from startup configuration.
    /// </summary>
    /// <param name="options">Gateway options loaded from configuration.</param>
    /// <param name="tool">The tool category the decision is made for.</param>
    /// <returns>The immutable snapshot.</returns>
    public static ExecutionAuthoritySnapshot Capture(GatewayOptions options, ToolCategory tool)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Passing null for the root list lets the factory pick its default workspace roots; the
        // write-trusted set below is built from its own configured list.
        var workspaceRoots = CopyRoots(WorkspaceRootConstraintFactory.Create(options, null));
        var writeTrustedRoots = CopyRoots(WorkspaceRootConstraintFactory.Create(options, options.WriteTrustedWorkspaceRoots));
        // Domains are trimmed, lowercased, deduplicated and sorted, so " Api.Example.com" and
        // "api.example.com" become one entry; blank entries are dropped.
        var allowedDomains = new ReadOnlyCollection<string>(
            options.AllowedDomains
                .Where(domain => !string.IsNullOrWhiteSpace(domain))
                .Select(domain => domain.Trim().ToLowerInvariant())
                .Distinct(StringComparer.Ordinal)
                .OrderBy(domain => domain, StringComparer.Ordinal)
                .ToArray());
        string? managedNodeBinDirectory = null;
        // The managed bin directory is resolved only for read-only code research; for every other
        // tool it stays null.
        if (tool == ToolCategory.CodeResearchReadOnly) {
            string? bindingDir = ManagedNodeEnvironment.GetManagedBinDir(null);
            if (!string.IsNullOrWhiteSpace(bindingDir)) {
                // Stored as a full path so later prefix checks compare absolute paths; a blank
                // result leaves the value null.
                managedNodeBinDirectory = System.IO.Path.GetFullPath(bindingDir);
            }
        }

        return new ExecutionAuthoritySnapshot(
            workspaceRoots,
            writeTrustedRoots,
            allowedDomains,
            options.MaxTokenLifetimeSeconds,
            options.LowTrustThreshold,
            options.CriticalTrustThreshold,
            options.PolicyDefaultOutcome,
            options.RequireApprovalForWrites,
            options.AllowRuntimeAccessGrants,
            managedNodeBinDirectory);
    }

    /// <summary>
    /// Each constraint is rebuilt from its path and fingerprint, so the snapshot holds no
    /// references to the source list's objects.
    /// </summary>
    private static IReadOnlyList<PathRootConstraint> CopyRoots(IReadOnlyList<PathRootConstraint> roots) =>
        new ReadOnlyCollection<PathRootConstraint>(roots
            .Select(root => new PathRootConstraint(root.Path, root.ExpectedFingerprint))
            .OrderBy(root => root.Path, StringComparer.Ordinal)
            .ToArray());
}
