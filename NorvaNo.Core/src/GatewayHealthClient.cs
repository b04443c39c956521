/*
 * Probes the Gateway's health URI over HTTP, allowing 5 seconds per request, and turns the outcome
 * into a HealthCheckResult instead of throwing.
 */
namespace NorvaNo.Core;

public sealed class GatewayHealthClient : IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly int _port;

    public GatewayHealthClient(int port = 5100)
    {
        _port = port;
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
    }

    public async Task<HealthCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var healthUri = GatewayUriBuilder.BuildHealthUri(_port);
            using var response = await _httpClient.GetAsync(healthUri, cancellationToken).ConfigureAwait(false);
            // Any HTTP response counts as reachable. A non-2xx code also sets Error; for example,
            // a 503 gives "Unhealthy: HTTP 503".
            return response.IsSuccessStatusCode
                ? new HealthCheckResult
                {
                    Reachable = true,
                    StatusCode = (int)response.StatusCode,
                }
                : new HealthCheckResult
                {
                    Reachable = true,
                    StatusCode = (int)response.StatusCode,
                    Error = $"Unhealthy: HTTP {(int)response.StatusCode}",
                };
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation and timeout, becomes Reachable = false with
            // a null StatusCode.
            return new HealthCheckResult { Reachable = false, Error = ex.Message };
        }
    }

    public void Dispose() => _httpClient.Dispose();
}

public sealed record HealthCheckResult
{
    public required bool Reachable { get; init; }
    public int? StatusCode { get; init; }
    public string? Error { get; init; }

    /// <summary>
    /// A 503 response or an unreachable result both give false, and only codes 200–299 count as
    /// healthy.
    /// </summary>
    public bool IsHealthy => Reachable && StatusCode is >= 200 and < 300;
}
