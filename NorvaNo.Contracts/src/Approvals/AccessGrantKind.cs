namespace NorvaNo.Contracts.Approvals;

/// <summary>
/// Which class of OpenClaw access an approval flow is asking the operator to
/// grant: web (outbound network host), workspace (filesystem folder), or exec
/// (process:exec, root widening).
/// </summary>
public enum AccessGrantKind
{
    /// <summary>
    /// Values are explicit, so serialised integers stay stable if members are reordered.
    /// </summary>
    NetworkHost = 0,
    WorkspaceFolder = 1,
    ProcessExec = 2,
}
