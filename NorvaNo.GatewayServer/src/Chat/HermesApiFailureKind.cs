namespace NorvaNo.GatewayServer.Chat;

/// <summary>
/// A coarse, useful subset of HTTP failure kinds from a Hermes-backed chat
/// backend, so the gateway can surface an actionable diagnosis instead of a
/// generic "failed" badge. Anything not specifically mapped is
/// <see cref="HermesApiFailureKind.Other"/> and passes through unchanged.
/// </summary>
public enum HermesApiFailureKind
{
    /// <summary>
    /// Unreachable means no HTTP response was received, unlike the status-based kinds below.
    /// </summary>
    Unreachable,
    Unauthorized,
    RateLimited,
    NotFound,
    Conflict,
    BadRequest,
    ServerError,
    /// <summary>
    /// Other must stay the catch-all for unmapped failures, which pass through unchanged.
    /// </summary>
    Other,
}
