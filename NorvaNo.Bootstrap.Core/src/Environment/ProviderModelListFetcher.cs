/*
 * Builds a provider's model-listing URL, sends one authenticated GET under a timeout, and passes a
 * successful body to ProviderModelListParser. FetchAsync first rejects strategies and auth kinds
 * that a pasted key cannot serve. It then fills in the endpoint with ResolveEndpoint and sets the
 * header with ApplyAuth. Every failure path returns null, including thrown exceptions, and each is
 * reported through the optional log, which also receives the full raw response body.
 */
using System.Net.Http;
using NorvaNo.Bootstrap.Core.Agents;

namespace NorvaNo.Bootstrap.Core.Environment;

// Queries a provider's live model-listing endpoint using a freshly pasted key and returns its raw
// models. Returns null on any anomaly (not key-fetchable, no base URL, HTTP/network/timeout error), so the
// caller falls back to the manual model toggle.
public sealed class ProviderModelListFetcher {
    private readonly HttpClient _http;
    private readonly TimeSpan _timeout;

    public ProviderModelListFetcher(HttpClient? http = null, TimeSpan? timeout = null) {
        // When no client is passed, every instance shares one static HttpClient, so connections
        // are reused across fetches.
        _http = http ?? s_sharedHttp;
        // The default 8-second limit covers the send and the body read together, not each step
        // separately.
        _timeout = timeout ?? TimeSpan.FromSeconds(8);
    }

    public async Task<IReadOnlyList<RawModel>?>
        FetchAsync(AgentProviderInfo provider, string? apiKey, string? baseUrl, CancellationToken ct,
                   Action<string>? log = null) {
        if (provider == null) return null;

        string strategy = provider.Strategy;
        // A blank strategy or "none" (any casing) means there is no live listing endpoint to call.
        if (string.IsNullOrWhiteSpace(strategy) || string.Equals(strategy, "none", StringComparison.OrdinalIgnoreCase)) {
            log?.Invoke($"{provider.Id}: strategy '{strategy}' is not key-fetchable (no live /models).");
            return null;
        }
        string auth = provider.Auth;
        // These two auth kinds are matched case-insensitively and rejected, because a key alone
        // cannot authenticate them.
        if (string.Equals(auth, "oauth", StringComparison.OrdinalIgnoreCase) || string.Equals(auth, "aws", StringComparison.OrdinalIgnoreCase)) {
            log?.Invoke($"{provider.Id}: auth '{auth}' can't be fetched with a pasted key.");
            return null;
        }

        // A {baseUrl} endpoint with no resolvable base URL is unaddressable.
        string? url = ResolveEndpoint(provider.Endpoint, baseUrl);
        if (url == null) {
            log?.Invoke($"{provider.Id}: no resolvable endpoint (endpoint='{provider.Endpoint}', baseUrl='{baseUrl}').");
            return null;
        }

        try {
            log?.Invoke($"GET {url}");
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            ApplyAuth(request, strategy, apiKey);

            // The linked source lets either the caller's token or the timeout abort the call. Both
            // surface as exceptions that the catch below turns into null.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(_timeout);
            // ResponseHeadersRead returns once the headers arrive. The body read that follows
            // still runs under the same timeout token.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            log?.Invoke($"→ HTTP {(int)response.StatusCode} {response.ReasonPhrase}; {body.Length} chars");
            if (log != null) log("Raw response:\n" + body);
            // The body is logged before the status check, so error payloads remain visible in the
            // log even though null is returned.
            if (!response.IsSuccessStatusCode) return null;
            return ProviderModelListParser.Parse(body, strategy, provider.Id);
        }
        catch (Exception ex) {
            log?.Invoke($"→ request failed: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    private static string? ResolveEndpoint(string? endpoint, string? baseUrl) {
        if (string.IsNullOrWhiteSpace(endpoint)) return null;
        // Example: "{baseUrl}/models" with baseUrl "host/v1/" becomes "host/v1/models". The
        // trailing slash is trimmed so the result has no double slash.
        if (endpoint.Contains("{baseUrl}", StringComparison.Ordinal)) {
            if (string.IsNullOrWhiteSpace(baseUrl)) return null;
            return endpoint.Replace("{baseUrl}", baseUrl!.TrimEnd('/'), StringComparison.Ordinal);
        }
        // An endpoint without the placeholder is used as-is, and baseUrl is ignored.
        return endpoint;
    }

    private static void ApplyAuth(HttpRequestMessage request, string strategy, string? apiKey) {
        // A blank key sends the request without any auth header instead of failing.
        if (string.IsNullOrWhiteSpace(apiKey)) return;
        if (string.Equals(strategy, "anthropic", StringComparison.OrdinalIgnoreCase)) {
            // This strategy carries the key in its own header plus a fixed API version header.
            // TryAddWithoutValidation skips header format checks.
            request.Headers.TryAddWithoutValidation("x-api-key", apiKey);
            request.Headers.TryAddWithoutValidation("anthropic-version", "2023-06-01");
        } else if (string.Equals(strategy, "google", StringComparison.OrdinalIgnoreCase)) {
            request.Headers.TryAddWithoutValidation("x-goog-api-key", apiKey);
        } else {
            // Any other strategy, including unrecognised ones, gets a Bearer token.
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);
        }
    }

    private static readonly HttpClient s_sharedHttp = new();
}
