using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.Integrations;

/// <summary>A host the integration is allowed to talk to, paired with why it needs the access.</summary>
public sealed record ResolvedHostGrant(string Host, string Purpose);

/// <summary>
/// The vendor block from <c>integration.yaml</c>.
/// </summary>
public sealed record ManifestVendor
{
    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("homepage")]
    public string? Homepage { get; init; }

    [JsonPropertyName("privacy_policy")]
    public string? PrivacyPolicy { get; init; }
}

/// <summary>
/// The upstream block from <c>integration.yaml</c>. <see cref="Backend"/> is
/// the raw user-chosen env var value.
/// </summary>
public sealed record ManifestUpstream
{
    [JsonPropertyName("transport")]
    public string Transport { get; init; } = "";

    /// <summary>
    /// Kept as the raw user-chosen value with no validation here, so it may be empty or
    /// unrecognised.
    /// </summary>
    [JsonPropertyName("backend")]
    public string Backend { get; init; } = "";

    [JsonPropertyName("package")]
    public string Package { get; init; } = "";

    [JsonPropertyName("version_constraint")]
    public string? VersionConstraint { get; init; }

    /// <summary>
    /// Optional; when null there is no digest to compare the fetched package against.
    /// </summary>
    [JsonPropertyName("integrity_sha256")]
    public string? IntegritySha256 { get; init; }

    /// <summary>
    /// Defaults to an empty list, so a manifest without args yields no extra arguments instead of
    /// null.
    /// </summary>
    [JsonPropertyName("args")]
    public IReadOnlyList<string> Args { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Keys are compared ordinally, so names differing only in case stay separate entries; the
    /// manifest deserializer may replace this default with its own dictionary.
    /// </summary>
    [JsonPropertyName("env")]
    public IReadOnlyDictionary<string, string> Env { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    [JsonPropertyName("working_dir")]
    public string? WorkingDir { get; init; }
}

/// <summary>
/// The credentials block from <c>integration.yaml</c>. <see cref="Type"/> is
/// the raw manifest string.
/// </summary>
public sealed record ManifestCredentials
{
    /// <summary>
    /// Raw manifest string; an absent key leaves it empty rather than null.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; init; } = "";

    [JsonPropertyName("provider")]
    public string? Provider { get; init; }

    [JsonPropertyName("oauth")]
    public ManifestOAuthConfig? OAuth { get; init; }

    /// <summary>
    /// Defaults to an empty storage block, so callers can read SecretStoreKeys without a null check
    /// even when the manifest has no storage section.
    /// </summary>
    [JsonPropertyName("storage")]
    public ManifestCredentialStorage Storage { get; init; } = new();

    [JsonPropertyName("error_recovery")]
    public ManifestCredentialErrorRecovery? ErrorRecovery { get; init; }
}

/// <summary>
/// Static "what to do" content shown to the user when the upstream
/// responds with <c>401</c>.
/// </summary>
public sealed record ManifestCredentialErrorRecovery
{
    /// <summary>Free-form hint describing the most common cause of an
    /// upstream 401 for this integration. Example for GitHub:
    /// <c>"GitHub personal access tokens typically expire after 90 days. Generate a new one at the dashboard below and re-paste it in the App Store."</c></summary>
    [JsonPropertyName("unauthorized_hint")]
    public string? UnauthorizedHint { get; init; }

    /// <summary>URL the user should open to refresh the credential when
    /// a 401 is returned. Example for GitHub
    /// (fine-grained tokens): <c>https://github.com/settings/personal-access-tokens</c>.</summary>
    [JsonPropertyName("dashboard_url")]
    public string? DashboardUrl { get; init; }
}

/// <summary>
/// The OAuth sub-block of the credentials block.
/// </summary>
public sealed record ManifestOAuthConfig
{
    [JsonPropertyName("authorize_url")]
    public string? AuthorizeUrl { get; init; }

    [JsonPropertyName("token_url")]
    public string? TokenUrl { get; init; }

    [JsonPropertyName("client_id_ref")]
    public string? ClientIdRef { get; init; }

    /// <summary>
    /// Both scope lists default to empty when absent; nothing here checks that the defaults are a
    /// subset of the available scopes.
    /// </summary>
    [JsonPropertyName("scopes_default")]
    public IReadOnlyList<string> ScopesDefault { get; init; } = Array.Empty<string>();

    [JsonPropertyName("scopes_available")]
    public IReadOnlyList<string> ScopesAvailable { get; init; } = Array.Empty<string>();

    /// <summary>
    /// A missing key leaves this false, so PKCE is used only when the manifest turns it on.
    /// </summary>
    [JsonPropertyName("pkce")]
    public bool Pkce { get; init; }
}

/// <summary>
/// The storage sub-block of the credentials block: maps a credential purpose
/// to the name the value is stored under in the credential store.
/// </summary>
public sealed record ManifestCredentialStorage
{
    /// <summary>
    /// Compared ordinally, so a purpose key must match its lookup exactly, including case; when the
    /// manifest omits the block this stays empty rather than null.
    /// </summary>
    [JsonPropertyName("secret_store_keys")]
    public IReadOnlyDictionary<string, string> SecretStoreKeys { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);
}
