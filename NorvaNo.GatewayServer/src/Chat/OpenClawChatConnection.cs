/*
 * Keeps a chat-only gateway connection with operator read and write scopes and fans its event
 * frames out to per-turn subscriptions. OnEvent reads each frame's sessionKey, builds an
 * OpenClawChatEvent for chat frames or an OpenClawToolEvent for agent frames on the tool stream,
 * and writes it to the channel of every subscription whose key matches, ignoring case. Events that
 * arrive before a subscription exists are not kept for it, and disposing a subscription stops
 * delivery and completes its channel. Calls, state and RunAsync pass straight to the wrapped
 * connection.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using NorvaNo.GatewayServer.Configuration;
using NorvaNo.GatewayServer.OpenClaw.ControlPlane;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.Chat;

/// <summary>
/// The chat's own connection to the OpenClaw gateway (operator read and write scopes). It turns
/// the gateway's <c>chat</c> and tool (<c>agent</c>, stream "tool") event frames into
/// <see cref="OpenClawChatEvent"/> and <see cref="OpenClawToolEvent"/> and hands each to the
/// turns subscribed to its session key.
/// </summary>
public sealed class OpenClawChatConnection : IDisposable
{
    private static readonly string[] s_scopes = ["operator.read", "operator.write"];

    private readonly OpenClawGatewayConnection _connection;
    /// <summary>
    /// Used as a concurrent set of subscriptions with each one's session key as the value, so
    /// OnEvent can enumerate it while turns add or remove entries.
    /// </summary>
    private readonly ConcurrentDictionary<OpenClawChatTurnSubscription, string> _subscriptions = new();

    public OpenClawChatConnection(IOptions<GatewayOptions> options, ILogger<OpenClawChatConnection> logger)
    {
        _connection = new OpenClawGatewayConnection(options, logger, new OpenClawGatewayConnectionOptions
        {
            Scopes = s_scopes,
            HonorRetryAfter = true,
        });
        // The handler is attached here, so frames are routed for as long as the wrapped connection
        // runs.
        _connection.EventReceived += OnEvent;
    }

    public ControlPlaneConnectionState State => _connection.State;

    /// <summary>The gateway's per-frame limit from hello-ok; null before it stated one.</summary>
    public long? PolicyMaxPayload => _connection.PolicyMaxPayload;

    public event Action<ControlPlaneConnectionState>? StateChanged
    {
        add => _connection.StateChanged += value;
        remove => _connection.StateChanged -= value;
    }

    public Task RunAsync(CancellationToken ct) => _connection.RunAsync(ct);

    public Task<ControlPlaneResult<JsonElement>> CallAsync(string method, object? @params, CancellationToken ct)
        => _connection.CallAsync(method, @params, ct);

    /// <summary>Opens a channel of this session's chat and tool events, until disposed.</summary>
    public OpenClawChatTurnSubscription SubscribeToSession(string sessionKey)
    {
        var subscription = new OpenClawChatTurnSubscription(this);
        // Registered before it is returned, so frames arriving before the caller's first read wait
        // in the channel.
        _subscriptions[subscription] = sessionKey;
        return subscription;
    }

    /// <summary>True once connected, false when the timeout passed first.</summary>
    public async Task<bool> WaitForConnectedAsync(TimeSpan timeout, CancellationToken ct)
    {
        // RunContinuationsAsynchronously keeps the waiting caller from running inline on the
        // thread that raises StateChanged.
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnState(ControlPlaneConnectionState state)
        {
            if (state == ControlPlaneConnectionState.Connected)
            {
                connected.TrySetResult();
            }
        }

        // The handler is attached before State is checked, so a connect between the check and the
        // wait is not missed; a timeout gives false, while cancellation throws, and the handler is
        // removed either way.
        _connection.StateChanged += OnState;
        try
        {
            if (_connection.State == ControlPlaneConnectionState.Connected)
            {
                return true;
            }

            await connected.Task.WaitAsync(timeout, ct).ConfigureAwait(false);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
        finally
        {
            _connection.StateChanged -= OnState;
        }
    }

    private void OnEvent(string name, JsonElement payload)
    {
        // Frames that are not objects or have no string sessionKey are dropped.
        if (payload.ValueKind != JsonValueKind.Object || ReadString(payload, "sessionKey") is not { } sessionKey)
        {
            return;
        }

        // replace and isError are set only for JSON booleans and are otherwise null; args and
        // message are kept as raw elements when present, and frames of other kinds give null and
        // are dropped.
        object? evt = name switch
        {
            "chat" => new OpenClawChatEvent(
                ReadString(payload, "runId"),
                ReadString(payload, "state"),
                payload.TryGetProperty("message", out var message) ? message : default,
                ReadString(payload, "delta"),
                payload.TryGetProperty("replace", out var replace) && replace.ValueKind is JsonValueKind.True or JsonValueKind.False ? replace.GetBoolean() : null,
                ReadString(payload, "errorMessage")),
            "agent" when ReadString(payload, "stream") == "tool"
                && payload.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object => new OpenClawToolEvent(
                ReadString(payload, "runId"),
                ReadString(data, "phase"),
                ReadString(data, "name"),
                ReadString(data, "toolCallId"),
                data.TryGetProperty("args", out var args) ? args : null,
                ReadString(data, "status"),
                data.TryGetProperty("isError", out var isError) && isError.ValueKind is JsonValueKind.True or JsonValueKind.False ? isError.GetBoolean() : null),
            _ => null,
        };
        if (evt is null)
        {
            return;
        }

        foreach (var (subscription, key) in _subscriptions)
        {
            // Every subscription on the same key gets each event; TryWrite on a channel completed
            // by Dispose fails and the event is dropped for it.
            if (string.Equals(key, sessionKey, StringComparison.OrdinalIgnoreCase))
            {
                subscription.Writer.TryWrite(evt);
            }
        }
    }

    /// <summary>
    /// Does not check the element's kind; OnEvent only reads from payload and data after checking
    /// that they are objects.
    /// </summary>
    private static string? ReadString(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    public void Dispose() => _connection.Dispose();

    /// <summary>One turn's view of its session's events; disposing it stops the delivery.</summary>
    public sealed class OpenClawChatTurnSubscription : IDisposable
    {
        private readonly OpenClawChatConnection _owner;
        /// <summary>
        /// Unbounded, so writes from OnEvent never wait and events queue until the turn reads them.
        /// </summary>
        private readonly Channel<object> _channel = Channel.CreateUnbounded<object>();

        internal OpenClawChatTurnSubscription(OpenClawChatConnection owner) => _owner = owner;

        /// <summary><see cref="OpenClawChatEvent"/> and <see cref="OpenClawToolEvent"/> items.</summary>
        public ChannelReader<object> Events => _channel.Reader;

        internal ChannelWriter<object> Writer => _channel.Writer;

        /// <summary>
        /// Removal comes first so no new events are written, then completing the writer lets a
        /// reader drain what is buffered and see the end.
        /// </summary>
        public void Dispose()
        {
            _owner._subscriptions.TryRemove(this, out _);
            _channel.Writer.TryComplete();
        }
    }
}
