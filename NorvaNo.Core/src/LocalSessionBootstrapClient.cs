/*
 * Fetches a dashboard bootstrap ticket from the Gateway on loopback by posting with the admin key
 * in the X-Admin-Key header, and turns every expected failure into null.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace NorvaNo.Core;

/// <summary>
/// Exchanges the admin key for a single-use dashboard bootstrap ticket
/// (<c>POST /api/local/session/bootstrap-ticket</c>).
/// </summary>
public static class LocalSessionBootstrapClient
{
    /// <summary>Returns the ticket, or null when the Gateway refused or could not be reached.</summary>
    public static async Task<string?> TryGetBootstrapTicketAsync(string adminKey, int port = 5100, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(adminKey);
        // Network errors, the 5-second timeout or cancellation (both surface as
        // TaskCanceledException) and malformed JSON all end as null, so callers handle one failure
        // shape.
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(GatewayUriBuilder.BuildBaseUri(port), "/api/local/session/bootstrap-ticket"));
            request.Headers.Add("X-Admin-Key", adminKey);
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            // Any non-success status returns null without reading the body.
            if (!response.IsSuccessStatusCode)
                return null;
            var body = await response.Content.ReadFromJsonAsync<JsonElement>(ct).ConfigureAwait(false);
            // The ticket is returned only when the body is a JSON object with a string "ticket"
            // property; for example, {"ticket": 5} or a JSON array gives null.
            return body.ValueKind == JsonValueKind.Object &&
                   body.TryGetProperty("ticket", out var ticket) &&
                   ticket.ValueKind == JsonValueKind.String
                ? ticket.GetString()
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }
}
