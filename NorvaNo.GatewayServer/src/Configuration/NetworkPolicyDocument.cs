namespace NorvaNo.GatewayServer.Configuration;

/// <summary>
/// Operator-managed network policy: outbound host allowlist.
/// </summary>
/// <remarks>
/// <para>
/// Persisted as <c>network-policy.json</c> in the gateway data directory. Lives outside
/// <c>appsettings.json</c> because operators can add/remove hosts at runtime via the admin
/// surface and a settings change must not require a service restart. Records are
/// <c>init</c>-only, no setters.
/// </para>
/// <para>
/// <see cref="NetworkPolicyStore"/> rehydrates the allowlist into the live
/// <c>GatewayOptions.AllowedDomains</c> at boot so HttpGuard's <c>IOptionsMonitor</c>
/// picks it up unchanged — the policy file is the source of truth across restarts.
/// </para>
/// </remarks>
public sealed record NetworkPolicyDocument
{
    /// <summary>
    /// Written with each document; this store never checks the value on read.
    /// </summary>
    public string Schema { get; init; } = "network-policy/v1";

    /// <summary>
    /// Defaults to empty so a file without the allowed_hosts key deserializes to an empty list
    /// rather than null.
    /// </summary>
    public IReadOnlyList<AllowedHostEntry> AllowedHosts { get; init; } = [];
}

/// <summary>One allowlisted destination hostname (no scheme, no path).</summary>
/// <remarks>
/// Bare hosts only — <c>HttpEvaluator.IsAllowed</c> does an exact (case-insensitive)
/// match against the normalized request host. A leading dot would put the entry into
/// subdomain-match-only mode, which would silently exclude the apex; we refuse it at
/// validation time.
/// </remarks>
public sealed record AllowedHostEntry
{
    /// <summary>Hostname without scheme, path, or leading dot — e.g. <c>api.openai.com</c>.</summary>
    public required string Host { get; init; }

    /// <summary>Wall-clock when the row was created (operator-local UI displays this).</summary>
    public required DateTimeOffset AddedAt { get; init; }

    /// <summary>Origin label — <c>manual</c> (operator UI) or <c>instance:{guid}</c> (auto-add on instance create).</summary>
    public string Source { get; init; } = "manual";

    /// <summary>
    /// Optional instance attribution. Set when the row was contributed by an instance's
    /// declared <c>network: { allowedHosts: [...] }</c> block; null for operator-entered hosts.
    /// </summary>
    public string? InstanceId { get; init; }
}
