namespace NorvaNo.GatewayServer.Approvals;

/// <summary>
/// Operator-presence signal for the turn-ask waiting UX. Implementations answer
/// whether any human could plausibly respond to an approval prompt - currently
/// whether the admin UI PWA holds a live websocket (Slack/Telegram replies are
/// deferred until a sender can attribute them to a DM approver). The gateway's
/// own NAT-loopback base URL is deliberately NOT a reachability signal: it is
/// loopback from the gateway process, so it holds no information about
/// external/off-host approvers and resolved TRUE unconditionally, silently
/// resurrecting the 10-minute wait on the north-star multi-host/VPS deployment.
/// </summary>
public interface IApproverReachabilityProbe
{
    /// <summary>
    /// True when at least one external approver can plausibly respond. False triggers
    /// the turn-ask fast-fail (a short grace window instead of the full 10-minute wait).
    /// </summary>
    bool IsApproverReachable();
}
