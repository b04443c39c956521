using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using NorvaNo.Contracts.Chat;
using NorvaNo.GatewayServer.Configuration;
using NorvaNo.GatewayServer.OpenClaw.ControlPlane;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.Chat;

public sealed class OpenClawWsChatClient : IAgentChatClient
{
    private const string NotRunningMessage =
        "OpenClaw is not currently running. Start OpenClaw or check the OpenClaw management page.";

    private const string ChatUnsupportedMessage =
        "OpenClaw's gateway did not advertise the chat.send method, so NorvaNo cannot chat over it. This usually means an incompatible OpenClaw version - check the OpenClaw management page.";

    private const string ConnectionLostMessage =
        "The connection to OpenClaw was lost mid-reply and could not be recovered. The reply may be incomplete.";

    /// <summary>Per-message payload limit (25 MB) used when the gateway does not advertise its own.</summary>
    private const long DefaultMaxPayloadBytes = 25 * 1024 * 1024;

    /// <summary>Allowance for the message text and surrounding envelope fields around the base64 attachment payload.</summary>
    private const int PayloadEnvelopeSlackBytes = 4 * 1024;

    private readonly OpenClawChatConnection _connection;
    private readonly OpenClawSessionBinder _sessionBinder;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IOptions<GatewayOptions> _options;
    private readonly ChatDiagnosticsService _diagnostics;
    private readonly ILogger<OpenClawWsChatClient> _logger;
    private readonly TimeSpan _connectedWaitTimeout;
    private readonly TimeSpan _reconnectWaitTimeout;
    private readonly TimeSpan _eventPollSlice;

    public OpenClawWsChatClient(
        OpenClawChatConnection connection,
        OpenClawSessionBinder sessionBinder,
        IServiceScopeFactory scopeFactory,
        IOptions<GatewayOptions> options,
        ChatDiagnosticsService diagnostics,
        ILogger<OpenClawWsChatClient> logger)
        : this(
            connection,
            sessionBinder,
            scopeFactory,
            options,
            diagnostics,
            logger,
            TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(30),
            TimeSpan.FromMilliseconds(200))
    {
    }

    /// <summary>Constructor with explicit timing values, for tests.</summary>
    internal OpenClawWsChatClient(
        OpenClawChatConnection connection,
        OpenClawSessionBinder sessionBinder,
        IServiceScopeFactory scopeFactory,
        IOptions<GatewayOptions> options,
        ChatDiagnosticsService diagnostics,
        ILogger<OpenClawWsChatClient> logger,
        TimeSpan connectedWaitTimeout,
        TimeSpan reconnectWaitTimeout,
        TimeSpan eventPollSlice)
    {
        _connection = connection;
        _sessionBinder = sessionBinder;
        _scopeFactory = scopeFactory;
        _options = options;
        _diagnostics = diagnostics;
        _logger = logger;
        _connectedWaitTimeout = connectedWaitTimeout;
        _reconnectWaitTimeout = reconnectWaitTimeout;
        _eventPollSlice = eventPollSlice;
    }

    public async IAsyncEnumerable<ChatStreamEvent> StreamResponseAsync(
        IReadOnlyList<ChatMessage> history,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var userMessage = ResolveLatestUserMessage(history);
        var overrides = await GetOverridesAsync(userMessage.SessionId, cancellationToken).ConfigureAwait(false);
        if (!await _connection.WaitForConnectedAsync(_connectedWaitTimeout, cancellationToken).ConfigureAwait(false))
        {
            yield return new ChatStreamEvent { Type = "error", Error = NotRunningMessage };
            yield break;
        }

        var text = userMessage.Content?.Trim() ?? "";
        var (attachments, sizeError) = await BuildAttachmentsAsync(userMessage, cancellationToken).ConfigureAwait(false);
        if (sizeError is not null)
        {
            yield return sizeError;
            yield break;
        }

        // An empty message with no usable attachments is replaced by a default prompt so chat.send
        // always has text; attachments that all failed to read also end up here.
        if (text.Length == 0 && attachments.Count == 0)
        {
            _logger.LogWarning("[Chat] User message is empty - providing default prompt");
            text = "Hello";
        }

        // The canonical session key is resolved before the subscription is opened, so the subscription
        // filters on the key the assistant will actually reply under.
        var bind = await _sessionBinder.TryBindAsync(userMessage.SessionId, cancellationToken).ConfigureAwait(false);
        // When binding fails, the NorvaNo session id itself is used as the key; a later
        // session-init conflict can still move the turn onto the canonical key.
        var sessionKey = bind.Success ? bind.SessionKey! : userMessage.SessionId;

        // The subscription is opened before sessions.messages.subscribe and before chat.send, so
        // no early frame arrives before there is a channel to hold it.
        using var subscription = _connection.SubscribeToSession(sessionKey);
        await TrySubscribeSessionMessagesAsync(sessionKey, cancellationToken).ConfigureAwait(false);

        using var turn = new Turn(this, subscription, sessionKey, userMessage.SessionId,
            text, attachments, overrides?.Thinking, MapFastMode(overrides?.Speed));
        while (true)
        {
            TurnStep step;
            try
            {
                step = await turn.NextAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The browser hung up. Ask OpenClaw to stop the run rather than let it finish unseen.
                if (turn.RunId is { } runId)
                {
                    await TryAbortAsync(turn.SessionKey, runId).ConfigureAwait(false);
                }

                throw;
            }

            foreach (var evt in step.Events)
            {
                yield return evt;
            }

            if (step.Finished)
            {
                yield break;
            }
        }
    }

    private ChatMessage ResolveLatestUserMessage(IReadOnlyList<ChatMessage> history)
    {
        var userMessage = history.LastOrDefault(m => m.Role == ChatMessageRole.User);
        if (userMessage is not null)
        {
            return userMessage;
        }

        _logger.LogWarning("[Chat] No user message found in history");

        // With no user message, the last message of any role is used, and with an empty history a
        // blank user message keeps the rest of the flow working.
        return history.LastOrDefault() ?? new ChatMessage
        {
            MessageId = "",
            SessionId = history.FirstOrDefault()?.SessionId ?? "",
            Role = ChatMessageRole.User,
            Content = ""
        };
    }

    private async Task<ChatSessionOverrides?> GetOverridesAsync(string sessionId, CancellationToken ct)
    {
        // No session id means no stored overrides; thinking and fastMode are then sent as null.
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return null;
        }

        // A scope is created per call because the chat session service is resolved from the scoped
        // provider, while this client does not hold a scope of its own.
        using var scope = _scopeFactory.CreateScope();
        var chatSessions = scope.ServiceProvider.GetRequiredService<IChatSessionService>();
        return await chatSessions.GetChatOverridesAsync(sessionId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// NorvaNo's stored Fast mode setting as chat.send's `fastMode` value: "fast"/"standard" become
    /// booleans and "auto" passes through. Anything else means no explicit choice and sends null.
    /// </summary>
    internal static object? MapFastMode(string? stored) => stored switch
    {
        "fast" => true,
        "standard" => false,
        "auto" => "auto",
        _ => null
    };

    /// <summary>
    /// Turns NorvaNo file attachments into chat.send `attachments` payloads. An attachment is sent as an
    /// "image" when its content type starts with "image/", otherwise as a "file". An attachment that alone
    /// exceeds the per-message limit, or a message whose attachments together exceed it, yields an error
    /// event instead and nothing is sent. Unreadable attachments are logged and skipped.
    /// </summary>
    private async Task<(List<object> Attachments, ChatStreamEvent? SizeError)> BuildAttachmentsAsync(
        ChatMessage message, CancellationToken ct)
    {
        var attachments = new List<object>();
        var maxPayload = _connection.PolicyMaxPayload ?? DefaultMaxPayloadBytes;
        var maxPayloadMb = maxPayload / (1024.0 * 1024.0);
        // Running total of the whole chat.send envelope: message text + envelope slack + base64 of every
        // attachment read so far. A file that fits on its own can still blow the budget when several land in
        // the same send.
        long requestSize = (message.Content?.Length ?? 0) + PayloadEnvelopeSlackBytes;
        var offloadedReferences = new List<string>();

        foreach (var attachment in message.Attachments)
        {
            byte[] bytes;
            try
            {
                var fullPath = Path.Combine(_options.Value.DataDirectory, attachment.StoragePath);
                bytes = await File.ReadAllBytesAsync(fullPath, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read attachment {FileId}", attachment.FileId);
                continue;
            }

            var content = Convert.ToBase64String(bytes);
            // The running total grows even for files that fail their own check, but those already
            // end the send through offloadedReferences, so the order of the two later checks
            // matters.
            requestSize += content.Length;

            // The per-file check uses base64 length plus slack. With the 25 MB default (26,214,400
            // bytes), an 18 MB file encodes to 25,165,824 chars, and adding 4,096 slack still
            // fits; a 19 MB file does not.
            var exceedsPayloadLimit = content.Length + PayloadEnvelopeSlackBytes > maxPayload;

            if (exceedsPayloadLimit)
            {
                // The message shows the stored file size, not the larger base64 size that was
                // actually compared.
                offloadedReferences.Add($"'{attachment.FileName}' ({attachment.SizeBytes / (1024.0 * 1024.0):0.0} MB)");
                continue;
            }

            var isImage = attachment.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
            if (isImage)
            {
                attachments.Add(new
                {
                    type = "image",
                    mimeType = attachment.ContentType,
                    fileName = attachment.FileName,
                    content
                });
            }
            else
            {
                attachments.Add(new
                {
                    type = "file",
                    mimeType = attachment.ContentType,
                    fileName = attachment.FileName,
                    content
                });
            }
        }

        // Oversized single files are reported before the combined total, since naming the files is
        // more useful than a generic total error.
        if (offloadedReferences.Count > 0)
        {
            return (attachments, new ChatStreamEvent
            {
                Type = "error",
                Error = $"Attachment{(offloadedReferences.Count == 1 ? "" : "s")} " +
                        $"{string.Join(", ", offloadedReferences)} " +
                        $"exceed{(offloadedReferences.Count == 1 ? "s" : "")} OpenClaw's {maxPayloadMb:0} MB per-message limit. " +
                        $"Remove or shrink the attachment and try again - the message was not sent."
            });
        }

        // Each attachment passed its own size check, but together they can still push the envelope past the
        // gateway's limit and get the whole frame rejected; surface that before sending.
        if (requestSize > maxPayload)
        {
            return (attachments, new ChatStreamEvent
            {
                Type = "error",
                Error = $"The message and its {message.Attachments.Count} attachments together exceed " +
                        $"OpenClaw's {maxPayloadMb:0} MB per-message limit. Send fewer attachments at once - the message was not sent."
            });
        }

        return (attachments, null);
    }

    /// <summary>
    /// Asks OpenClaw to stream this session's transcript messages on the connection. A refusal is only
    /// logged at debug level.
    /// </summary>
    private async Task TrySubscribeSessionMessagesAsync(string sessionKey, CancellationToken ct)
    {
        var subscribe = await _connection.CallAsync("sessions.messages.subscribe",
            new { key = sessionKey }, ct).ConfigureAwait(false);
        if (!subscribe.Success)
        {
            _logger.LogDebug("sessions.messages.subscribe for '{SessionKey}' was not accepted: {Error}",
                sessionKey, subscribe.ErrorMessage);
        }
    }

    /// <summary>
    /// Best-effort chat.abort when the browser hung up mid-turn, so the run stops instead of finishing unseen.
    /// The call is bounded to three seconds and any failure is logged and swallowed.
    /// </summary>
    private async Task TryAbortAsync(string sessionKey, string runId)
    {
        try
        {
            // The abort uses its own three-second token because the request token is already
            // cancelled at this point.
            using var abortCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            var abort = await _connection.CallAsync("chat.abort",
                new { sessionKey, runId }, abortCts.Token).ConfigureAwait(false);
            if (!abort.Success)
            {
                _logger.LogDebug("chat.abort for '{SessionKey}' was not accepted: {Error}",
                    sessionKey, abort.ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "chat.abort for '{SessionKey}' failed.", sessionKey);
        }
    }

    private ChatStreamEvent DiagnosticError(string? rawError)
    {
        var diagnosis = _diagnostics.Diagnose(rawError);
        return new ChatStreamEvent
        {
            Type = "error",
            Error = $"{diagnosis.Message} {diagnosis.Suggestion}",
            NavigateToSettings = diagnosis.NavigateToSettings ? true : (bool?)null,
            ProviderApiKeyUrl = diagnosis.ProviderApiKeyUrl,
            ProviderBillingUrl = diagnosis.ProviderBillingUrl,
            DiagnosticDetail = diagnosis.Detail
        };
    }

    private static ChatStreamEvent ImageUndisplayableEvent()
    {
        return new ChatStreamEvent
        {
            Type = "text_delta",
            TextDelta = "OpenClaw generated an image, but it couldn't be displayed."
        };
    }

    /// <summary>One batch of events produced by a turn, and whether the turn has finished.</summary>
    private readonly record struct TurnStep(IReadOnlyList<ChatStreamEvent> Events, bool Finished)
    {
        public static TurnStep Continue(IReadOnlyList<ChatStreamEvent> events) => new(events, false);

        public static TurnStep Done(IReadOnlyList<ChatStreamEvent> events) => new(events, true);
    }

    private sealed class Turn : IDisposable
    {
        private readonly OpenClawWsChatClient _client;
        private readonly string _norvaNoSessionId;
        private readonly string _messageText;
        private readonly List<object> _attachments;
        private readonly string _idempotencyKey = Guid.NewGuid().ToString("N");
        private readonly long _turnStartedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        private OpenClawChatConnection.OpenClawChatTurnSubscription _subscription;

        // Rebinding swaps this for a subscription this Turn owns; only those are disposable.
        private bool _ownsSubscription;
        private readonly string? _thinking;
        private readonly object? _fastMode;

        private readonly Action<ControlPlaneConnectionState> _onStateChanged;

        /// <summary>
        /// These flags are ints written with Interlocked because the state handler runs on the
        /// connection's thread while NextAsync reads them on the enumeration's thread.
        /// </summary>
        private int _disconnectObserved;
        private int _reconnectingPending;
        private int _reconnectedPending;
        /// <summary>
        /// _sawDisconnect is never cleared, so every later Connected state after the first drop
        /// raises a "reconnected" notice.
        /// </summary>
        private int _sawDisconnect;

        private Task<ControlPlaneResult<JsonElement>>? _sendTask;
        private bool _sendDispatched;
        private bool _ackReceived;
        private bool _reconnectRetryUsed;
        private bool _conflictRetryUsed;

        private string _emittedText = "";
        private string? _canonicalText;
        private readonly HashSet<string> _emittedImageHashes = new(StringComparer.Ordinal);
        private bool _hasContent;

        // OpenClaw can stream a run's tool frames before the Turn knows which runId it is bound to. Those
        // frames are buffered here until the chat.send ack or the first chat frame supplies a runId, then
        // anything that matches is replayed and the rest is discarded. Capped so a stream that never binds a
        // run cannot grow this without bound - the oldest entries are dropped first.
        private const int PreAckToolEventBufferCap = 64;

        private readonly List<OpenClawToolEvent> _preAckToolEvents = new();

        public Turn(
            OpenClawWsChatClient client,
            OpenClawChatConnection.OpenClawChatTurnSubscription subscription,
            string sessionKey,
            string norvaNoSessionId,
            string messageText,
            List<object> attachments,
            string? thinking = null,
            object? fastMode = null)
        {
            _client = client;
            _subscription = subscription;
            SessionKey = sessionKey;
            _norvaNoSessionId = norvaNoSessionId;
            _messageText = messageText;
            _attachments = attachments;
            _thinking = thinking;
            _fastMode = fastMode;

            _onStateChanged = state =>
            {
                if (state == ControlPlaneConnectionState.Disconnected)
                {
                    Interlocked.Exchange(ref _disconnectObserved, 1);
                    Interlocked.Exchange(ref _sawDisconnect, 1);
                    Interlocked.Exchange(ref _reconnectingPending, 1);
                }
                else if (state == ControlPlaneConnectionState.Connected
                         && Volatile.Read(ref _sawDisconnect) == 1)
                {
                    Interlocked.Exchange(ref _reconnectedPending, 1);
                }
            };
            _client._connection.StateChanged += _onStateChanged;
        }

        public void Dispose()
        {
            // Unsubscribing from StateChanged matters because the connection outlives the turn and
            // would otherwise keep this Turn reachable.
            _client._connection.StateChanged -= _onStateChanged;
            if (_ownsSubscription)
            {
                _subscription.Dispose();
            }
        }

        public string? RunId { get; private set; }

        /// <summary>The session key the turn is actually subscribed to. May differ from the key passed to the
        /// constructor after a canonical-key rebind.</summary>
        public string SessionKey { get; private set; }

        public async Task<TurnStep> NextAsync(CancellationToken ct)
        {
            // Dispatch chat.send from the same enumeration the browser is waiting on, so an abandoned caller
            // abandons the send too instead of leaving a muted turn running.
            if (!_sendDispatched)
            {
                _sendDispatched = true;
                // The send runs in the background while the loop keeps draining events; its result
                // is only inspected once the task has completed.
                _sendTask = SendAsync(ct);
            }

            while (true)
            {
                ct.ThrowIfCancellationRequested();

                if (TakePendingConnectionNotice() is { } notice)
                {
                    return TurnStep.Continue([notice]);
                }

                // Translate whatever already arrived before reacting to the send result: once OpenClaw owns the
                // turn its events are authoritative, and a send timeout must not discard them.
                var drained = DrainAvailableEvents(out var terminal);
                if (drained.Count > 0 || terminal)
                {
                    return terminal ? TurnStep.Done(drained) : TurnStep.Continue(drained);
                }

                if (_sendTask is { IsCompleted: true })
                {
                    var result = await _sendTask.ConfigureAwait(false);
                    _sendTask = null;

                    if (await ProcessSendResultAsync(result, ct).ConfigureAwait(false) is { } sendStep)
                    {
                        return sendStep;
                    }

                    continue;
                }

                // The connection state event can fire while nobody is awaiting (the drain between two
                // deltas), so the flag alone is not trusted - the state is rechecked as well.
                if (Volatile.Read(ref _disconnectObserved) == 1
                    || _client._connection.State == ControlPlaneConnectionState.Disconnected)
                {
                    if (await ReconnectAndReconcileAsync(ct).ConfigureAwait(false) is { } reconcileStep)
                    {
                        return reconcileStep;
                    }

                    continue;
                }

                if (await WaitForEventsAsync(ct).ConfigureAwait(false))
                {
                    break;
                }
            }

            _client._logger.LogWarning(
                "Chat event subscription for '{SessionKey}' ended before a terminal event.",
                SessionKey);
            return TurnStep.Done([]);
        }

        private ChatStreamEvent? TakePendingConnectionNotice()
        {
            // "reconnecting" is reported before "reconnected", one per step, so both notices reach
            // the browser in order even when both flags are set together.
            if (Interlocked.Exchange(ref _reconnectingPending, 0) == 1)
            {
                return new ChatStreamEvent { Type = "status", Status = "reconnecting" };
            }

            if (Interlocked.Exchange(ref _reconnectedPending, 0) == 1)
            {
                return new ChatStreamEvent { Type = "status", Status = "reconnected" };
            }

            return null;
        }

        private Task<ControlPlaneResult<JsonElement>> SendAsync(CancellationToken ct)
        {
            return _client._connection.CallAsync("chat.send",
                new
                {
                    sessionKey = SessionKey,
                    message = _messageText,
                    deliver = false,
                    idempotencyKey = _idempotencyKey,
                    attachments = _attachments.Count > 0 ? _attachments : null,
                    thinking = _thinking,
                    fastMode = _fastMode
                }, ct);
        }

        /// <summary>
        /// Waits up to one poll slice for events. Returns true only when the subscription channel has completed;
        /// false when events are available or the poll slice elapsed.
        /// </summary>
        private async Task<bool> WaitForEventsAsync(CancellationToken ct)
        {
            // A linked source with a short timeout turns the wait into a poll, so send completion
            // and connection state are rechecked at least every poll slice (200 ms by default).
            var pollCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            pollCts.CancelAfter(_client._eventPollSlice);
            try
            {
                bool available;
                try
                {
                    available = await _subscription.Events.WaitToReadAsync(pollCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Poll timer fired: loop and re-check send/connection state.
                    return false;
                }

                // WaitToReadAsync returns false only when the channel is completed and empty,
                // which ends the turn without a terminal event.
                return !available;
            }
            finally
            {
                pollCts.Dispose();
            }
        }

        private List<ChatStreamEvent> DrainAvailableEvents(out bool terminal)
        {
            terminal = false;
            var events = new List<ChatStreamEvent>();
            // Draining stops at the first terminal event; anything queued after it is left unread.
            while (!terminal && _subscription.Events.TryRead(out var evt))
            {
                switch (evt)
                {
                    case OpenClawChatEvent chat:
                        TranslateEvent(chat, events, ref terminal);
                        break;
                    case OpenClawToolEvent tool:
                        TranslateToolEvent(tool, events);
                        break;
                }
            }

            return events;
        }

        /// <summary>
        /// Tool progress frames are claimed/dropped by the same ownership the chat frames use: once the Turn
        /// knows its own runId (from the chat.send ack or a chat frame), anything for a different run is
        /// ignored. Before that, frames are buffered.
        /// </summary>
        private void TranslateToolEvent(OpenClawToolEvent evt, List<ChatStreamEvent> events)
        {
            // A frame with no runId at all cannot be claimed or refused against any run, so passing it through
            // would smear an unowned chip into every turn of this session.
            if (string.IsNullOrEmpty(evt.RunId))
            {
                return;
            }

            if (RunId is null)
            {
                // RemoveAt(0) shifts the list, which stays cheap because the cap is small.
                if (_preAckToolEvents.Count >= PreAckToolEventBufferCap)
                {
                    // Oldest-first eviction under cap pressure - see PreAckToolEventBufferCap.
                    _preAckToolEvents.RemoveAt(0);
                }

                _preAckToolEvents.Add(evt);
                return;
            }

            if (!string.Equals(RunId, evt.RunId, StringComparison.Ordinal))
            {
                return;
            }

            events.Add(ToToolActivity(evt));
        }

        /// <summary>
        /// Replays buffered tool frames once this Turn is bound to a runId. Frames whose runId does not match
        /// that run are dropped, and the buffer is cleared either way.
        /// </summary>
        private void FlushBufferedToolEvents(List<ChatStreamEvent> events)
        {
            if (_preAckToolEvents.Count == 0)
            {
                return;
            }

            // Flushing before a runId is known still clears the buffer, so buffered frames are
            // never replayed later.
            if (RunId is not null)
            {
                foreach (var buffered in _preAckToolEvents)
                {
                    if (string.Equals(RunId, buffered.RunId, StringComparison.Ordinal))
                    {
                        events.Add(ToToolActivity(buffered));
                    }
                }
            }

            _preAckToolEvents.Clear();
        }

        private static ChatStreamEvent ToToolActivity(OpenClawToolEvent evt)
        {
            return new ChatStreamEvent
            {
                Type = "tool_activity",
                ToolActivity = new ChatToolActivity
                {
                    Phase = evt.Phase ?? "start",
                    ToolName = evt.ToolName ?? "tool",
                    ToolCallId = evt.ToolCallId,
                    // Only a start frame (or one without a phase) gets an argument summary.
                    ArgsSummary = evt.Phase is null or "start" ? ToolArgsSummarizer.Summarize(evt.RawArgs) : null,
                    Status = evt.Status,
                    IsError = evt.IsError
                }
            };
        }

        private void TranslateEvent(OpenClawChatEvent evt, List<ChatStreamEvent> events, ref bool terminal)
        {
            // The first chat frame carrying a runId binds the turn to that run when the ack has
            // not done so yet; frames for any other run are ignored from then on.
            if (!string.IsNullOrEmpty(evt.RunId))
            {
                if (RunId is null)
                {
                    RunId = evt.RunId;
                    // Binding releases the buffered tool frames in the same batch, so tool chips
                    // appear before the text that follows them.
                    FlushBufferedToolEvents(events);
                }
                else if (!string.Equals(RunId, evt.RunId, StringComparison.Ordinal))
                {
                    return;
                }
            }

            switch (evt.State)
            {
                case "delta":
                    ApplyDelta(evt);
                    EmitTextProgress(events);
                    break;
                case "final":
                    FlushFinalMessage(evt.Message, events);
                    // A final frame that produced no text or image yields a diagnostic error, so
                    // the user never sees a silent empty reply.
                    if (!_hasContent)
                    {
                        events.Add(_client.DiagnosticError(null));
                    }
                    terminal = true;
                    break;
                case "aborted":
                    FlushFinalMessage(evt.Message, events);
                    terminal = true;
                    break;
                case "error":
                    events.Add(_client.DiagnosticError(evt.ErrorMessage));
                    terminal = true;
                    break;
            }
        }

        private void ApplyDelta(OpenClawChatEvent evt)
        {
            var messageText = evt.Message.ValueKind == JsonValueKind.Object
                ? OpenClawMessageContent.ExtractText(evt.Message)
                : null;

            if (evt.DeltaText is not null)
            {
                // A replace delta resets the text wholesale; EmitTextProgress then sends either
                // the new suffix or a full replacement, depending on whether it still extends what
                // was shown.
                if (evt.Replace == true)
                {
                    _canonicalText = evt.DeltaText;
                    return;
                }

                // The first delta seeds from the full message text when present, since it covers
                // everything streamed so far, not only this fragment.
                if (_canonicalText is null)
                {
                    _canonicalText = messageText ?? evt.DeltaText;
                    return;
                }

                // For example, with "Hel" held, delta "lo" and message "Hello" the append is kept;
                // with message "Help" the message text wins.
                if (messageText is not null
                    && !string.Equals(_canonicalText + evt.DeltaText, messageText, StringComparison.Ordinal))
                {
                    // The delta does not extend the text to the full message, so believe the message.
                    _canonicalText = messageText;
                    return;
                }

                _canonicalText += evt.DeltaText;
            }
            else if (messageText is not null)
            {
                _canonicalText = messageText;
            }
        }

        private void EmitTextProgress(List<ChatStreamEvent> events)
        {
            if (_canonicalText is null || string.Equals(_canonicalText, _emittedText, StringComparison.Ordinal))
            {
                return;
            }

            // When the new text extends what was already shown, only the suffix is sent; for
            // example "Hel" then "Hello" sends "lo".
            if (_canonicalText.StartsWith(_emittedText, StringComparison.Ordinal))
            {
                var delta = _canonicalText[_emittedText.Length..];
                if (delta.Length > 0)
                {
                    events.Add(new ChatStreamEvent { Type = "text_delta", TextDelta = delta });
                    _hasContent = true;
                }
            }
            else
            {
                // Otherwise the whole text is resent with Replace set, because the earlier output
                // cannot be extended into the new text.
                events.Add(new ChatStreamEvent { Type = "text_delta", TextDelta = _canonicalText, Replace = true });
                // A replacement with empty text does not clear content the user has already seen.
                _hasContent = _canonicalText.Length > 0 || _hasContent;
            }

            _emittedText = _canonicalText;
        }

        private void FlushFinalMessage(JsonElement message, List<ChatStreamEvent> events)
        {
            if (message.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            var text = OpenClawMessageContent.ExtractText(message);
            if (!string.IsNullOrEmpty(text))
            {
                _canonicalText = text;
                EmitTextProgress(events);
            }

            foreach (var extraction in OpenClawMessageContent.ExtractImages(message))
            {
                // An image that could not be extracted still counts as content, so the turn does
                // not also end with the empty-reply diagnostic.
                if (extraction.Image is null)
                {
                    events.Add(OpenClawWsChatClient.ImageUndisplayableEvent());
                    _hasContent = true;
                    continue;
                }

                // Images are deduplicated by the hex SHA-256 of their bytes, so an image that
                // arrives in both the final frame and a history reconcile is emitted only once.
                var rawJson = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(extraction.Image.Data));
                if (_emittedImageHashes.Add(rawJson))
                {
                    events.Add(new ChatStreamEvent
                    {
                        Type = "image_generated",
                        GeneratedImage = extraction.Image
                    });
                    _hasContent = true;
                }
            }
        }

        private async Task<TurnStep?> ProcessSendResultAsync(ControlPlaneResult<JsonElement> result, CancellationToken ct)
        {
            if (result.Success)
            {
                var (runId, status) = ParseAck(result.Value);
                _ackReceived = true;
                var events = new List<ChatStreamEvent>();
                if (RunId is null && !string.IsNullOrEmpty(runId))
                {
                    RunId = runId;
                    FlushBufferedToolEvents(events);
                }

                switch (status)
                {
                    case "error" or "timeout":
                        return TurnStep.Done([ _client.DiagnosticError($"OpenClaw did not accept the chat message (status: {status}).") ]);
                    case "ok":
                        // An "ok" ack means the run already finished, so its reply is read from
                        // chat.history rather than waited for; when nothing matches, the turn
                        // still ends.
                        return await ReconcileFromHistoryAsync(requireMatch: false, ct).ConfigureAwait(false);
                    default:
                        // Any other status (including the "started" default from ParseAck) keeps
                        // the turn open and waits for chat frames; buffered tool frames released
                        // by the new runId are returned straight away.
                        return events.Count > 0 ? TurnStep.Continue(events) : null;
                }
            }

            switch (result.ErrorCode)
            {
                case ControlPlaneErrorCode.Unavailable:
                    return await ReconnectAndReconcileAsync(ct).ConfigureAwait(false);
                // An ack timeout is treated as success once a runId is bound or content has
                // already been emitted, because the run is evidently alive; without that the turn
                // would end with an error over a reply that is still arriving.
                case ControlPlaneErrorCode.Timeout when RunId is not null || _hasContent:
                    _client._logger.LogWarning(
                        "chat.send ack timed out but run {RunId} is streaming; continuing.", RunId);
                    // Marking the ack as received keeps a later reconnect from resending chat.send
                    // and starting a second run.
                    _ackReceived = true;
                    return null;
            }

            // The session-init conflict retry is allowed only once per turn, and only when the
            // binder supplies a different canonical key; otherwise the error is shown.
            if (!_conflictRetryUsed && IsSessionInitConflict(result.ErrorMessage))
            {
                _conflictRetryUsed = true;
                if (await TryRebindToCanonicalAsync(ct).ConfigureAwait(false))
                {
                    // The resend reuses the same idempotency key and now targets the rebound
                    // SessionKey.
                    _sendTask = SendAsync(ct);
                    return null;
                }
            }

            return TurnStep.Done([ _client.DiagnosticError(result.ErrorMessage) ]);
        }

        /// <summary>
        /// Recognizes OpenClaw's session-initialization conflict answer to chat.send, after which one retry under
        /// the canonical key is attempted.
        /// </summary>
        private static bool IsSessionInitConflict(string? errorMessage)
            => errorMessage?.Contains("initialization conflicted", StringComparison.OrdinalIgnoreCase) == true;

        /// <summary>
        /// Re-resolves the canonical session key for the NorvaNo id and moves the subscription to it.
        /// Returns false when the binder has no different key.
        /// </summary>
        private async Task<bool> TryRebindToCanonicalAsync(CancellationToken ct)
        {
            var canonicalKey = await _client._sessionBinder.RebindToCanonicalAsync(_norvaNoSessionId, ct).ConfigureAwait(false);
            if (canonicalKey is null || string.Equals(canonicalKey, SessionKey, StringComparison.Ordinal))
            {
                return false;
            }

            _client._logger.LogWarning(
                "chat.send for '{SessionKey}' hit a session-initialization conflict; rebound to the canonical key '{CanonicalKey}' and retrying once.",
                SessionKey, canonicalKey);

            // The new subscription is opened before the old one is disposed, so no frame for the
            // canonical key falls into a gap between them.
            var replayedSubscription = _client._connection.SubscribeToSession(canonicalKey);
            _subscription.Dispose();
            _subscription = replayedSubscription;
            // From here on Dispose releases the subscription, because this Turn created it; the
            // constructor-supplied one is not disposed by Dispose.
            _ownsSubscription = true;
            SessionKey = canonicalKey;
            await _client.TrySubscribeSessionMessagesAsync(canonicalKey, ct).ConfigureAwait(false);
            return true;
        }

        private static (string? RunId, string Status) ParseAck(JsonElement payload)
        {
            // A missing or non-object ack is read as "started", so the turn waits for chat frames
            // rather than failing.
            if (payload.ValueKind != JsonValueKind.Object)
            {
                return (null, "started");
            }

            var runId = payload.TryGetProperty("runId", out var rid) && rid.ValueKind == JsonValueKind.String
                ? rid.GetString()
                : null;
            var status = payload.TryGetProperty("status", out var st) && st.ValueKind == JsonValueKind.String
                ? st.GetString() ?? "started"
                : "started";
            return (runId, status);
        }

        private async Task<TurnStep?> ReconnectAndReconcileAsync(CancellationToken ct)
        {
            // The flag is cleared first so the loop does not re-enter recovery for the same
            // disconnect on the next pass.
            Interlocked.Exchange(ref _disconnectObserved, 0);

            // Only one reconnect recovery is allowed per turn; a second drop ends the turn with
            // ConnectionLostMessage.
            if (_reconnectRetryUsed)
            {
                return TurnStep.Done([
                    new ChatStreamEvent { Type = "error", Error = ConnectionLostMessage }
                ]);
            }

            _reconnectRetryUsed = true;
            _client._logger.LogWarning(
                "OpenClaw chat connection dropped mid-turn for '{SessionKey}'; attempting one recovery.",
                SessionKey);

            var reconnected = await _client._connection.WaitForConnectedAsync(_client._reconnectWaitTimeout, ct)
                .ConfigureAwait(false);
            if (!reconnected)
            {
                return TurnStep.Done([
                    new ChatStreamEvent { Type = "error", Error = ConnectionLostMessage }
                ]);
            }

            await _client.TrySubscribeSessionMessagesAsync(SessionKey, ct).ConfigureAwait(false);

            // Before an ack, OpenClaw may not have the message yet, so it is resent with the same
            // idempotency key; after an ack, the reply is recovered from history instead of
            // sending again.
            if (!_ackReceived)
            {
                _sendTask = SendAsync(ct);
                return null;
            }

            // With requireMatch true, a missing assistant row returns null so the loop keeps
            // waiting on live events instead of ending the turn.
            return await ReconcileFromHistoryAsync(requireMatch: true, ct).ConfigureAwait(false);
        }

        private async Task<TurnStep?> ReconcileFromHistoryAsync(bool requireMatch, CancellationToken ct)
        {
            var history = await _client._connection.CallAsync("chat.history",
                new { sessionKey = SessionKey, limit = 50 }, ct).ConfigureAwait(false);

            var events = new List<ChatStreamEvent>();
            if (history.Success && TryFindTurnAssistantMessage(history.Value, out var message))
            {
                FlushFinalMessage(message, events);
                return TurnStep.Done(events);
            }

            if (requireMatch)
            {
                if (!history.Success)
                {
                    _client._logger.LogWarning(
                        "chat.history reconcile for '{SessionKey}' failed: {Error}", SessionKey, history.ErrorMessage);
                }

                return null;
            }

            // The diagnostic error is added only when nothing was emitted, so a partially streamed
            // reply is kept without an error after it.
            if (!_hasContent)
            {
                events.Add(_client.DiagnosticError(null));
            }

            return TurnStep.Done(events);
        }

        private bool TryFindTurnAssistantMessage(JsonElement payload, out JsonElement message)
        {
            message = default;

            JsonElement rows;
            if (payload.ValueKind == JsonValueKind.Array)
            {
                rows = payload;
            }
            else if (payload.ValueKind == JsonValueKind.Object
                     && payload.TryGetProperty("messages", out var messages)
                     && messages.ValueKind == JsonValueKind.Array)
            {
                rows = messages;
            }
            else
            {
                return false;
            }

            // The limit of 50 in the history call bounds how far back a reply can be found; an
            // older reply of this turn would not be matched.
            var found = false;
            foreach (var row in rows.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object
                    || !row.TryGetProperty("role", out var role)
                    || role.ValueKind != JsonValueKind.String
                    || !string.Equals(role.GetString(), "assistant", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A row from before this turn started is another run's reply. Rows without a usable timestamp
                // are accepted rather than dropped: identification then rests on the session key this
                // connection is already subscribed to.
                if (TryReadTimestampMs(row, out var timestampMs) && timestampMs < _turnStartedAtUnixMs)
                {
                    continue;
                }

                message = row;
                found = true;
            }

            return found;
        }

        /// <summary>
        /// Epoch milliseconds of a transcript row, read only from its own numeric "timestamp" field.
        /// </summary>
        private static bool TryReadTimestampMs(JsonElement row, out long timestampMs)
        {
            // Only an integral "timestamp" number is accepted; a fractional or string value counts
            // as no timestamp and the row is kept.
            timestampMs = 0;

            return row.TryGetProperty("timestamp", out var ts)
                && ts.ValueKind == JsonValueKind.Number
                && ts.TryGetInt64(out timestampMs);
        }
    }
}
