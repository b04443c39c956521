/*
 * Immutable records that carry data between the supervisor control channel's endpoints: a status
 * snapshot with agent health and network settings, a restart request and its result, and a pending
 * desktop action with its firewall outcome.
 */
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Core.SupervisorControl;

public sealed record SupervisorStatusSnapshot(
    string Version,
    bool Ready,
    string StatusText,
    bool WaitingForSecretStore,
    bool WaitingForDesktopSession,
    IReadOnlyList<SupervisorAgentHealthRow> AgentHealth,
    string NetworkMode,
    int? PublicPort
);

public sealed record SupervisorRestartRequest(string Target);

public sealed record SupervisorRestartResult(string Status, string Detail);

public sealed record SupervisorDesktopAction(
    string ActionId,
    string Kind,
    PendingNetworkModeChange NetworkModeChange
)
{
    /// <summary>
    /// Value of Kind that marks a desktop action as a network mode firewall change.
    /// </summary>
    public const string FirewallKind = "network-mode-firewall";
}

public sealed record SupervisorDesktopActionResult(
    string ActionId,
    string FirewallStatus,
    string FirewallDetail
);
