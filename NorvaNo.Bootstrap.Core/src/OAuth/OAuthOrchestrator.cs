using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace NorvaNo.Bootstrap.Core.OAuth;

/// <summary>
/// Owns the per-attempt OAuth flow lifecycle: start a loopback listener, open
/// the browser at the authorize URL, await the callback, verify state, swap
/// the code for tokens. <see cref="ConnectAsync"/> completes when the user
/// completes the flow (or it times out / is cancelled).
///
/// <para>This is the single code path used for ALL providers. Per-provider
/// oddities live in data (IncludeClientSecretInTokenExchange,
/// RefreshTokenIsRequired...), never in this orchestrator's control flow.</para>
/// </summary>
public static class OAuthOrchestrator
{
    /// <summary>
    /// Default callback-await deadline. OAuth consent flows run ~2-4
    /// minutes for fast users; 5 minutes covers extreme slow-clicking while
    /// still bounding a hung orchestrator. Bigger numbers waste resources
    /// on abandoned attempts; smaller cuts off legit users.
    /// </summary>
    private static readonly TimeSpan DefaultCallbackTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Run a full OAuth connect cycle: bind loopback, open browser at the
    /// authorize URL, await callback, verify state, exchange code for
    /// tokens. Returns one of <see cref="OAuthConnectResult"/>'s cases —
    /// never throws for the user-rejection / timeout / provider-error
    /// paths, only for caller cancellation and programmer errors (bad args).
    /// </summary>
    /// <param name="provider">Provider definition; carries every per-provider quirk.</param>
    /// <param name="oauthClient">Stateless token-exchange client.</param>
    /// <param name="authorizeUrl">Full provider authorize endpoint (scopes + flags built in by caller).</param>
    /// <param name="tokenUrl">Full provider token endpoint.</param>
    /// <param name="clientId">App's OAuth client id.</param>
    /// <param name="clientSecret">App's OAuth client secret. Required when the provider includes the secret in the token exchange.</param>
    /// <param name="scopes">Requested OAuth scopes; caller resolves prefixes and joining.</param>
    /// <param name="browserLauncher">Sink that opens the authorize URL in the user's default browser (or a test double).</param>
    /// <param name="ct">Cooperative cancellation token. Cancel to abort the flow without disposing.</param>
    public static async Task<OAuthConnectResult> ConnectAsync(
        IOAuthProvider provider,
        OAuthClient oauthClient,
        string authorizeUrl,
        string tokenUrl,
        string clientId,
        string clientSecret,
        IReadOnlyList<string> scopes,
        IOAuthBrowserLauncher browserLauncher,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(oauthClient);
        ArgumentException.ThrowIfNullOrWhiteSpace(authorizeUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(tokenUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(clientId);
        ArgumentNullException.ThrowIfNull(scopes);
        ArgumentNullException.ThrowIfNull(browserLauncher);
        // The secret is only demanded when this provider sends it in the token exchange, so public
        // clients may pass an empty or whitespace secret.
        if (provider.IncludeClientSecretInTokenExchange)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(clientSecret);
        }

        // The listener has to exist before the authorize request is built because its RedirectUri
        // goes into that request. The `await using` tears the listener down on every return path,
        // including the error results below.
        await using var server = new LoopbackCallbackServer();
        var request = oauthClient.BuildAuthorizeRequest(
            provider,
            authorizeUrl,
            clientId,
            server.RedirectUri,
            scopes);

        // The browser opens only after the listener is bound, so the provider's redirect always
        // has something to land on.
        browserLauncher.Open(request.Url);

        LoopbackCallbackResult callback;
        try
        {
            // A timeout after the fixed five-minute deadline comes back as a "timeout" error
            // result. Only the caller's token surfaces as an exception.
            callback = await server.WaitAsync(DefaultCallbackTimeout, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Caller-driven cancellation, not orchestrator timeout (that path
            // comes back as a "timeout" error result).
            // Rethrow so the caller's UI / DI lifecycle can decide whether to
            // surface a "connect cancelled" toast or silently abort.
            throw;
        }

        // Errors are checked before the code. A callback that carries an error is classified by
        // that error, even if it also carries a code.
        if (callback.Error is not null)
        {
            // When the provider sends no description, the error code doubles as the message, so
            // ProviderError never gets a null description.
            return callback.Error switch
            {
                // RFC 6749 §4.1.2.1 mandates this exact code for user-side rejection.
                "access_denied" => new OAuthConnectResult.UserCancelled(),
                "timeout" => new OAuthConnectResult.Timeout(),
                _ => new OAuthConnectResult.ProviderError(callback.Error, callback.ErrorDescription ?? callback.Error),
            };
        }

        // A callback with neither an error nor a code is still reported as a result rather than
        // thrown.
        if (string.IsNullOrEmpty(callback.Code))
        {
            return new OAuthConnectResult.ProviderError("missing_code", "Authorization callback had no code and no error.");
        }

        // Constant order: always validate state BEFORE the token exchange so
        // a forged or replayed callback can't trick us into hitting the
        // provider's token endpoint with a stranger's code.
        if (!string.Equals(callback.State, request.State, StringComparison.Ordinal))
        {
            return new OAuthConnectResult.ProviderError("state_mismatch", "Authorization callback state did not match the request - possible CSRF or cross-tab collision.");
        }

        // Only OAuthException is turned into a result here. Other exceptions from the exchange,
        // including cancellation through ct, propagate to the caller.
        TokenResponse token;
        try
        {
            token = await oauthClient.ExchangeCodeAsync(
                provider,
                tokenUrl,
                clientId,
                clientSecret,
                callback.Code,
                server.RedirectUri,
                request.CodeVerifier,
                ct).ConfigureAwait(false);
        }
        catch (OAuthException oae)
        {
            return new OAuthConnectResult.ProviderError(oae.ErrorCode ?? "token_exchange_failed", oae.Message);
        }

        // A missing refresh token becomes an empty string, so Success never carries null. That
        // empty value is accepted only when the provider does not require a refresh token.
        var refreshToken = token.RefreshToken ?? string.Empty;
        if (string.IsNullOrEmpty(refreshToken) && provider.RefreshTokenIsRequired)
        {
            return new OAuthConnectResult.NoRefreshToken(
                $"Provider '{provider.Id}' requires a refresh token but none was returned. Re-authorize and ensure the OAuth consent screen is shown.");
        }

        // Refresh ~60s before the provider's actual expiry to avoid the
        // session-startup 401-then-refresh jitter.
        var now = DateTimeOffset.UtcNow;
        // A token with ExpiresInSeconds 3600 gets expiresAt = now + 3540s. A value of 60 or less
        // clamps to 0, so the token counts as due for refresh immediately.
        var expiresAt = now.AddSeconds(Math.Max(0, token.ExpiresInSeconds - 60));
        // The access token is passed through as returned by the exchange.
        return new OAuthConnectResult.Success(token.AccessToken, refreshToken, expiresAt);
    }
}

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(TokenResponseJson))]
internal sealed partial class TokenJsonContext : JsonSerializerContext
{
}
