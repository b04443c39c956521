/*
 * Downloads every session usage record from the Hermes analytics endpoint, following the pages,
 * and sums their estimated USD cost. A failure on any page discards what was already read. It then
 * returns a failed HermesUsageFetchResult, marked as surface unavailable, network error or
 * malformed response.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Options;
using NorvaNo.GatewayServer.Configuration;

namespace NorvaNo.GatewayServer.Cost;

/// <summary>
/// Reads Hermes' <c>/api/analytics/sessions</c> at <see cref="GatewayOptions.HermesUrl"/>
/// (default http://127.0.0.1:8642, Bearer <see cref="GatewayOptions.HermesApiKey"/>), page by
/// page while <c>has_more</c>. A 404 means this Hermes has no analytics surface.
/// </summary>
public sealed class HermesUsageSource : IHermesUsageSource
{
    private const string DefaultBaseUrl = "http://127.0.0.1:8642";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptions<GatewayOptions> _options;

    public HermesUsageSource(IHttpClientFactory httpClientFactory, IOptions<GatewayOptions> options)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
    }

    public async Task<HermesUsageFetchResult> FetchSessionsAsync(CancellationToken ct)
    {
        var baseUrl = (string.IsNullOrWhiteSpace(_options.Value.HermesUrl) ? DefaultBaseUrl : _options.Value.HermesUrl.Trim()).TrimEnd('/');
        var client = _httpClientFactory.CreateClient("Hermes");
        var sessions = new List<HermesSessionsParser.HermesSessionUsage>();
        decimal? cost = null;
        try
        {
            bool more;
            do
            {
                // The offset is the number of sessions already collected: a first page of 50
                // sessions makes the next request use offset=50.
                using var request = new HttpRequestMessage(HttpMethod.Get, $"{baseUrl}/api/analytics/sessions?offset={sessions.Count}");
                if (!string.IsNullOrWhiteSpace(_options.Value.HermesApiKey))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _options.Value.HermesApiKey);
                }

                using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
                // Checked before the general status test, so a 404 on any page reads as a missing
                // analytics surface rather than a network error.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    return HermesUsageFetchResult.Fail(HermesUsageFetchOutcome.SurfaceUnavailable, "Hermes has no /api/analytics/sessions.");
                }

                if (!response.IsSuccessStatusCode)
                {
                    return HermesUsageFetchResult.Fail(HermesUsageFetchOutcome.NetworkError, $"Hermes answered {(int)response.StatusCode}.");
                }

                using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                var page = HermesSessionsParser.ParseSessions(document.RootElement);
                sessions.AddRange(page);
                foreach (var session in page)
                {
                    // Sessions without an estimate add nothing, and cost stays null until one has
                    // a figure: 2.5, none and 1.0 give 3.5, while all missing gives null.
                    cost = session.EstimatedCostUsd is { } c ? (cost ?? 0m) + c : cost;
                }

                // An empty page ends the loop even if has_more is still true, because the offset
                // would not advance and the same page would be requested again.
                more = page.Count > 0 && HermesSessionsParser.HasMore(document.RootElement);
            }
            while (more);
        }
        catch (HttpRequestException ex)
        {
            return HermesUsageFetchResult.Fail(HermesUsageFetchOutcome.NetworkError, ex.Message);
        }
        catch (JsonException ex)
        {
            return HermesUsageFetchResult.Fail(HermesUsageFetchOutcome.MalformedResponse, ex.Message);
        }

        return HermesUsageFetchResult.Ok(sessions, cost);
    }
}
