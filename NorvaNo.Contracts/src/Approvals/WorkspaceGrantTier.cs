namespace NorvaNo.Contracts.Approvals;

/// <summary>
/// Tiered allow-always options for a <c>workspace.write</c> prompt, mirroring
/// the OpenClaw <c>--always</c> vocabulary for workspace writes.
/// </summary>
public enum WorkspaceGrantTier
{
    /// <summary>
    /// The folder on-disk path goes into <see cref="WorkspaceAccessPolicy.AlwaysAllowFolders"/>; OpenClaw applies
    /// it only when the prompt's <c>bound_path</c> matches.
    /// </summary>
    Whitelist = 0,

    /// <summary>
    /// <see cref="WorkspaceAccessPolicy.AlwaysAllowWrites"/> flips on for this runtime, permitting any
    /// <c>workspace.write</c> regardless of path or
    /// <see cref="WorkspaceAccessPolicy.AllowWriteRoots"/>. Riskier, higher-effort persist; the
    /// runner emits a <c>policy.workspace.write_trust.changed</c> audit record.
    /// </summary>
    AlwaysAllowWrites = 1,
}
