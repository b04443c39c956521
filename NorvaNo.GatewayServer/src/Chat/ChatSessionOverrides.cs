using NorvaNo.Contracts;

namespace NorvaNo.GatewayServer.Chat;

/// <summary>
/// What /status/model reports: the
/// resolved model plus any session-scoped pending value that has not yet
/// been folded into the gateway's committed end-to-end identity.
/// </summary>
public sealed record ChatSessionOverrides(
    string? Model,
    bool ModelPendingApply,
    string? ThinkingLevel,
    string? FastMode)
{
    /// <summary>The thinking level as chat.send's <c>thinking</c> takes it.</summary>
    public string? Thinking => ThinkingLevel;

    /// <summary>The stored speed choice ("fast", "standard", "auto").</summary>
    public string? Speed => FastMode;
}
