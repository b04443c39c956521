/*
 * Builds a PKCE authorization-code request and trades the returned code for tokens, with provider
 * differences read from IOAuthProvider. The caller must keep the returned state and verifier,
 * check the state on the callback and pass the same verifier to ExchangeCodeAsync. Nothing is
 * stored between the two calls.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NorvaNo.Bootstrap.Core.OAuth;

/// <summary>
/// Stateless authorization-code client with PKCE (RFC 7636, S256): builds the authorize URL and
/// swaps the code for tokens.
/// </summary>
public sealed class OAuthClient
{
    private readonly HttpClient _http;

    public OAuthClient(HttpClient? http = null)
    {
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    public AuthorizeRequest BuildAuthorizeRequest(
        IOAuthProvider provider,
        string authorizeUrl,
        string clientId,
        string redirectUri,
        IReadOnlyList<string> scopes)
    {
        ArgumentNullException.ThrowIfNull(provider);
        // 32 random bytes give 43 Base64url characters, which is the shortest verifier PKCE
        // accepts.
        var state = Base64Url(RandomNumberGenerator.GetBytes(32));
        var codeVerifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        // The server recomputes this SHA-256 from code_verifier during the exchange.
        var codeChallenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier)));

        var parameters = new List<KeyValuePair<string, string>>
        {
            new("response_type", "code"),
            new("client_id", clientId),
            new("redirect_uri", redirectUri),
            new("scope", string.Join(' ', provider.ShapeScopes(scopes))),
            new("state", state),
            new("code_challenge", codeChallenge),
            new("code_challenge_method", "S256"),
        };
        // Extras follow the standard parameters. The list keeps duplicates, so an extra key that
        // clashes with a standard one is sent twice.
        parameters.AddRange(provider.ExtraAuthorizeParameters);

        var query = string.Join('&', parameters.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
        // A URL that already has a query, such as .../authorize?tenant=x, gets '&' instead of '?'.
        var separator = authorizeUrl.Contains('?') ? '&' : '?';
        return new AuthorizeRequest(authorizeUrl + separator + query, state, codeVerifier);
    }

    public async Task<TokenResponse> ExchangeCodeAsync(
        IOAuthProvider provider,
        string tokenUrl,
        string clientId,
        string clientSecret,
        string code,
        string redirectUri,
        string codeVerifier,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(provider);
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = redirectUri,
            ["client_id"] = clientId,
            ["code_verifier"] = codeVerifier,
        };
        // Otherwise clientSecret is ignored, and the verifier alone binds the exchange.
        if (provider.IncludeClientSecretInTokenExchange)
        {
            form["client_secret"] = clientSecret;
        }

        string body;
        HttpResponseMessage response;
        // Only HttpRequestException is wrapped. Cancellation and the 30-second default timeout
        // propagate unchanged.
        try
        {
            response = await _http.PostAsync(tokenUrl, new FormUrlEncodedContent(form), ct).ConfigureAwait(false);
            body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new OAuthException("token_endpoint_unreachable", $"Token endpoint could not be reached: {ex.Message}", ex);
        }

        using (response)
        {
            TokenResponseJson? json;
            try
            {
                // The body is parsed before the status check so that an error body's fields can be
                // reported. An empty or non-JSON body throws here whatever the status.
                json = JsonSerializer.Deserialize(body, TokenJsonContext.Default.TokenResponseJson);
            }
            catch (JsonException ex)
            {
                throw new OAuthException("invalid_token_response", $"Token endpoint returned {(int)response.StatusCode} with a body that is not JSON.", ex);
            }

            // Either a failed status or an error field fails the exchange. The provider's error
            // code is used when it sent one.
            if (!response.IsSuccessStatusCode || json?.Error is not null)
            {
                throw new OAuthException(
                    json?.Error ?? "token_exchange_failed",
                    json?.ErrorDescription ?? $"Token endpoint returned {(int)response.StatusCode}.");
            }

            if (string.IsNullOrEmpty(json?.AccessToken))
            {
                throw new OAuthException("invalid_token_response", "Token endpoint reply has no access_token.");
            }

            // A missing expires_in becomes 0. RefreshTokenIsRequired is not checked here.
            return new TokenResponse(json.AccessToken, json.RefreshToken, json.ExpiresIn ?? 0);
        }
    }

    /// <summary>
    /// Unpadded Base64url: drop '=', then map '+' to '-' and '/' to '_'.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
