/*
 * Immutable records model an integration catalog (a default registry plus named entries) and each
 * integration's manifest. A source-generated System.Text.Json context deserializes the two root
 * types and reaches the nested records through their constructor parameters.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.Integrations;

internal sealed record CatalogRoot(int Version, string DefaultRegistry, IReadOnlyList<CatalogEntry> Integrations);

internal sealed record CatalogEntry(string Name, string Registry);

internal sealed record IntegrationManifest(
    int Version,
    string Tag,
    ManifestVendor Vendor,
    string Description,
    string MinLzVersion,
    IReadOnlyList<ManifestPrerequisite> Prerequisites,
    IReadOnlyList<ManifestPolicyTemplate> PolicyTemplates,
    IReadOnlyList<ManifestHostGrant> HostGrants,
    ManifestNetworkAccess NetworkAccess,
    ManifestCredentials Credentials,
    ManifestUpstream Upstream,
    ManifestHealthCheck HealthCheck,
    IReadOnlyList<string> Capabilities);

internal sealed record ManifestVendor(string Name, string Url);

internal sealed record ManifestPrerequisite(string Name, string Check, IReadOnlyList<string> Hosts);

/// <summary>
/// Body is a nullable JsonElement, so an inline template body stays as raw JSON and is null when
/// the key is absent.
/// </summary>
internal sealed record ManifestPolicyTemplate(string Name, string Url, JsonElement? Body);

internal sealed record ManifestHostGrant(string Name, int Port);

internal sealed record ManifestNetworkAccess(IReadOnlyList<string> AllowedHosts, bool Ports80And443);

/// <summary>
/// ErrorRecovery and OAuthConfig are the only nullable parts here, so a manifest may omit either.
/// </summary>
internal sealed record ManifestCredentials(string EnvVar, string Format, ManifestCredentialStorage DefaultStorage, ManifestCredentialErrorRecovery? ErrorRecovery, ManifestOAuthConfig? OAuthConfig);

internal sealed record ManifestCredentialStorage(string Kind);

internal sealed record ManifestCredentialErrorRecovery(string ErrorPattern, string RedirectUrl, string Message);

internal sealed record ManifestOAuthConfig(string Provider, string ClientId);

/// <summary>
/// Port is text while ContainerPort is a nullable int, and ContainerEnv may be null when no
/// environment is given.
/// </summary>
internal sealed record ManifestUpstream(
    string Transport,
    string Port,
    string Command,
    string Host,
    int? ContainerPort,
    string Image,
    IReadOnlyDictionary<string, string>? ContainerEnv);

internal sealed record ManifestHealthCheck(string Type, string Endpoint, string Tool, int ExpectedExitCode);

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(CatalogRoot))]
[JsonSerializable(typeof(IntegrationManifest))]
internal sealed partial class IntegrationCatalogJsonContext : JsonSerializerContext;
