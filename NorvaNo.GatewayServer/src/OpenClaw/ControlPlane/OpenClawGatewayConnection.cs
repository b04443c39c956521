/*
 * Keeps one live socket in _socket, plus a table of pending calls keyed by string id. CallAsync
 * registers a waiter, sends its request under a send lock, and waits; the receive loop completes
 * the waiter when a res frame with that id arrives. When a connection ends for any reason,
 * MarkDisconnected hands every waiting caller a bare frame so it returns at once, then flips the
 * state and raises StateChanged. Calls succeed only while RunAsync has a connection past hello-ok.
 * Dispose stops RunAsync through the linked token and aborts the socket.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.GatewayServer.Configuration;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.OpenClaw.ControlPlane;

/// <summary>
/// The WebSocket to the OpenClaw gateway (protocol 4): sends <c>connect</c> with the gateway token
/// from the SecretStore, waits for hello-ok, then matches <c>res</c> frames to calls by id and
/// raises every <c>event</c> frame. <see cref="RunAsync"/> reconnects with a growing delay until
/// cancelled; calls made while disconnected fail at once with
/// <see cref="ControlPlaneErrorCode.Unavailable"/>.
/// </summary>
internal sealed class OpenClawGatewayConnection : IDisposable
{
    /// <summary>
    /// Used whenever openclaw.json is missing, unreadable, or has no positive gateway.port.
    /// </summary>
    private const int DefaultPort = 18789;
    /// <summary>
    /// The backoff doubles from one second up to five. Traced through RunAsync, successive failed
    /// attempts wait 1 s, 2 s, 4 s, then 5 s, and 5 s from then on.
    /// </summary>
    private static readonly TimeSpan MinReconnectDelay = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan MaxReconnectDelay = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Used when hello-ok states no positive tick interval. With the idle timeout enabled, this
    /// gives 60 s of silence before a reconnect.
    /// </summary>
    private static readonly TimeSpan DefaultTickInterval = TimeSpan.FromSeconds(30);

    private readonly ILogger _logger;
    private readonly OpenClawGatewayConnectionOptions _connectionOptions;
    private readonly Func<string> _resolveEndpoint;
    /// <summary>
    /// When a delegate is supplied, it replaces Task.Delay for the wait between attempts, including
    /// any retry-after wait.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delayAsync;
    /// <summary>
    /// Maps request ids to callers awaiting their res frame. Entries are added by CallAsync and
    /// removed either by the receive loop, by CallAsync's finally block, or by MarkDisconnected.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<ControlPlaneInboundFrame>> _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// ClientWebSocket allows only one SendAsync in flight at a time, so every send is serialised
    /// through this lock.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly CancellationTokenSource _disposeCts = new();
    /// <summary>
    /// Null while there is no connection. It is set before the handshake, but calls also require
    /// the Connected state, so they still fail until hello-ok.
    /// </summary>
    private ClientWebSocket? _socket;
    /// <summary>
    /// Incremented atomically, so ids are "1", "2", and so on. They are unique for the life of this
    /// object, including the connect request ids.
    /// </summary>
    private long _nextId;
    /// <summary>
    /// Volatile, because CallAsync on other threads reads the state the receive path writes.
    /// </summary>
    private volatile ControlPlaneConnectionState _state = ControlPlaneConnectionState.Disconnected;

    public OpenClawGatewayConnection(
        IOptions<GatewayOptions> options,
        ILogger logger,
        OpenClawGatewayConnectionOptions connectionOptions,
        Func<string>? resolveEndpoint = null,
        Func<TimeSpan, CancellationToken, Task>? delayAsync = null)
    {
        _logger = logger;
        _connectionOptions = connectionOptions;
        _resolveEndpoint = resolveEndpoint ?? ResolveDefaultEndpoint;
        _delayAsync = delayAsync ?? Task.Delay;
    }

    public ControlPlaneConnectionState State => _state;
    public DateTimeOffset? LastConnectedAt { get; private set; }
    public DateTimeOffset? LastDisconnectedAt { get; private set; }
    public IReadOnlyList<string> GrantedScopes { get; private set; } = Array.Empty<string>();

    /// <summary>The hello-ok policy's per-frame limit, null until a gateway stated one.</summary>
    public long? PolicyMaxPayload { get; private set; }

    /// <summary>Raised on the receive loop's thread for every event frame: (event name, payload).</summary>
    public event Action<string, JsonElement>? EventReceived;

    public event Action<ControlPlaneConnectionState>? StateChanged;

    /// <summary>ws://127.0.0.1 at openclaw.json's gateway.port (18789 when unset).</summary>
    private static string ResolveDefaultEndpoint()
    {
        var port = DefaultPort;
        try
        {
            var path = OpenClawConfigManager.FindConfigPath(OpenClawInstallMode.Unknown);
            if (path is not null && JsonNode.Parse(File.ReadAllText(path))?["gateway"]?["port"] is JsonValue value
                && value.TryGetValue<int>(out var configured) && configured > 0)
            {
                port = configured;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
        }

        return $"ws://127.0.0.1:{port}";
    }

    public async Task RunAsync(CancellationToken ct)
    {
        // Either the caller's token or Dispose stops the loop.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _disposeCts.Token);
        var token = linked.Token;
        var delay = MinReconnectDelay;
        while (!token.IsCancellationRequested)
        {
            TimeSpan? retryAfter = null;
            try
            {
                retryAfter = await ConnectAndReceiveAsync(token).ConfigureAwait(false);
                // After a normal return, if the latest hello-ok is more than five seconds old, the
                // backoff restarts at one second. For example, a session that ran for a minute and
                // then closed is retried after 1 s, not after the doubled delay.
                if (LastConnectedAt is { } connectedAt && DateTimeOffset.UtcNow - connectedAt > MaxReconnectDelay)
                {
                    delay = MinReconnectDelay;
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex) when (ex is WebSocketException or IOException or JsonException or OperationCanceledException or InvalidOperationException)
            {
                _logger.LogDebug(ex, "OpenClaw gateway connection failed.");
            }
            finally
            {
                // Runs on every exit from an attempt, including the break, so pending callers are
                // released and the state is reset before any wait.
                MarkDisconnected();
            }

            try
            {
                // A retry-after hint from the gateway replaces the backoff for this wait and may
                // exceed five seconds.
                await _delayAsync(retryAfter ?? delay, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // The delay doubles only after a completed wait, capped at MaxReconnectDelay.
            delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, MaxReconnectDelay.Ticks));
        }
    }

    /// <summary>
    /// One connection: handshake, then the receive loop until the socket closes. Returns the
    /// gateway's retry-after hint when it refused the handshake and hints are honoured.
    /// </summary>
    private async Task<TimeSpan?> ConnectAndReceiveAsync(CancellationToken ct)
    {
        // The using block disposes the socket when this method returns. _socket keeps pointing at
        // it until MarkDisconnected clears it.
        using var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Origin", "http://127.0.0.1");
        await socket.ConnectAsync(new Uri(_resolveEndpoint()), ct).ConfigureAwait(false);
        _socket = socket;

        // The connect request draws its id from the same counter as calls, so its res frame cannot
        // be mistaken for a call's answer.
        var connectId = NextId();
        var connectFrame = new ControlPlaneRequestFrame
        {
            Id = connectId,
            Method = "connect",
            Params = new ControlPlaneConnectParams
            {
                Client = new ControlPlaneClientInfo
                {
                    Version = typeof(OpenClawGatewayConnection).Assembly.GetName().Version?.ToString() ?? "0.0.0",
                    Platform = Environment.OSVersion.Platform.ToString().ToLowerInvariant(),
                },
                Scopes = _connectionOptions.Scopes,
                Caps = _connectionOptions.Caps,
                Auth = new ControlPlaneAuth { Token = ReadGatewayToken() },
            },
        };
        await SendFrameAsync(socket, connectFrame, ct).ConfigureAwait(false);

        // HandshakeTimeout covers only the wait for the connect answer, not ConnectAsync or the
        // send before it.
        using (var handshakeCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            handshakeCts.CancelAfter(_connectionOptions.HandshakeTimeout);
            while (true)
            {
                var frame = await ReceiveFrameAsync(socket, handshakeCts.Token).ConfigureAwait(false);
                if (frame is null)
                {
                    return null;
                }

                // Events and unrelated res frames that arrive before the connect answer are
                // dropped.
                if (frame.Type != "res" || frame.Id != connectId)
                {
                    continue;
                }

                if (frame.Ok != true)
                {
                    _logger.LogWarning("OpenClaw gateway refused the connection: {Code} {Message}",
                        frame.Error?.Code, frame.Error?.Message);
                    // For example, RetryAfterMs 3000 with HonorRetryAfter set gives a 3 s wait. A
                    // zero, negative or missing value returns null, and the normal backoff
                    // applies.
                    return _connectionOptions.HonorRetryAfter && frame.Error?.RetryAfterMs is > 0 and var ms
                        ? TimeSpan.FromMilliseconds(ms)
                        : null;
                }

                // A payload that is not an object, or one that decodes to null, yields defaults:
                // no scopes, no payload limit, and the 30 s tick.
                var hello = frame.Payload.ValueKind == JsonValueKind.Object
                    ? frame.Payload.Deserialize<ControlPlaneHelloOk>(ControlPlaneJson.Options) ?? new ControlPlaneHelloOk()
                    : new ControlPlaneHelloOk();
                GrantedScopes = hello.Auth?.Scopes ?? Array.Empty<string>();
                PolicyMaxPayload = hello.Policy?.MaxPayload;
                // The callback runs before the state turns Connected, so it sees the new scopes
                // before any StateChanged handler does.
                _connectionOptions.OnHelloOk?.Invoke(hello, GrantedScopes);
                // For example, a TickIntervalMs of 10000 gives a 10 s tick and, when enabled, a 20
                // s idle limit.
                var tick = hello.Policy?.TickIntervalMs is > 0 and var tickMs ? TimeSpan.FromMilliseconds(tickMs) : DefaultTickInterval;
                LastConnectedAt = DateTimeOffset.UtcNow;
                SetState(ControlPlaneConnectionState.Connected);
                // The loop receives ct, not the handshake token, so the handshake timeout no
                // longer applies once connected.
                await ReceiveLoopAsync(socket, tick, ct).ConfigureAwait(false);
                return null;
            }
        }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket, TimeSpan tick, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            ControlPlaneInboundFrame? frame;
            // A fresh idle timer is started for each frame, so any frame, including an event,
            // resets the idle deadline.
            using (var idleCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                if (_connectionOptions.EnableIdleTimeout)
                {
                    // Two missed ticks mean the gateway is gone even though the socket looks open.
                    idleCts.CancelAfter(tick * 2);
                }

                try
                {
                    frame = await ReceiveFrameAsync(socket, idleCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    _logger.LogWarning("OpenClaw gateway sent nothing for {Seconds:0} s; reconnecting.", (tick * 2).TotalSeconds);
                    return;
                }
            }

            if (frame is null)
            {
                return;
            }

            // A res frame whose id is no longer pending, for example because its caller already
            // timed out, is silently dropped.
            if (frame.Type == "res" && frame.Id is { } id && _pending.TryRemove(id, out var waiter))
            {
                waiter.TrySetResult(frame);
            }
            else if (frame.Type == "event" && frame.Event is { } name)
            {
                try
                {
                    // Handlers run inline on the receive loop, so a slow handler delays every
                    // later frame, including call answers. A handler exception is logged and does
                    // not stop the loop.
                    EventReceived?.Invoke(name, frame.Payload);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "OpenClaw event handler for '{Event}' failed.", name);
                }
            }
        }
    }

    public async Task<ControlPlaneResult<JsonElement>> CallAsync(string method, object? @params, CancellationToken ct)
    {
        // The socket is read once, so a concurrent MarkDisconnected cannot null it between the
        // check and the send.
        var socket = _socket;
        if (_state != ControlPlaneConnectionState.Connected || socket is null)
        {
            return ControlPlaneResult<JsonElement>.Fail(ControlPlaneErrorCode.Unavailable, "The OpenClaw gateway is not connected.");
        }

        var id = NextId();
        // Continuations run asynchronously, so completing a waiter from the receive loop never
        // runs the caller's code on that loop.
        var waiter = new TaskCompletionSource<ControlPlaneInboundFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before sending, so an answer arriving immediately after the
        // send still finds it.
        _pending[id] = waiter;
        try
        {
            await SendFrameAsync(socket, new ControlPlaneRequestFrame { Id = id, Method = method, Params = @params }, ct).ConfigureAwait(false);
            // WaitAsync throws TimeoutException after CallTimeout. Cancelling ct throws
            // OperationCanceledException, which no catch here handles, so it reaches the caller.
            var frame = await waiter.Task.WaitAsync(_connectionOptions.CallTimeout, ct).ConfigureAwait(false);
            if (frame.Ok == true)
            {
                return ControlPlaneResult<JsonElement>.Ok(frame.Payload);
            }

            // The bare frames made by MarkDisconnected carry no ok value and land here, as would
            // any res frame without one.
            if (frame.Ok is null)
            {
                return ControlPlaneResult<JsonElement>.Fail(ControlPlaneErrorCode.Unavailable, "The connection to OpenClaw closed before it answered.");
            }

            // A refusal by the gateway carries no error code. The message falls back to the error
            // code when the message is empty or missing.
            return ControlPlaneResult<JsonElement>.Fail(null, frame.Error?.Message is { Length: > 0 } message ? message : frame.Error?.Code);
        }
        catch (TimeoutException)
        {
            return ControlPlaneResult<JsonElement>.Fail(ControlPlaneErrorCode.Timeout, $"OpenClaw did not answer {method} in time.");
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or ObjectDisposedException)
        {
            return ControlPlaneResult<JsonElement>.Fail(ControlPlaneErrorCode.Unavailable, ex.Message);
        }
        finally
        {
            // Runs on every path, so an answer arriving after a timeout or failure finds no
            // waiter.
            _pending.TryRemove(id, out _);
        }
    }

    public async Task<ControlPlaneResult<T>> CallAsync<T>(string method, object? @params, CancellationToken ct) where T : class
    {
        var result = await CallAsync(method, @params, ct).ConfigureAwait(false);
        if (!result.Success)
        {
            return ControlPlaneResult<T>.Fail(result.ErrorCode, result.ErrorMessage);
        }

        try
        {
            // A payload that is JSON null, absent, or decodes to null is reported as a failure
            // with no error code, never as success with a null value.
            return result.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
                   || result.Value.Deserialize<T>(ControlPlaneJson.Options) is not { } value
                ? ControlPlaneResult<T>.Fail(null, $"OpenClaw answered {method} without a payload.")
                : ControlPlaneResult<T>.Ok(value);
        }
        catch (JsonException ex)
        {
            return ControlPlaneResult<T>.Fail(null, $"OpenClaw's answer to {method} could not be read: {ex.Message}");
        }
    }

    private string ReadGatewayToken()
    {
        var read = OpenClawMcpBridgeConfig.TryReadSecrets([OpenClawMcpBridgeConfig.GatewayTokenSecretId]);
        if (read.Values.TryGetValue(OpenClawMcpBridgeConfig.GatewayTokenSecretId, out var token))
        {
            return token;
        }

        _logger.LogWarning("The OpenClaw gateway token could not be read from the SecretStore: {Error}", read.Error ?? "not set");
        // When the secret is missing, connect is still sent with an empty token after logging.
        return string.Empty;
    }

    private string NextId() => Interlocked.Increment(ref _nextId).ToString(System.Globalization.CultureInfo.InvariantCulture);

    private async Task SendFrameAsync(ClientWebSocket socket, ControlPlaneRequestFrame frame, CancellationToken ct)
    {
        // The frame is serialised before the lock is taken, so the lock is held only for the
        // socket write.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(frame, ControlPlaneJson.Options);
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await socket.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>One whole text frame, decoded; null when the socket closed.</summary>
    private static async Task<ControlPlaneInboundFrame?> ReceiveFrameAsync(ClientWebSocket socket, CancellationToken ct)
    {
        // The message arrives in 16 KiB chunks. Fragments are appended until EndOfMessage, so one
        // frame can span many reads.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var received = await socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
            // A close message ends the connection. Returning null makes the handshake or the
            // receive loop return normally.
            if (received.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }

            message.Write(buffer, 0, received.Count);
            if (received.EndOfMessage)
            {
                break;
            }
        }

        // The payload element owns its own copy of the bytes, so it outlives this buffer.
        return JsonSerializer.Deserialize<ControlPlaneInboundFrame>(message.ToArray(), ControlPlaneJson.Options);
    }

    private void MarkDisconnected()
    {
        // _socket is cleared first, so new calls fail with Unavailable instead of sending on a
        // closing socket.
        _socket = null;
        // Calls still waiting get a frame without "ok", which CallAsync reports as Unavailable.
        foreach (var id in _pending.Keys)
        {
            // TryRemove stops a waiter from being completed twice, in case CallAsync's finally
            // block or the receive loop removes the same id concurrently.
            if (_pending.TryRemove(id, out var waiter))
            {
                waiter.TrySetResult(new ControlPlaneInboundFrame { Type = "res", Id = id });
            }
        }

        // Only a real drop from Connected records LastDisconnectedAt and raises StateChanged.
        // Attempts that never reached hello-ok change neither.
        if (_state == ControlPlaneConnectionState.Connected)
        {
            LastDisconnectedAt = DateTimeOffset.UtcNow;
            SetState(ControlPlaneConnectionState.Disconnected);
        }
    }

    private void SetState(ControlPlaneConnectionState state)
    {
        _state = state;
        try
        {
            // Handlers run on whichever thread changes the state. An exception from a handler is
            // logged, and the state change still stands.
            StateChanged?.Invoke(state);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "OpenClaw connection state handler failed.");
        }
    }

    public void Dispose()
    {
        // Cancelling the token stops RunAsync after its current step, and aborting the socket ends
        // any ReceiveAsync in progress.
        _disposeCts.Cancel();
        _socket?.Abort();
        _disposeCts.Dispose();
        _sendLock.Dispose();
    }
}
