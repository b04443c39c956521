/*
 * Wraps one authenticated HttpClient to list and read mail messages over REST, returning each
 * response body as a raw string. Both methods share the client built in the constructor, so its
 * bearer header and 30-second timeout apply to every request.
 */
using System.Net.Http.Headers;

namespace NorvaNo.Integrations.AgentMailBridge;

/// <summary>
/// Thin HTTP client for the AgentMail REST API (https://api.agentmail.to).
/// </summary>
public sealed class AgentMailClient
{
    private const string ApiBase = "https://api.agentmail.to/v0";

    private readonly HttpClient _http;

    public AgentMailClient(string apiKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(apiKey);
        _http = new HttpClient
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("AGENTMAIL_API_BASE") ?? ApiBase),
            Timeout = TimeSpan.FromSeconds(30)
        };
        _http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", apiKey);
    }

    public async Task<string> ListMessagesAsync(string? inbox, int? limit, CancellationToken ct)
    {
        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(inbox))
        {
            query.Add("inbox=" + Uri.EscapeDataString(inbox));
        }
        // A null, zero or negative limit is left out of the query. For example, inbox "a b" with
        // limit 5 gives "?inbox=a%20b&limit=5".
        if (limit is > 0)
        {
            query.Add($"limit={limit}");
        }
        var qs = query.Count > 0 ? "?" + string.Join('&', query) : "";

        using var resp = await _http.GetAsync($"/v0/messages{qs}", ct).ConfigureAwait(false);
        return await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    }

    public async Task<string> ReadMessageAsync(string messageId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageId);
        // Escaping keeps an id that contains "/" inside a single path segment.
        using var resp = await _http
            .GetAsync($"/v0/messages/{Uri.EscapeDataString(messageId)}", ct)
            .ConfigureAwait(false);
        return await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    }
}
