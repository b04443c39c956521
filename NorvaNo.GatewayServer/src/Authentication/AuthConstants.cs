namespace NorvaNo.GatewayServer.Authentication;

/// <summary>
/// Scheme names are matched by string when handlers and policies are registered, so renaming one
/// breaks every reference that uses the literal rather than this constant.
/// </summary>
public static class AuthSchemes
{
    public const string Agent = "AgentAuth";
    public const string Admin = "AdminAuth";
    public const string LocalSession = "LocalSession";
    public const string McpBridge = "McpBridgeAuth";
    public const string ServerSession = "ServerSession";
}

/// <summary>
/// Policy names are looked up by string at authorization time; an unregistered name fails at
/// request time, not at compile time.
/// </summary>
public static class AuthPolicies
{
    public const string AgentRequired = "AgentRequired";
    public const string AdminRequired = "AdminRequired";
    public const string AdminOrLocalSession = "AdminOrLocalSession";
    public const string LocalSessionRecovery = "LocalSessionRecovery";
    public const string McpBridgeRequired = "McpBridgeRequired";
}

/// <summary>
/// These header names are sent by clients, so changing a value breaks every existing caller even if
/// the server compiles.
/// </summary>
public static class AuthHeaders
{
    public const string AdminKey = "X-Admin-Key";
    public const string AgentId = "X-Agent-Id";
    public const string AgentSignature = "X-Agent-Signature";
    /// <summary>
    /// The nonce, timestamp and signature travel as separate headers alongside the agent id.
    /// </summary>
    public const string AgentNonce = "X-Agent-Nonce";
    public const string AgentTimestamp = "X-Agent-Timestamp";
    public const string Authorization = "Authorization";
    /// <summary>
    /// The trailing space is part of the prefix; stripping it leaves the token with a leading
    /// space.
    /// </summary>
    public const string BearerPrefix = "Bearer ";
}

/// <summary>Rate-limit policy names registered in Program.cs and referenced by
/// controllers. Kept here so authentication posture lives in one auditable place.</summary>
public static class RateLimitPolicies
{
    /// <summary>Tight ceiling on the unauthenticated server-auth entry points
    /// (login/logout/recovery/local-admin/status), partitioned by client address.
    /// A valid login still succeeds well within budget; brute-force and recovery
    /// token probing are throttled.</summary>
    public const string ServerAuth = "server-auth";

    /// <summary>Permissive ceiling on client telemetry ingest (request logs and
    /// client error reports), partitioned by client address. GatewayClient batches
    /// request logs on a 5s timer; the budget comfortably covers one device syncing
    /// hundreds of entries per window while bounding unauthenticated flood of the
    /// shared SQLite channel. Request logs and error reports share this bucket.</summary>
    public const string ClientLogs = "client-logs";
}
