using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;

namespace NorvaNo.Bootstrap.Core.OAuth;

/// <summary>Captured callback parameters. On timeout, Error=timeout.</summary>
public sealed record LoopbackCallbackResult(string? Code, string? State, string? Error, string? ErrorDescription);

/// <summary>
/// Single-shot HttpListener bound to an ephemeral 127.0.0.1 port. Only the
/// callback path is handled; any other path returns 404 directly without
/// firing the TaskCompletionSource — a misconfigured redirect_uri that
/// resolves to "/" must not complete the auth flow.
///
/// The only CSRF defense that matters here is State equality (RFC 8252
/// public-client flow). Duplicate callbacks are guarded by an Interlocked
/// claim: after the first callback fires, every subsequent request receives
/// a 410 Gone and the loop continues.
/// </summary>
public sealed class LoopbackCallbackServer : IAsyncDisposable
{
    private const string CallbackPath = "/oauth2/callback";
    private const string TimeoutError = "timeout";

    private readonly HttpListener _listener;
    private readonly TaskCompletionSource<LoopbackCallbackResult> _completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Task _acceptLoop;
    private readonly CancellationTokenSource _disposalCts = new();
    private int _completed;          // Interlocked guard against duplicate callbacks.
    private bool _disposed;          // Idempotency guard for DisposeAsync.

    public string RedirectUri { get; }

    public LoopbackCallbackServer()
    {
        // There is a short gap between the probe releasing the port and the listener binding it;
        // if another process takes it, Start throws.
        var port = AllocateEphemeralPort();
        RedirectUri = $"http://127.0.0.1:{port}{CallbackPath}";

        _listener = new HttpListener();
        // The prefix covers the whole port so wrong paths reach the handler and get a 404 instead
        // of a listener-level failure.
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();

        // The accept loop starts in the constructor, so a callback that arrives before WaitAsync
        // is called is still captured by the completion source.
        _acceptLoop = Task.Run(AcceptLoopAsync);
    }

    public async Task<LoopbackCallbackResult> WaitAsync(TimeSpan timeout, CancellationToken ct)
    {
        using var timeoutCts = new CancellationTokenSource(timeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token, _disposalCts.Token);
        var timeoutTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Timeout, caller cancellation and disposal all funnel into one task so WhenAny can race
        // them against the callback.
        var cancellationRegistration = linked.Token.Register(() => timeoutTcs.TrySetResult(true));

        await using (cancellationRegistration.ConfigureAwait(false))
        {
            var cleanupTask = await Task.WhenAny(_completion.Task, timeoutTcs.Task).ConfigureAwait(false);
            // A callback wins even if a cancellation fired at the same moment.
            if (cleanupTask == _completion.Task)
            {
                return await _completion.Task.ConfigureAwait(false);
            }

            // Caller cancellation propagates; otherwise report the stable "timeout" code.
            if (ct.IsCancellationRequested)
            {
                // Caller cancellation is checked before disposal so a cancelled caller sees its
                // own token in the exception.
                ct.ThrowIfCancellationRequested();
            }

            if (_disposalCts.IsCancellationRequested)
            {
                throw new OperationCanceledException("Loopback server was disposed while WaitAsync was pending.");
            }

            return new LoopbackCallbackResult(null, null, TimeoutError, null);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;            // Allow nested disposal.
        // This is not thread-safe; concurrent DisposeAsync calls could both pass the check.
        _disposed = true;

        // Cancelling first stops the loop condition before Stop makes GetContextAsync throw.
        try { _disposalCts.Cancel(); } catch { /* idempotent */ }
        try { if (_listener.IsListening) _listener.Stop(); } catch { /* idempotent */ }
        try { _listener.Close(); } catch { /* idempotent */ }

        // Wait for the accept loop to drain.
        try { await _acceptLoop.ConfigureAwait(false); } catch { /* normal cancellation */ }

        // Disposed only after the accept loop ends, because the loop reads the token's state.
        _disposalCts.Dispose();
    }

    private async Task AcceptLoopAsync()
    {
        while (!_disposalCts.IsCancellationRequested && _listener.IsListening)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (HttpListenerException) { break; }       // listener stopped/closed
            catch (ObjectDisposedException) { break; }
            catch (InvalidOperationException) { break; }

            // Per-request exceptions must not kill the loop.
            try
            {
                await HandleContextAsync(ctx).ConfigureAwait(false);
            }
            catch
            {
                // Best-effort close.
                try { ctx.Response.Close(); } catch { /* nothing left to do */ }
            }
        }
    }

    private async Task HandleContextAsync(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var resp = ctx.Response;

        // GET only — 405 anything else rather than firing the callback on a stray POST.
        if (!string.Equals(req.HttpMethod, "GET", StringComparison.Ordinal))
        {
            resp.StatusCode = (int)HttpStatusCode.MethodNotAllowed;
            resp.Close();
            return;
        }

        // Any path other than the callback path → 404 so a misconfigured redirect_uri fails loudly.
        if (!string.Equals(req.Url?.AbsolutePath ?? "", CallbackPath, StringComparison.Ordinal))
        {
            resp.StatusCode = (int)HttpStatusCode.NotFound;
            resp.Close();
            return;
        }

        // Claim this server for the first callback. After claim, res.StatusCode = 410.
        // Browser retries or duplicate-fire from prefetching proxies must land here, not retrigger.
        var prior = Interlocked.CompareExchange(ref _completed, 1, 0);
        if (prior != 0)
        {
            resp.StatusCode = (int)HttpStatusCode.Gone;
            await WriteHtmlAsync(resp, BuildHtml("Authorization already completed.", "You can close this tab.")).ConfigureAwait(false);
            return;
        }

        // Error callbacks are passed through with code null; comparing state and deciding on the
        // error is left to the caller.
        var query = HttpUtility.ParseQueryString(req.Url?.Query ?? "");
        var code  = query["code"];
        var state = query["state"];
        var error = query["error"];
        var desc  = query["error_description"];

        resp.StatusCode = (int)HttpStatusCode.OK;
        // Body first, complete the TCS after the body lands so the loopback flow sees a flushed response.
        await WriteHtmlAsync(resp, BuildHtml("Authorization complete.", "You can close this tab and return to NorvaNo.")).ConfigureAwait(false);

        // Empty values surface as null.
        _completion.TrySetResult(new LoopbackCallbackResult(
            string.IsNullOrEmpty(code)  ? null : code,
            string.IsNullOrEmpty(state) ? null : state,
            string.IsNullOrEmpty(error) ? null : error,
            string.IsNullOrEmpty(desc)  ? null : desc));
    }

    private static async Task WriteHtmlAsync(HttpListenerResponse resp, string html)
    {
        var bytes = Encoding.UTF8.GetBytes(html);
        resp.ContentType = "text/html; charset=utf-8";
        resp.ContentLength64 = bytes.Length;
        await resp.OutputStream.WriteAsync(bytes.AsMemory()).ConfigureAwait(false);
        resp.Close();
    }

    private static string BuildHtml(string title, string body) => $$"""
<!doctype html>
<html lang="en">
<head>
<meta charset="utf-8">
<title>NorvaNo</title>
<style>
body { font-family: -apple-system, Segoe UI, Roboto, sans-serif; background: #fafafa; color: #222; margin: 0; padding: 0; }
main { max-width: 480px; margin: 10vh auto; padding: 2rem; background: #fff; border: 1px solid #eee; border-radius: 8px; text-align: center; }
h1 { font-size: 1.25rem; margin: 0 0 0.5rem; }
p { margin: 0; color: #666; }
</style>
</head>
<body>
<main>
<h1>{{HttpUtility.HtmlEncode(title)}}</h1>
<p>{{HttpUtility.HtmlEncode(body)}}</p>
</main>
</body>
</html>
""";

    /// <summary>
    /// Port 0 asks the OS for a free loopback port, which is read and then released for the
    /// HttpListener.
    /// </summary>
    private static int AllocateEphemeralPort()
    {
        // Loopback-only probe for a free port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try
        {
            return ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        finally
        {
            probe.Stop();
        }
    }
}
