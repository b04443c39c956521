/*
 * One shape for both success and error token replies, mapped by snake_case JSON names. Every
 * property is optional, so OAuthClient decides what counts as missing.
 */
using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.OAuth;

/// <summary>
/// A token endpoint's JSON reply (RFC 6749 §5.1 and §5.2).
/// </summary>
internal sealed record TokenResponseJson
{
    [JsonPropertyName("access_token")]
    public string? AccessToken { get; init; }

    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; init; }

    [JsonPropertyName("expires_in")]
    public int? ExpiresIn { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }

    [JsonPropertyName("error_description")]
    public string? ErrorDescription { get; init; }
}
