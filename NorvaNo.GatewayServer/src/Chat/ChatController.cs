using System.Text.Json;
using System.Text.Json.Serialization;
using NorvaNo.Contracts.Approvals;
using NorvaNo.Contracts.Chat;
using NorvaNo.Contracts.Origin;
using NorvaNo.Contracts.Tools;
using System.IO;
using NorvaNo.GatewayServer.Cost;
using NorvaNo.GatewayServer.OpenClaw;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using NorvaNo.GatewayServer.Approvals;
using NorvaNo.GatewayServer.Audit;
using NorvaNo.GatewayServer.Configuration;
using NorvaNo.GatewayServer.Decisioning;
using NorvaNo.GatewayServer.Status;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.Chat;

/// <summary>
/// API controller for chat sessions, message streaming, and action submission.
/// Provides endpoints for creating/managing chat sessions, sending messages
/// with SSE streaming responses, and submitting proposed actions through
/// the full security pipeline.
/// </summary>
[ApiController]
[Route("api/chat")]
[Authorize(Policy = "AdminOrLocalSession")]
public sealed class ChatController : ControllerBase
{
    /// <summary>
    /// Camel-case names and enum values written as strings. Every SSE frame goes through these
    /// options, including proposed actions forwarded from the broadcaster, so all events keep one
    /// wire format.
    /// </summary>
    private static readonly JsonSerializerOptions JsonSerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly IChatSessionService _sessionService;
    private readonly IAgentChatClientResolver _chatClientResolver;
    private readonly IAgentRuntimeGate _runtimeGate;
    private readonly ToolRequestPipeline _toolPipeline;
    private readonly ApprovalStore _approvalStore;
    private readonly IHostIntegrityClient _hostIntegrity;
    private readonly PendingActionBroadcaster _pendingActionBroadcaster;
    private readonly ChatFileStorageService _fileStorage;
    private readonly OpenClawChatAdminService _chatAdmin;
    private readonly HermesApprovalCoordinator _hermesApprovals;
    private readonly CostQueryService _costQueries;
    private readonly AuditSink _auditSink;
    private readonly IOptions<GatewayOptions> _options;
    private readonly ILogger<ChatController> _logger;

    /// <summary>Initializes a new instance of the <see cref="ChatController"/> class.</summary>
    /// <param name="sessionService">The chat session persistence service.</param>
    /// <param name="chatClientResolver">The resolver for the active agent's chat client (OpenClaw or Hermes).</param>
    /// <param name="runtimeGate">The gate that lazily starts the active agent runtime when the first session traffic arrives.</param>
    /// <param name="toolPipeline">The tool request pipeline for action submission.</param>
    /// <param name="approvalStore">The approval store for querying approval status.</param>
    /// <param name="hostIntegrity">The host integrity client for trust score.</param>
    /// <param name="pendingActionBroadcaster">The singleton broadcaster for pending actions.</param>
    /// <param name="fileStorage">The chat file storage service for uploads.</param>
    /// <param name="chatAdmin">Admin controls for the active agent runtime (stop, model selection).</param>
    /// <param name="hermesApprovals">The coordinator tracking Hermes-native approvals awaiting a dashboard decision.</param>
    /// <param name="costQueries">The cost/usage query service backing per-session footer summaries.</param>
    /// <param name="auditSink">The audit sink.</param>
    /// <param name="options">The gateway options.</param>
    /// <param name="logger">The logger.</param>
    public ChatController(
        IChatSessionService sessionService,
        IAgentChatClientResolver chatClientResolver,
        IAgentRuntimeGate runtimeGate,
        ToolRequestPipeline toolPipeline,
        ApprovalStore approvalStore,
        IHostIntegrityClient hostIntegrity,
        PendingActionBroadcaster pendingActionBroadcaster,
        ChatFileStorageService fileStorage,
        OpenClawChatAdminService chatAdmin,
        HermesApprovalCoordinator hermesApprovals,
        CostQueryService costQueries,
        AuditSink auditSink,
        IOptions<GatewayOptions> options,
        ILogger<ChatController> logger)
    {
        _sessionService = sessionService;
        _chatClientResolver = chatClientResolver;
        _runtimeGate = runtimeGate;
        _toolPipeline = toolPipeline;
        _approvalStore = approvalStore;
        _hostIntegrity = hostIntegrity;
        _pendingActionBroadcaster = pendingActionBroadcaster;
        _fileStorage = fileStorage;
        _chatAdmin = chatAdmin;
        _hermesApprovals = hermesApprovals;
        _costQueries = costQueries;
        _auditSink = auditSink;
        _options = options;
        _logger = logger;
    }

    /// <summary>Gets all chat sessions.</summary>
    [HttpGet("sessions")]
    public async Task<IActionResult> GetSessionsAsync(CancellationToken cancellationToken)
    {
        var sessions = await _sessionService.GetSessionsAsync(cancellationToken).ConfigureAwait(false);
        return Ok(sessions);
    }

    /// <summary>Request payload for creating a chat session.</summary>
    /// <param name="AgentId">
    /// The agent responsible for the session (<c>openclaw</c> or <c>hermes</c>). Omit to bind the
    /// currently active agent at first use.
    /// </param>
    public sealed record CreateSessionRequest(string? AgentId);

    /// <summary>Creates a new chat session bound to the requested agent runtime.</summary>
    [HttpPost("sessions")]
    public async Task<IActionResult> CreateSessionAsync(
        [FromBody] CreateSessionRequest? request,
        CancellationToken cancellationToken)
    {
        var agentId = request?.AgentId;
        // A null, empty or whitespace agent id is allowed through. The session is then created
        // unbound and takes whichever agent is active when it is first used. Only a non-blank id
        // that the resolver does not know is rejected.
        if (!string.IsNullOrWhiteSpace(agentId) && !_chatClientResolver.IsKnownAgent(agentId))
        {
            return BadRequest(new { error = $"Unknown agent '{agentId}'. Expected 'openclaw' or 'hermes'." });
        }

        var session = await _sessionService.CreateSessionAsync(title: null, agentId, cancellationToken).ConfigureAwait(false);
        return Created($"/api/chat/sessions/{session.SessionId}", session);
    }

    /// <summary>Gets a specific chat session by ID.</summary>
    /// <param name="id">The session identifier.</param>
    [HttpGet("sessions/{id}")]
    public async Task<IActionResult> GetSessionAsync(string id, CancellationToken cancellationToken)
    {
        var session = await _sessionService.GetSessionAsync(id, cancellationToken).ConfigureAwait(false);
        return session is null ? NotFound() : Ok(session);
    }

    /// <summary>Deletes a chat session and all associated messages and files.</summary>
    /// <param name="id">The session identifier.</param>
    [HttpDelete("sessions/{id}")]
    public async Task<IActionResult> DeleteSessionAsync(string id, CancellationToken cancellationToken)
    {
        // Stored files are removed before the session row. For an unknown id this call still runs,
        // and the NotFound answer comes only from the session delete that follows.
        await _fileStorage.DeleteSessionFilesAsync(id, cancellationToken).ConfigureAwait(false);

        var deleted = await _sessionService.DeleteSessionAsync(id, cancellationToken).ConfigureAwait(false);
        return deleted ? NoContent() : NotFound();
    }

    /// <summary>Request payload for renaming a chat session.</summary>
    /// <param name="Title">The new session title.</param>
    public sealed record RenameSessionRequest(string Title);

    /// <summary>Renames a chat session.</summary>
    /// <param name="id">The session identifier.</param>
    [HttpPatch("sessions/{id}")]
    public async Task<IActionResult> RenameSessionAsync(
        string id,
        [FromBody] RenameSessionRequest request,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Title))
        {
            return BadRequest(new { error = "Title is required." });
        }

        var renamed = await _sessionService.RenameSessionAsync(id, request.Title, cancellationToken).ConfigureAwait(false);
        return renamed ? NoContent() : NotFound();
    }

    /// <summary>
    /// Gets all messages for a chat session along with each message's file
    /// attachments (metadata only — downloads still go through
    /// <c>/api/chat/files/{fileId}</c>), ordered by creation time.
    /// </summary>
    /// <param name="id">The session identifier.</param>
    [HttpGet("sessions/{id}/messages")]
    public async Task<IActionResult> GetMessagesAsync(string id, CancellationToken cancellationToken)
    {
        var messages = await _sessionService.GetMessagesWithAttachmentsAsync(id, cancellationToken)
            .ConfigureAwait(false);
        return Ok(messages);
    }

    /// <summary>
    /// Gets the cost/usage summary for a chat session, broken down by agent and
    /// model — what the session has spent/used so far. The session's
    /// session-store key is resolved first; sessions that have never reached the
    /// runtime (no OpenClaw key / Hermes session id yet) return an empty summary.
    /// </summary>
    /// <param name="id">The session identifier.</param>
    [HttpGet("sessions/{id}/usage")]
    public async Task<ChatSessionUsageDto> GetSessionUsageAsync(string id, CancellationToken cancellationToken)
    {
        var session = await _sessionService.GetSessionAsync(id, cancellationToken).ConfigureAwait(false);
        if (session is null)
        {
            // An unknown session gets an empty summary, not a 404. The caller cannot tell a
            // missing session apart from one that has not yet reached the runtime.
            return ChatSessionUsageDto.Empty(id);
        }

        // The session's own agent binding decides which key is looked up. When the session has no
        // binding, the configured active agent decides instead. Hermes sessions use their Hermes
        // session id, and all other sessions use the OpenClaw key.
        var agentId = AgentSelector.IsHermes(session.AgentId, _options.Value.ActiveAgent)
            ? await _sessionService.GetHermesSessionKeyAsync(id, cancellationToken).ConfigureAwait(false)
            : await _sessionService.GetOpenClawSessionKeyAsync(id, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(agentId))
        {
            return ChatSessionUsageDto.Empty(id);
        }

        return await _costQueries.GetSessionUsageByKeyAsync(agentId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Request payload from the dashboard reporting the usage of one assistant
    /// turn. Non-negative token counts and cost from the dashboard's pricing
    /// table; <c>HasPricing</c> is false when no table row priced any of the
    /// turn's models.
    /// </summary>
    /// <param name="InputTokens">The turn's non-cached input tokens.</param>
    /// <param name="OutputTokens">The turn's output tokens.</param>
    /// <param name="CacheReadTokens">The turn's cache-read input tokens.</param>
    /// <param name="CacheWriteTokens">The turn's cache-creation input tokens.</param>
    /// <param name="CostUsd">The turn's cost under the dashboard's pricing table, or null when unmeasurable.</param>
    /// <param name="HasPricing">True when the pricing table priced at least one of the turn's models.</param>
    public sealed record SetMessageUsageRequest(
        long InputTokens,
        long OutputTokens,
        long CacheReadTokens,
        long CacheWriteTokens,
        double? CostUsd,
        bool HasPricing);

    /// <summary>
    /// Records the usage of an assistant message (the dashboard's per-turn report).
    /// </summary>
    /// <param name="id">The session identifier.</param>
    /// <param name="messageId">The assistant message identifier.</param>
    /// <param name="request">The usage payload.</param>
    [HttpPut("sessions/{id}/messages/{messageId}/usage")]
    public async Task<IActionResult> SetMessageUsageAsync(
        string id,
        string messageId,
        [FromBody] SetMessageUsageRequest request,
        CancellationToken cancellationToken)
    {
        // Each of the four counts is checked on its own. A single negative value rejects the whole
        // report, and nothing is stored.
        if (request.InputTokens < 0 || request.OutputTokens < 0
            || request.CacheReadTokens < 0 || request.CacheWriteTokens < 0)
        {
            return BadRequest(new { error = "Token counts must be non-negative." });
        }

        // A null cost passes this check, since the pattern only matches a value that is present.
        // Null means the turn's cost could not be measured and is stored as null.
        if (request.CostUsd is < 0)
        {
            return BadRequest(new { error = "CostUsd must be non-negative." });
        }

        var usage = new ChatMessageUsage
        {
            InputTokens = request.InputTokens,
            OutputTokens = request.OutputTokens,
            CacheReadTokens = request.CacheReadTokens,
            CacheWriteTokens = request.CacheWriteTokens,
            CostUsd = request.CostUsd,
            HasPricing = request.HasPricing,
        };

        var outcome = await _sessionService.SetMessageUsageAsync(id, messageId, usage, cancellationToken)
            .ConfigureAwait(false);
        // Any outcome other than Ok or NotAssistant becomes a 404. This covers both a missing
        // session and a missing message.
        return outcome switch
        {
            SetMessageUsageOutcome.Ok => NoContent(),
            SetMessageUsageOutcome.NotAssistant => BadRequest(new { error = "Per-turn usage can only be attached to assistant messages." }),
            _ => NotFound(),
        };
    }

    /// <summary>
    /// Sends a user message to a chat session.
    /// The AI response will be streamed separately via SSE.
    /// </summary>
    /// <param name="id">The session identifier.</param>
    /// <param name="request">The send message request.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    [HttpPost("sessions/{id}/messages")]
    public async Task<IActionResult> SendMessageAsync(
        string id,
        [FromBody] SendMessageRequest request,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Content))
        {
            return BadRequest(new { error = "Message content is required." });
        }

        var session = await _sessionService.GetSessionAsync(id, cancellationToken).ConfigureAwait(false);
        if (session is null)
        {
            return NotFound(new { error = "Session not found." });
        }

        var message = await _sessionService.AddUserMessageAsync(id, request.Content, cancellationToken).ConfigureAwait(false);

        // Files are attached only after the message exists, because they need its id. A null or
        // empty FileIds list skips the call.
        if (request.FileIds is { Count: > 0 })
        {
            await _fileStorage.AttachFilesToMessageAsync(request.FileIds, message.MessageId, cancellationToken)
                .ConfigureAwait(false);
        }

        // Return the message with its file attachments, falling back to the
        // bare message when it cannot be reloaded.
        var enriched = await _sessionService.GetMessageWithAttachmentsAsync(message.MessageId, cancellationToken)
            .ConfigureAwait(false);
        // If the reload returns null, the reply still carries the message that was just stored,
        // only without its attachments.
        var responseMessage = enriched ?? message;
        return Ok(responseMessage);
    }

    /// <summary>
    /// Streams the agent response for a session via Server-Sent Events.
    /// Sends chunked response text as events, and on completion sends
    /// the done event carrying the persisted message id.
    /// </summary>
    /// <param name="id">The session identifier.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    [HttpGet("sessions/{id}/stream")]
    public async Task StreamResponseAsync(string id, CancellationToken cancellationToken)
    {
        var session = await _sessionService.GetSessionAsync(id, cancellationToken).ConfigureAwait(false);
        if (session is null)
        {
            // Only the status is set, and no SSE headers or body are written. The client sees a
            // plain 404 rather than an event stream.
            Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        var messages = await _sessionService.GetMessagesWithAttachmentsAsync(id, cancellationToken)
            .ConfigureAwait(false);

        // These headers have to be set before the first event is written. Once the first event is
        // flushed, the response has started and headers can no longer change.
        Response.ContentType = "text/event-stream";
        Response.Headers.CacheControl = "no-cache";
        Response.Headers.Connection = "keep-alive";

        // Lazily start the session's agent runtime on first chat traffic, honouring any
        // per-session agent binding. Fails fast if the runtime cannot be
        // started so the user sees an actionable message rather than a stream that stalls.
        (bool agentReady, string? agentError) = await _runtimeGate.EnsureRunningAsync(session.AgentId, cancellationToken).ConfigureAwait(false);
        // The runtime failure is reported as one SSE error event and the stream ends there.
        // Nothing is persisted, because no response was produced.
        if (!agentReady)
        {
            _logger.LogWarning(
                "Agent runtime for session {SessionId} (agent '{AgentId}') is unavailable: {Error}",
                id,
                session.AgentId ?? "(active)",
                agentError);
            await WriteSseEventAsync(
                new ChatStreamEvent
                {
                    Type = "error",
                    Error = $"The agent runtime for this session could not be started: {agentError}",
                },
                cancellationToken).ConfigureAwait(false);
            return;
        }

        // Adopt the dashboard's per-turn operation id from the <c>clientOpId</c> query
        // parameter; a missing or malformed id mints a server operation id instead so
        // the stream is still traced and broadcast.
        string correlationId;
        var suppliedOpId = Request.Query["clientOpId"].FirstOrDefault();
        // A valid id is used exactly as the client sent it, so the dashboard can match events to
        // its own turn. An invalid id is replaced, and it is logged only when it was non-empty.
        if (InputCanonicalizer.IsValidCorrelationId(suppliedOpId))
        {
            correlationId = suppliedOpId!;
        }
        else
        {
            correlationId = Guid.NewGuid().ToString("N");
            if (!string.IsNullOrEmpty(suppliedOpId))
            {
                _logger.LogDebug(
                    "Client operation id on the chat stream was invalid; a server id was minted.");
            }
        }

        // These locals are declared outside the try block so that both catch handlers can persist
        // what had built up before the failure.
        string responseBuffer = "";
        var proposedActions = new List<ProposedAction>();
        var generatedFileIds = new List<string>();
        var persisted = false;
        var agentUnreachable = false;
        // The broadcaster task and the main loop write to the same response body. Every write made
        // while both are running holds this lock so SSE frames never interleave. The done and
        // error writes come after the forwarder has stopped, so they skip the lock.
        using var writeLock = new SemaphoreSlim(1, 1);

        try
        {
            // A linked token lets the broadcaster forwarder be stopped once the response completes.
            using var streamCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            // Broadcaster forwarder: listens for proposed actions from hook directives
            // broadcast via PendingActionBroadcaster and forwards them to the SSE stream,
            // using the same JSON serialisation as native ProposedAction events.
            var broadcasterToken = streamCts.Token;
            // The forwarder runs at the same time as the provider stream, and both add to
            // proposedActions. Both sides lock that list while changing it, so their Add calls
            // cannot overlap.
            var broadcasterTask = Task.Run(async () =>
            {
                try
                {
                    // The forwarder ends only when broadcasterToken is cancelled. That happens
                    // when the stream finishes normally or when the request token is cancelled.
                    await foreach (var incoming in _pendingActionBroadcaster.Reader.ReadAllAsync(broadcasterToken))
                    {
                        // Adopt the directive's own correlation id when present, else the turn's.
                        var correlated = !string.IsNullOrWhiteSpace(incoming.CorrelationId)
                            ? incoming
                            : incoming with { CorrelationId = correlationId };

                        // Actions that come from the broadcaster are always appended. Unlike
                        // provider frames, they are not de-duplicated by ActionId.
                        lock (proposedActions)
                        {
                            proposedActions.Add(correlated);
                        }

                        await writeLock.WaitAsync(broadcasterToken);
                        try
                        {
                            await WriteSseEventAsync(new ChatStreamEvent
                            {
                                Type = "proposed_action",
                                ProposedAction = correlated
                            }, broadcasterToken).ConfigureAwait(false);
                        }
                        finally
                        {
                            writeLock.Release();
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // expected on shutdown
                }
            }, broadcasterToken);

            // Both providers (OpenClaw Gateway and Hermes) are normalized to ChatStreamEvent.
            var chatClient = _chatClientResolver.Resolve(session.AgentId);

            await foreach (var evt in chatClient.StreamResponseAsync(messages, cancellationToken)
                .ConfigureAwait(false))
            {
                // This check makes a client disconnect raise OperationCanceledException between
                // events. That is the path that saves a partial reply.
                cancellationToken.ThrowIfCancellationRequested();

                if (evt.Type == "text_delta" && evt.TextDelta is not null)
                {
                    // A Replace delta replaces the buffer rather than extending it.
                    responseBuffer = evt.Replace == true ? evt.TextDelta : responseBuffer + evt.TextDelta;
                    // The flag is sticky. One unreachable delta marks the whole turn, so the text
                    // is later stored as a system message instead of an assistant answer.
                    if (evt.Unreachable == true)
                    {
                        agentUnreachable = true;
                    }
                }
                else if (evt.Type == "proposed_action" && evt.ProposedAction is not null)
                {
                    // Adopt the provider's own correlation id when it carries one, else
                    // the turn's.
                    var resolved = !string.IsNullOrWhiteSpace(evt.ProposedAction.CorrelationId)
                        ? evt.ProposedAction
                        : evt.ProposedAction with { CorrelationId = correlationId };

                    // A later frame for the same action replaces the one already
                    // proposed instead of appending a duplicate.
                    lock (proposedActions)
                    {
                        var existing = proposedActions.FindIndex(a => a.ActionId == resolved.ActionId);
                        // Provider proposed_action frames fall through to the shared write below. A
                        // frame that only updates an action is therefore sent to the client again,
                        // while the stored list keeps just the latest copy.
                        if (existing >= 0)
                        {
                            proposedActions[existing] = resolved;
                        }
                        else
                        {
                            proposedActions.Add(resolved);
                        }
                    }
                }
                else if (evt.Type == "image_generated" && evt.GeneratedImage is not null)
                {
                    // Persist the generated image through the same attachment path
                    // uploads use, then surface the attachment to the dashboard.
                    var img = evt.GeneratedImage;
                    // When the provider gives no file name, one is built from the content type.
                    // For example, an image/png payload with no name becomes "generated-image"
                    // plus whatever extension the sniffer returns.
                    var fileName = img.FileName
                        ?? $"generated-image{ImageContentSniffer.ExtensionFor(img.ContentType)}";
                    using var stream = new MemoryStream(img.Data);
                    var stored = await _fileStorage.StoreFileAsync(
                        id,
                        fileName,
                        img.ContentType,
                        stream,
                        cancellationToken).ConfigureAwait(false);

                    // The file is stored now but has no message yet. Its id is kept so that
                    // persistence can attach it to the assistant message once that message exists.
                    generatedFileIds.Add(stored.FileId);

                    var attachment = new FileAttachment
                    {
                        FileId = stored.FileId,
                        MessageId = "",
                        FileName = stored.FileName,
                        ContentType = stored.ContentType,
                        SizeBytes = stored.SizeBytes,
                        StoragePath = stored.StoragePath,
                    };

                    await writeLock.WaitAsync(cancellationToken);
                    try
                    {
                        await WriteSseEventAsync(new ChatStreamEvent
                        {
                            Type = "attachment",
                            Attachment = attachment,
                        }, cancellationToken).ConfigureAwait(false);
                    }
                    finally
                    {
                        writeLock.Release();
                    }

                    // The attachment event has already been written above. Skipping the shared
                    // write here stops the raw image event, with its bytes, from being sent as
                    // well.
                    continue;
                }
                else if (evt.Type == "done")
                {
                    // The done event is sent below, after the response is persisted.
                    break;
                }

                await writeLock.WaitAsync(cancellationToken);
                try
                {
                    await WriteSseEventAsync(evt, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    writeLock.Release();
                }
            }

            // Stop the broadcaster forwarder — it is only meaningful during active response streaming.
            streamCts.Cancel();
            try
            {
                await broadcasterTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }

            // Persist the response
            var messageId = await PersistAndGetMessageIdAsync(
                id,
                responseBuffer,
                proposedActions,
                generatedFileIds,
                correlationId,
                agentUnreachable,
                cancellationToken).ConfigureAwait(false);
            // A null id means there was nothing to store or storing failed. Later steps, such as
            // the audit entry, auto-title and Hermes reconciliation, are skipped in that case.
            persisted = messageId != null;

            // Send the done event
            var doneEvent = new ChatStreamEvent
            {
                Type = "done",
                MessageId = messageId ?? Guid.NewGuid().ToString("N"),
            };

            await WriteSseEventAsync(doneEvent, cancellationToken).ConfigureAwait(false);

            // Bring any Hermes-native approval items of this turn up to date.
            if (persisted && proposedActions.Count > 0)
            {
                // This uses CancellationToken.None so the stored action statuses are still updated
                // if the client has already disconnected after receiving done.
                await ReconcileHermesApprovalStatusesAsync(proposedActions, CancellationToken.None).ConfigureAwait(false);
            }

            // Audit the response
            if (persisted)
            {
                await _auditSink.AppendAsync(
                    "chat.response",
                    correlationId,
                    $"Chat response in session {id}: {proposedActions.Count} proposed action(s)",
                    cancellationToken: cancellationToken).ConfigureAwait(false);

                // Auto-title the session in the background. Fire-and-forget so the
                // stream returns to the user immediately.
                var autoTitleSessionId = id;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _sessionService.AutoTitleSessionAsync(autoTitleSessionId, CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Auto-title failed for session {SessionId}", autoTitleSessionId);
                    }
                });
            }

            // A concluded turn is the earliest point a deferred dashboard model
            // override can be honored — retry it now.
            var applyDeferredOverrideSessionId = id;
            // This retry runs whether or not anything was persisted, because any concluded turn is
            // enough to try the deferred override.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _chatAdmin.TryApplyPendingModelOverrideAsync(applyDeferredOverrideSessionId, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Pending model override retry failed for session {SessionId}", applyDeferredOverrideSessionId);
                }
            });
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Chat stream cancelled for session {SessionId}", id);

            // Persist whatever the response buffer has accumulated so a partial
            // reply survives the cancellation.
            if (persisted is false &&
                (!string.IsNullOrWhiteSpace(responseBuffer) || proposedActions.Count > 0 || generatedFileIds.Count > 0))
            {
                var recoveredMessageId = await PersistAndGetMessageIdAsync(
                    id, responseBuffer, proposedActions, generatedFileIds, correlationId, agentUnreachable, CancellationToken.None).ConfigureAwait(false);
                persisted = recoveredMessageId != null;
                if (persisted && proposedActions.Count > 0)
                {
                    await ReconcileHermesApprovalStatusesAsync(proposedActions, CancellationToken.None).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Chat stream error for session {SessionId}", id);

            var errorEvent = new ChatStreamEvent
            {
                Type = "error",
                Error = "An error occurred while streaming the response.",
            };

            // This write uses the request token. If the error came from a broken connection, this
            // write can throw too, which skips the system message below.
            await WriteSseEventAsync(errorEvent, cancellationToken).ConfigureAwait(false);

            // Persist the error as a system message so it survives a reload.
            // Skip if the response was already persisted.
            if (!persisted)
            {
                await PersistSystemMessageAsync(
                    id,
                    errorEvent.Error!,
                    correlationId,
                    CancellationToken.None).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Persists the streamed response and returns the new message id. Text from an
    /// unreachable agent is stored as a system message; otherwise an assistant
    /// message carrying the proposed actions is stored and the generated files are
    /// attached to it. Returns null when there is nothing to persist or persisting fails.
    /// </summary>
    private async Task<string?> PersistAndGetMessageIdAsync(
        string sessionId,
        string fullText,
        IReadOnlyList<ProposedAction> proposedActions,
        IReadOnlyList<string> generatedFileIds,
        string? correlationId,
        bool agentUnreachable,
        CancellationToken cancellationToken)
    {
        try
        {
            // Whitespace-only text counts as no text. It then falls through to the rules for
            // actions and files.
            if (!string.IsNullOrWhiteSpace(fullText))
            {
                // The backend could not be reached for this turn, so the text is a
                // runtime diagnostic rather than an assistant answer. Persist it as
                // a system message.
                if (agentUnreachable)
                {
                    // An unreachable turn stores only the text, as a system message. Any proposed
                    // actions or generated files from that turn are not attached to it.
                    var systemMessage = await _sessionService.AddSystemMessageAsync(
                        sessionId, fullText, correlationId, cancellationToken).ConfigureAwait(false);
                    return systemMessage.MessageId;
                }

                var msg = await _sessionService.AddAssistantMessageAsync(
                    sessionId, fullText, proposedActions, correlationId, cancellationToken).ConfigureAwait(false);

                await AttachGeneratedFilesAsync(generatedFileIds, msg.MessageId, cancellationToken).ConfigureAwait(false);

                return msg.MessageId;
            }

            // No text captured but we have proposed actions or generated files
            // — persist an assistant message with empty content so the
            // reconciliation path has something to anchor against and the
            // attachments render inside it.
            if (proposedActions.Count > 0 || generatedFileIds.Count > 0)
            {
                // An empty assistant message is still created so that actions and files have a
                // message to belong to.
                var msg = await _sessionService.AddAssistantMessageAsync(
                    sessionId, string.Empty, proposedActions, correlationId, cancellationToken).ConfigureAwait(false);

                await AttachGeneratedFilesAsync(generatedFileIds, msg.MessageId, cancellationToken).ConfigureAwait(false);

                return msg.MessageId;
            }

            return null;
        }
        catch (Exception ex)
        {
            // Errors are swallowed and null is returned. Callers treat that as not persisted, and
            // the stream still ends with a done event.
            _logger.LogError(ex, "Failed to persist chat message for session {SessionId}", sessionId);
            return null;
        }
    }

    private async Task AttachGeneratedFilesAsync(
        IReadOnlyList<string> generatedFileIds,
        string messageId,
        CancellationToken cancellationToken)
    {
        if (generatedFileIds.Count == 0)
        {
            return;
        }

        await _fileStorage.AttachFilesToMessageAsync(generatedFileIds, messageId, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Persists a system message to the session so error states survive a
    /// reload. Empty content is skipped.
    /// </summary>
    private Task PersistSystemMessageAsync(
        string sessionId,
        string content,
        string? correlationId,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return Task.CompletedTask;
        }

        return _sessionService.AddSystemMessageAsync(sessionId, content, correlationId, cancellationToken);
    }

    /// <summary>
    /// Reconciles a session's Hermes-native approval items at stream end: each
    /// action the coordinator tracks is updated to its resolved status, or kept
    /// pending approval when no decision has been recorded. Failures are logged.
    /// </summary>
    private async Task ReconcileHermesApprovalStatusesAsync(
        IReadOnlyList<ProposedAction> proposedActions, CancellationToken cancellationToken)
    {
        foreach (var action in proposedActions)
        {
            // Only actions that the coordinator knows about, either still held or already
            // resolved, are touched. Rows for all other tools are left as they were.
            if (_hermesApprovals.TryGet(action.ActionId) is null
                && _hermesApprovals.TryGetResolvedStatus(action.ActionId) is null)
            {
                continue;
            }

            // The resolved status is read again so that a decision recorded between the two
            // lookups is picked up. An action that is still held is stored as PendingApproval.
            var final = _hermesApprovals.TryGetResolvedStatus(action.ActionId) ?? ProposedActionStatus.PendingApproval;

            try
            {
                await _sessionService.UpdateProposedActionStatusAsync(
                    action.ActionId, final, null, null, null, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex, "Failed to reconcile Hermes approval status for action {ActionId}", action.ActionId);
            }
        }
    }

    /// <summary>Submits a proposed action through the tool pipeline.</summary>
    /// <param name="actionId">The proposed action identifier.</param>
    [HttpPost("actions/{actionId}/submit")]
    public async Task<IActionResult> SubmitActionAsync(
        string actionId,
        CancellationToken cancellationToken)
    {
        // Hermes-native approvals have no proposed-action row: the dashboard's
        // approve/deny click resolves the held embedded approval instead.
        if (_hermesApprovals.TryGet(actionId) is not null)
        {
            // The decision body is read only for Hermes-held approvals. Ordinary proposed actions
            // ignore any request body.
            var decision = await TryReadDecisionAsync(cancellationToken).ConfigureAwait(false);
            return await SubmitHermesApprovalAsync(actionId, decision, cancellationToken).ConfigureAwait(false);
        }

        var action = await _sessionService.GetProposedActionAsync(actionId, cancellationToken).ConfigureAwait(false);
        if (action is null)
        {
            return NotFound(new { error = "Proposed action not found." });
        }

        // A row with tool "hermes" that is no longer held by the coordinator can never be
        // resolved. It is marked TimedOut and rejected with a 409.
        if (string.Equals(action.Tool, "hermes", StringComparison.OrdinalIgnoreCase))
        {
            // A Hermes-native approval row that was never resolved: its embedded
            // approval died with the turn, so approving it now would have no
            // effect. Surface the timeout honestly.
            await _sessionService.UpdateProposedActionStatusAsync(
                actionId, ProposedActionStatus.TimedOut, null, null, null, cancellationToken).ConfigureAwait(false);
            return Conflict(new { error = "This Hermes approval has expired (Hermes denies unanswered approvals after a timeout)." });
        }

        // Only Pending and PendingApproval actions may go through the pipeline. Any final status
        // is rejected before the tool names are parsed.
        if (action.Status != ProposedActionStatus.Pending && action.Status != ProposedActionStatus.PendingApproval)
        {
            return Conflict(new { error = $"Action is already in status '{action.Status}' and cannot be submitted." });
        }

        // Try to parse the tool category and action.
        if (!Enum.TryParse<ToolCategory>(action.Tool, ignoreCase: true, out var category))
        {
            return BadRequest(new { error = $"Unknown tool category: '{action.Tool}'." });
        }

        if (!Enum.TryParse<ToolAction>(action.Action, ignoreCase: true, out var toolAction))
        {
            return BadRequest(new { error = $"Unknown tool action: '{action.Action}'." });
        }

        // Double-activation guard: the first submit that finds the
        // anchoring approval claims it; subsequent submits are told what
        // already happened instead of re-driving the action.
        if (!string.IsNullOrWhiteSpace(action.ApprovalId) &&
            !await _approvalStore.TryClaimContinuationAsync(action.ApprovalId, cancellationToken).ConfigureAwait(false))
        {
            // Reconcile the row with the anchoring approval's outcome so the
            // historized card stays truthful on reload.
            var anchoring = await _approvalStore.GetByIdAsync(action.ApprovalId, cancellationToken).ConfigureAwait(false);
            // Approval states other than Approved, Denied and Expired, including a missing
            // approval, leave the current status unchanged.
            var reconciled = anchoring?.Status switch
            {
                ApprovalStatus.Approved => ProposedActionStatus.Executed,
                ApprovalStatus.Denied => ProposedActionStatus.Denied,
                ApprovalStatus.Expired => ProposedActionStatus.TimedOut,
                _ => action.Status,
            };
            await _sessionService.UpdateProposedActionStatusAsync(
                actionId, reconciled, null, null, null, cancellationToken).ConfigureAwait(false);

            return Ok(new
            {
                actionId,
                status = reconciled.ToString(),
                outcome = "already_driven",
                message = "This action was already completed when its approval was resolved.",
                approvalId = action.ApprovalId,
            });
        }

        // Resolve the correlation id once for this submission: adopt
        // the id the proposed action carries, and mint only for actions without one.
        var correlationId = string.IsNullOrWhiteSpace(action.CorrelationId)
            ? ResolveClientOpIdOrMint()
            : action.CorrelationId;

        var scopeData = new Dictionary<string, object?>
        {
            ["CorrelationId"] = correlationId,
            ["ActionId"] = actionId
        };

        // ApprovalId is added to the log scope only when the action carries one, so the scope
        // never has an empty key.
        if (!string.IsNullOrWhiteSpace(action.ApprovalId))
        {
            scopeData["ApprovalId"] = action.ApprovalId;
        }

        var correlationScope = _logger.BeginScope(scopeData);

        try
        {
            // Build the pipeline request.
            var request = new ToolActionRequest
            {
                CorrelationId = correlationId,
                Intent = action.Description,
                Parameters = new Dictionary<string, string>(action.Arguments)
            };

            var trustScore = await _hostIntegrity.GetTrustScoreAsync(cancellationToken).ConfigureAwait(false);

            // Derive origin context with TriggerSource.Chat.
            var origin = new OriginContext(TriggerSource.Chat, "dashboard");

            // Route through the full validation pipeline.
            var result = await _toolPipeline.ProcessAsync(
                category, toolAction, request, null, trustScore, origin, cancellationToken)
                .ConfigureAwait(false);

            // Update the proposed action status based on pipeline outcome.
            var newStatus = MapOutcomeToStatus(result.Outcome);

            // The stored row records the pipeline's approval id, the correlation id and the action
            // hash, so a later submit can find the anchoring approval.
            await _sessionService.UpdateProposedActionStatusAsync(
                actionId, newStatus, result.ApprovalId, correlationId, result.CanonicalActionHash, cancellationToken).ConfigureAwait(false);

            // Emit an audit event so the dashboard history includes the chat-driven submission.
            await _auditSink.AppendAsync(
                "chat.response",
                correlationId,
                $"Chat action {actionId} submitted: {result.Outcome}",
                null,
                action.Tool,
                action.Action,
                null,
                origin,
                cancellationToken).ConfigureAwait(false);

            _logger.LogInformation(
                "Proposed action {ActionId} submitted through pipeline: {Outcome}",
                actionId, result.Outcome);

            return Ok(new
            {
                actionId,
                status = newStatus.ToString(),
                outcome = result.Outcome,
                message = result.Message,
                approvalId = result.ApprovalId,
                executionResult = result.ExecutionResult,
                reasonCodes = result.ReasonCodes,
                canonicalActionHash = result.CanonicalActionHash,
            });
        }
        finally
        {
            if (correlationScope is not null)
            {
                correlationScope.Dispose();
            }
        }
    }

    /// <summary>
    /// Reads an optional <c>{"decision": "allow"|"deny"}</c> body on the
    /// action-submit POST. Returns null when the body is absent or malformed —
    /// callers without a decision (the dashboard's Approve button) keep the
    /// allow-once semantics.
    /// </summary>
    private async Task<string?> TryReadDecisionAsync(CancellationToken cancellationToken)
    {
        // A missing or zero Content-Length means there is no body to parse. A chunked body without
        // a length is also treated as having no decision.
        if (Request.ContentLength is null or 0)
        {
            return null;
        }

        try
        {
            using var document = await JsonDocument.ParseAsync(
                Request.Body, cancellationToken: cancellationToken).ConfigureAwait(false);

            // The decision is read only from a JSON object whose "decision" property is a string.
            // Any other shape counts as no decision and results in a single approval.
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("decision", out var decisionElement)
                && decisionElement.ValueKind == JsonValueKind.String
                    ? decisionElement.GetString()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Resolves a Hermes-native approval from the dashboard. Anything other than
    /// an explicit "deny" approves once. The outcome updates the proposed action,
    /// is audited, and is returned to the caller.
    /// </summary>
    private async Task<IActionResult> SubmitHermesApprovalAsync(
        string actionId, string? decision, CancellationToken cancellationToken)
    {
        // Only "deny", compared without regard to case, denies the request. Null, "allow" or any
        // other text approves once.
        var approve = !string.Equals(decision, "deny", StringComparison.OrdinalIgnoreCase);
        var outcome = await _hermesApprovals.ResolveAsync(actionId, approve, cancellationToken)
            .ConfigureAwait(false);

        // Hermes approvals have no stored correlation id, so one is always taken from the header
        // or minted here.
        var correlationId = ResolveClientOpIdOrMint();

        await _sessionService.UpdateProposedActionStatusAsync(
            actionId, outcome.Status, null, correlationId, null, cancellationToken).ConfigureAwait(false);

        var origin = new OriginContext(TriggerSource.Chat, "dashboard");
        await _auditSink.AppendAsync(
            "chat.response",
            correlationId,
            $"Hermes-native approval {actionId} resolved: {(approve ? "approve (once)" : "deny")} " +
            $"({(outcome.Success ? "accepted" : "not accepted")})",
            null,
            "hermes",
            "tool-approval",
            null,
            origin,
            cancellationToken).ConfigureAwait(false);

        _logger.LogInformation(
            "Hermes-native approval {ActionId} resolved: approve={Approve}, success={Success}",
            actionId, approve, outcome.Success);

        return Ok(new
        {
            actionId,
            status = outcome.Status.ToString(),
            outcome = outcome.Success ? (approve ? "approved" : "denied") : "failed",
            message = outcome.Message,
            approvalId = (string?)null,
        });
    }

    /// <summary>
    /// Resolves the propagated client operation id from the <c>X-Client-Op-Id</c>
    /// request header; mints a server-generated one on a missing or
    /// malformed id.
    /// </summary>
    private string ResolveClientOpIdOrMint()
    {
        // The submit endpoints read the op id from this header, while the stream endpoint reads it
        // from the clientOpId query parameter.
        var supplied = Request.Headers["X-Client-Op-Id"].FirstOrDefault();

        if (InputCanonicalizer.IsValidCorrelationId(supplied))
        {
            return supplied!;
        }

        if (!string.IsNullOrEmpty(supplied))
        {
            _logger.LogDebug(
                "Client operation id on a chat submission was invalid; a server id was minted.");
        }

        return Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Maps a pipeline outcome string to a <see cref="ProposedActionStatus"/>.
    /// </summary>
    private static ProposedActionStatus MapOutcomeToStatus(string outcome)
    {
        // Any outcome string not listed here, including a new pipeline outcome, maps to Failed.
        return outcome switch
        {
            "executed" => ProposedActionStatus.Executed,
            "denied" => ProposedActionStatus.Denied,
            "pending_approval" => ProposedActionStatus.PendingApproval,
            "execution_failed" => ProposedActionStatus.ExecutionFailed,
            _ => ProposedActionStatus.Failed
        };
    }

    /// <summary>
    /// Serializes and writes a single SSE event to the response stream.
    /// </summary>
    private async Task WriteSseEventAsync(ChatStreamEvent evt, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.Serialize(evt, JsonSerializerOptions);
        // Each event is one "data:" line followed by a blank line, which ends the SSE frame. The
        // JSON serializer escapes newlines inside strings, so a payload cannot split a frame.
        await Response.WriteAsync($"data: {json}\n\n", cancellationToken).ConfigureAwait(false);
        // The flush after every event sends each delta to the client at once instead of holding it
        // in the response buffer.
        await Response.Body.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
}
