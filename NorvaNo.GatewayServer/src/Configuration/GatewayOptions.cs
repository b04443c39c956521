using NorvaNo.Contracts.Policy;

namespace NorvaNo.GatewayServer.Configuration;

/// <summary>
/// The gateway's settings. One instance is shared by IOptions and IOptionsMonitor readers, so the
/// stores that refresh the allowlist and workspace caches are seen by every reader.
/// </summary>
public sealed class GatewayOptions
{
    /// <summary>Root of the gateway's database and settings files.</summary>
    public string DataDirectory { get; set; } = string.Empty;

    /// <summary>This gateway's own base URL, e.g. http://localhost:5100.</summary>
    public string GatewayUrl { get; set; } = "http://localhost:5100";

    /// <summary>The local admin key (X-Admin-Key), read from the SecretStore at start.</summary>
    public string? AdminKey { get; set; }

    public string ActiveAgent { get; set; } = "openclaw";
    public IReadOnlyList<string> InstalledAgents { get; set; } = Array.Empty<string>();

    public string? HermesUrl { get; set; }
    public string? HermesApiKey { get; set; }

    /// <summary>Outbound host allowlist cache (network-policy.json).</summary>
    public IReadOnlyList<string> AllowedDomains { get; set; } = Array.Empty<string>();

    /// <summary>Workspace whitelist caches (workspace-policy.json).</summary>
    public IReadOnlyList<string> WorkspaceRoots { get; set; } = Array.Empty<string>();
    public IReadOnlyDictionary<string, string> WorkspaceRootFingerprints { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);
    public IReadOnlyList<string> WriteTrustedWorkspaceRoots { get; set; } = Array.Empty<string>();

    public int MaxTokenLifetimeSeconds { get; set; } = 300;
    public int LowTrustThreshold { get; set; } = 50;
    public int CriticalTrustThreshold { get; set; } = 20;
    public PolicyOutcome PolicyDefaultOutcome { get; set; } = PolicyOutcome.RequireApproval;
    public bool RequireApprovalForWrites { get; set; } = true;
    public bool AllowRuntimeAccessGrants { get; set; }
    public int StallWindowSeconds { get; set; } = 120;

    /// <summary>How long a pending approval waits for a decision before it times out (Expired).</summary>
    public int ApprovalTimeoutSeconds { get; set; } = 600;
}
