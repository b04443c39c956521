namespace NorvaNo.Contracts.Approvals;

/// <summary>
/// How long an approved grant survives. <see cref="Once"/> bundles a single
/// execution and is removed on its resolve; <see cref="Persist"/> writes the
/// host into the matching <see cref="NetworkPolicy"/> list, the workspace
/// folder into <see cref="WorkspaceAccessPolicy"/>, or the exec tier into
/// <see cref="ExecRoutingPolicy"/> first.
/// </summary>
public enum AccessGrantScope
{
    /// <summary>
    /// Once is 0, so an unset scope reads as a single-execution grant, never a persisted one.
    /// </summary>
    Once = 0,
    /// <summary>
    /// Persist changes policy before executing, so a failed execution still leaves the grant
    /// written.
    /// </summary>
    Persist = 1,
}
