/*
 * Periodically sends collected host signals to a local admin endpoint. The constructor starts a
 * timer whose callback gathers the signals, stamps them with the current UTC time and POSTs them
 * as JSON with the admin key header. Dispose stops the timer and releases the HTTP client.
 */
using System.Net.Http.Json;
using NorvaNo.Bootstrap.Core.HostIntegrity;

namespace NorvaNo.Core;

/// <summary>
/// Periodically collects host signals and POSTs them to the
/// ExecutorChannel host integrity endpoint.
/// </summary>
public sealed class HostSignalReporter : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    private readonly HttpClient _http;
    private readonly string _adminKey;
    private readonly int _port;
    private readonly Timer _timer;

    public HostSignalReporter(string adminKey, int port = 5100)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(adminKey);
        _adminKey = adminKey;
        _port = port;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // The first report fires 5 seconds after construction, then every 30 seconds.
        _timer = new Timer(ReportCallback, null, TimeSpan.FromSeconds(5), Interval);
    }

    /// <summary>
    /// Because this is async void, the catch-all below is what keeps a failed collection or send
    /// from escaping the timer callback.
    /// </summary>
    private async void ReportCallback(object? state)
    {
        try
        {
            var signals = HostSignalCollector.CollectAll();
            var body = new { Signals = signals, CapturedAtUtc = DateTimeOffset.UtcNow };
            var request = new HttpRequestMessage(
                HttpMethod.Post,
                $"http://localhost:{_port}/api/admin/host-integrity/report")
            {
                Content = JsonContent.Create(body),
            };
            request.Headers.Add("X-Admin-Key", _adminKey);
            await _http.SendAsync(request).ConfigureAwait(false);
        }
        catch { /* host unreachable — not a fatal error */ }
    }

    public void Dispose()
    {
        _timer.Dispose();
        _http.Dispose();
    }
}
