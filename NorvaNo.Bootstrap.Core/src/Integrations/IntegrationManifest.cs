using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.Integrations;

/// <summary>
/// Manifest describing an installable integration.
/// </summary>
public sealed record IntegrationManifest
{
    /// <summary>Schema identifier declared by the manifest.</summary>
    [JsonPropertyName("schema")]
    public string Schema { get; init; }

    /// <summary>Stable identifier for the integration.</summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    /// <summary>Integration version.</summary>
    [JsonPropertyName("version")]
    public string Version { get; init; } = "";

    /// <summary>Human-readable label.</summary>
    [JsonPropertyName("display_name")]
    public string DisplayName { get; init; } = "";

    /// <summary>Short summary.</summary>
    [JsonPropertyName("summary")]
    public string Summary { get; init; } = "";

    /// <summary>Longer description in Markdown.</summary>
    [JsonPropertyName("long_description_md")]
    public string LongDescriptionMd { get; init; }

    /// <summary>Setup instructions in Markdown.</summary>
    [JsonPropertyName("setup_instructions_md")]
    public string SetupInstructionsMd { get; init; }

    /// <summary>Icon identifier.</summary>
    [JsonPropertyName("icon")]
    public string Icon { get; init; }

    /// <summary>Display grouping.</summary>
    [JsonPropertyName("category")]
    public string Category { get; init; } = "";

    /// <summary>Vendor attribution.</summary>
    [JsonPropertyName("vendor")]
    public ManifestVendor Vendor { get; init; } = new();

    /// <summary>Provenance of the app/service being installed.</summary>
    [JsonPropertyName("upstream")]
    public ManifestUpstream Upstream { get; init; } = new();

    /// <summary>Credential declarations.</summary>
    [JsonPropertyName("credentials")]
    public ManifestCredentials Credentials { get; init; } = new();

    /// <summary>JSON Schema for setup values.</summary>
    [JsonPropertyName("config_schema")]
    public JsonElement ConfigSchema { get; init; }

    /// <summary>Host runtime prerequisites.</summary>
    [JsonPropertyName("prerequisites")]
    public IReadOnlyList<ManifestPrerequisite> Prerequisites { get; init; } = [];

    /// <summary>Hosts the integration needs egress access to.</summary>
    [JsonPropertyName("network_access")]
    public ManifestNetworkAccess NetworkAccess { get; init; }

    /// <summary>Policy rule templates.</summary>
    [JsonPropertyName("policy_templates")]
    public IReadOnlyList<ManifestPolicyTemplate> PolicyTemplates { get; init; } = [];

    /// <summary>Known tool identifiers.</summary>
    [JsonPropertyName("known_tools")]
    public IReadOnlyList<string> KnownTools { get; init; } = [];

    /// <summary>Health check definition.</summary>
    [JsonPropertyName("health_check")]
    public ManifestHealthCheck HealthCheck { get; init; }

    /// <summary>
    /// Required hosts, trimmed and de-duplicated, each with a purpose.
    /// </summary>
    public IReadOnlyList<ResolvedHostGrant> ResolveRequiredHosts()
    {
        // Falls back to Id when DisplayName is null, empty or whitespace, so a manifest named ""
        // with id "acme" gives "Required by acme".
        var defaultPurpose = $"Required by {(string.IsNullOrWhiteSpace(DisplayName) ? Id : DisplayName)}";
        var hosts = new List<ResolvedHostGrant>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // A manifest without network_access leaves NetworkAccess null; that case yields an empty
        // list rather than throwing.
        foreach (var item in NetworkAccess?.RequiredHosts ?? [])
        {
            // Host is declared required but JSON can still carry null, hence the null-conditional;
            // the trimmed form is what gets compared and stored.
            var trimmed = item.Host?.Trim();
            // Duplicates are matched case-insensitively after trimming, so " Api.Example.com" and
            // "api.example.com" collapse to the first one seen, keeping its spelling and purpose.
            if (string.IsNullOrWhiteSpace(trimmed) || !seen.Add(trimmed))
                continue;

            // A blank purpose gets the shared default; a given purpose is trimmed but otherwise
            // kept as written.
            var purpose = string.IsNullOrWhiteSpace(item.Purpose)
                ? defaultPurpose
                : item.Purpose.Trim();
            hosts.Add(new ResolvedHostGrant(trimmed, purpose));
        }

        // Order follows the manifest, first occurrence wins.
        return hosts;
    }
}

/// <summary>
/// Wrapper for the network_access object; only required_hosts is read.
/// </summary>
public sealed record ManifestNetworkAccess
{
    /// <summary>Hosts the integration needs outbound access to.</summary>
    [JsonPropertyName("required_hosts")]
    public IReadOnlyList<ManifestHostGrant> RequiredHosts { get; init; } = [];
}

/// <summary>
/// One host entry as written in the manifest, before trimming or de-duplication.
/// </summary>
public sealed record ManifestHostGrant
{
    /// <summary>Hostname requested for outbound access.</summary>
    [JsonPropertyName("host")]
    public required string Host { get; init; }

    /// <summary>Reason the host is needed.</summary>
    [JsonPropertyName("purpose")]
    public string Purpose { get; init; }
}
