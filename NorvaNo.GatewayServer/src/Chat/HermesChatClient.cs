/*
 * Streams one chat turn through Hermes's runs API. StreamResponseAsync resolves the session's
 * Hermes binding and model override, submits the user and assistant history as one run, then reads
 * the run's server-sent events line by line and maps each frame to ChatStreamEvent values: text
 * deltas, tool activity, approvals shown as proposed actions held in HermesApprovalCoordinator,
 * and errors passed through ChatDiagnosticsService. Approvals raised during the stream are
 * released in a finally block, so any still held end TimedOut. A failed submit or event open
 * yields only its failure event, while a run that is read to its end closes with a done event.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using NorvaNo.Bootstrap.Core.Agents;
using NorvaNo.Contracts.Chat;

namespace NorvaNo.GatewayServer.Chat;

/// <summary>
/// Chat through Hermes's runs API: the whole history is submitted as one run under the
/// session's <c>X-Hermes-Session-Key</c>, then the run's SSE events become chat stream events.
/// A run that waits on an approval shows it as a proposed action held by
/// <see cref="HermesApprovalCoordinator"/>; a hang-up stops the run.
/// </summary>
public sealed class HermesChatClient(
    HermesRunsApi api,
    HermesSessionBinder sessionBinder,
    HermesApprovalCoordinator approvals,
    ChatDiagnosticsService diagnostics,
    IServiceScopeFactory scopeFactory,
    ILogger<HermesChatClient> logger) : IAgentChatClient
{
    /// <summary>
    /// Sent when submit or event open fails as Unreachable; it goes out as a text delta flagged
    /// Unreachable rather than as an error event.
    /// </summary>
    private const string UnreachableMessage =
        "Hermes is not reachable. Start Hermes or check the Hermes management page.";

    public async IAsyncEnumerable<ChatStreamEvent> StreamResponseAsync(
        IReadOnlyList<ChatMessage> history,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The session comes from the last user message and falls back to the last message of any
        // role; on an empty history both are null, so no model override is looked up and null goes
        // to the binder and to MemoryScopeKey.
        var sessionId = history.LastOrDefault(m => m.Role == ChatMessageRole.User)?.SessionId ?? history.LastOrDefault()?.SessionId;
        var sessionKey = await sessionBinder.ResolveSessionBindingAsync(sessionId, cancellationToken).ConfigureAwait(false);
        // Only user and assistant messages with non-blank content are sent, so system messages and
        // empty turns are dropped; without a session override the model is "hermes-agent".
        var body = new Dictionary<string, object?>
        {
            ["model"] = await GetModelOverrideAsync(sessionId, cancellationToken).ConfigureAwait(false) ?? "hermes-agent",
            ["messages"] = history
                .Where(m => m.Role is ChatMessageRole.User or ChatMessageRole.Assistant && !string.IsNullOrWhiteSpace(m.Content))
                .Select(m => new Dictionary<string, string> { ["role"] = m.Role == ChatMessageRole.User ? "user" : "assistant", ["content"] = m.Content })
                .ToList(),
            ["session_id"] = HermesSessionBinder.MemoryScopeKey(sessionId),
        };

        // On a failed submit or event open, Failure turns the error into the unreachable notice or
        // a diagnosed error, and the stream ends there without a done event.
        var submitted = await api.SubmitRunAsync(body, sessionKey, cancellationToken).ConfigureAwait(false);
        if (!submitted.Success)
        {
            yield return Failure(submitted.Error!);
            yield break;
        }

        var runId = submitted.Value!.RunId;
        var opened = await api.OpenRunEventsAsync(runId, cancellationToken).ConfigureAwait(false);
        if (!opened.Success)
        {
            yield return Failure(opened.Error!);
            yield break;
        }

        using var response = opened.Value!;
        var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));
        // heldActions collects every approval id raised in this run so the finally block can
        // release them; requested keeps the data of the latest approval for the resolved frame to
        // reuse.
        var heldActions = new List<string>();
        var requested = default(JsonElement);
        var text = "";
        var finished = false;
        try
        {
            // The loop ends when run.completed, run.failed or run.cancelled sets finished, or when
            // the stream closes and ReadLineAsync returns null.
            while (!finished)
            {
                string? line;
                try
                {
                    line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // The browser hung up: the run stops rather than finishing unseen.
                    using var stopCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    // The stop gets its own 3-second token because the caller's token is already
                    // cancelled; the cancellation is then rethrown, and the finally block still
                    // releases held approvals. Only a cancellation raised while waiting for a line
                    // posts the stop.
                    await api.PostStopAsync(runId, stopCts.Token).ConfigureAwait(false);
                    throw;
                }

                if (line is null)
                {
                    break;
                }

                // Event-name, comment and blank separator lines of the event stream are skipped;
                // each data line is parsed on its own as a JSON object.
                if (!line.StartsWith("data:", StringComparison.Ordinal))
                {
                    continue;
                }

                // For the line data: {"event":"message.delta","data":{"delta":"Hi"}}, line[5..]
                // drops the data: prefix, name becomes "message.delta" and the delta is "Hi". A
                // payload that is not valid JSON throws out of the stream.
                using var frame = JsonDocument.Parse(line[5..].Trim());
                var root = frame.RootElement;
                var name = ReadString(root, "event");
                // A missing or non-object data member becomes default(JsonElement), on which
                // ReadString returns null and the ValueKind checks below fail, so a frame without
                // data falls through its case guard.
                var data = root.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object ? d : default;
                switch (name)
                {
                    // The key Hermes echoes in run.started is stored for the chat session; the
                    // frame is ignored when there is no session id or no echoed key.
                    case "run.started" when sessionId is not null && ReadString(data, "session_key") is { } echoed:
                        await sessionBinder.PersistEchoedSessionIdAsync(sessionId, echoed, cancellationToken).ConfigureAwait(false);
                        break;
                    // Deltas are accumulated so run.completed can tell whether anything was
                    // streamed and can scan the whole reply for images.
                    case "message.delta" when ReadString(data, "delta") is { } delta:
                        text += delta;
                        yield return new ChatStreamEvent { Type = "text_delta", TextDelta = delta };
                        break;
                    case "tool.started" or "tool.completed":
                        yield return new ChatStreamEvent
                        {
                            Type = "tool_activity",
                            ToolActivity = new ChatToolActivity
                            {
                                Phase = name == "tool.started" ? "start" : "result",
                                ToolName = ReadString(data, "tool") ?? "tool",
                                ToolCallId = ReadString(data, "tool_call_id"),
                                ArgsSummary = name == "tool.started" && data.ValueKind == JsonValueKind.Object && data.TryGetProperty("args", out var args)
                                    ? ToolArgsSummarizer.Summarize(args)
                                    : null,
                                IsError = data.ValueKind == JsonValueKind.Object && data.TryGetProperty("is_error", out var isError) && isError.ValueKind == JsonValueKind.True,
                            },
                        };
                        break;
                    // Each approval gets a fresh id and is registered against this run, so the
                    // dashboard's decision can be posted to it, and is shown as pending.
                    case "approval.requested":
                        var actionId = Guid.NewGuid().ToString("N");
                        approvals.Hold(actionId, runId);
                        heldActions.Add(actionId);
                        // Clone is needed because the JsonDocument behind data is disposed at the
                        // end of this loop pass.
                        requested = data.Clone();
                        yield return ApprovalEvent(actionId, data, ProposedActionStatus.PendingApproval);
                        break;
                    // The resolved frame names no approval, so it is matched to the most recently
                    // requested one; a resolved frame with no earlier request is ignored. A status
                    // the coordinator recorded wins; otherwise "deny" gives Denied and any other
                    // or missing choice gives Executed.
                    case "approval.resolved" when heldActions.Count > 0:
                        var resolvedId = heldActions[^1];
                        var status = approvals.TryGetResolvedStatus(resolvedId)
                            ?? (ReadString(data, "choice") == "deny" ? ProposedActionStatus.Denied : ProposedActionStatus.Executed);
                        // The resolved frame carries only the choice: the action keeps what was requested.
                        yield return ApprovalEvent(resolvedId, requested, status);
                        break;
                    // When no delta streamed, the output is sent as one delta: no deltas and
                    // output "Done." yield a single text_delta "Done.". Images named in the final
                    // text follow.
                    case "run.completed":
                        finished = true;
                        var output = ReadString(data, "output");
                        if (text.Length == 0 && !string.IsNullOrEmpty(output))
                        {
                            text = output;
                            yield return new ChatStreamEvent { Type = "text_delta", TextDelta = output };
                        }

                        foreach (var image in ReadImages(text))
                        {
                            yield return image;
                        }

                        break;
                    // The run's error text is diagnosed; the stream still goes on to the done
                    // event.
                    case "run.failed":
                        finished = true;
                        yield return Diagnostic(ReadString(data, "error"));
                        break;
                    case "run.cancelled":
                        finished = true;
                        break;
                }
            }
        }
        finally
        {
            // Release marks an approval still held as TimedOut; one already answered through
            // ResolveAsync is no longer held, so its Executed or Denied status stays.
            foreach (var actionId in heldActions)
            {
                approvals.Release(actionId);
            }
        }

        // A stream that closed without a terminal frame is only logged; the caller still gets done
        // after whatever text arrived.
        if (!finished)
        {
            logger.LogWarning("Hermes run {RunId} event stream ended before the run did.", runId);
        }

        yield return new ChatStreamEvent { Type = "done" };
    }

    /// <summary>
    /// The command is the only argument and the fallback description; with default data both
    /// command and description are "". MessageId is left empty.
    /// </summary>
    private static ChatStreamEvent ApprovalEvent(string actionId, JsonElement data, ProposedActionStatus status)
    {
        var command = ReadString(data, "command") ?? "";
        return new ChatStreamEvent
        {
            Type = "proposed_action",
            ProposedAction = new ProposedAction
            {
                ActionId = actionId,
                MessageId = "",
                Tool = "hermes",
                Action = "tool-approval",
                Arguments = new Dictionary<string, string> { ["command"] = command },
                Description = ReadString(data, "description") ?? command,
                Status = status,
            },
        };
    }

    /// <summary>Images the reply names under Hermes's image cache, as generated-image events.</summary>
    private static IEnumerable<ChatStreamEvent> ReadImages(string text)
    {
        // Candidate paths in the reply are de-duplicated ordinally, and only those the resolver
        // reads as images under the cache root become events, named by their last path segment.
        var cacheRoot = HermesHome.Resolve().CacheImagesPath;
        foreach (var candidate in HermesImagePathResolver.ExtractCandidatePaths(text).Distinct(StringComparer.Ordinal))
        {
            if (HermesImagePathResolver.TryReadContainedImage(candidate, cacheRoot, out var data, out var contentType))
            {
                yield return new ChatStreamEvent
                {
                    Type = "image_generated",
                    GeneratedImage = new GeneratedImageAttachment { Data = data, ContentType = contentType, FileName = Path.GetFileName(candidate) },
                };
            }
        }
    }

    private ChatStreamEvent Failure(HermesApiError error)
        => error.Kind == HermesApiFailureKind.Unreachable
            ? new ChatStreamEvent { Type = "text_delta", TextDelta = UnreachableMessage, Unreachable = true }
            : Diagnostic(error.Message);

    /// <summary>
    /// Error joins the diagnosis message and suggestion with a space; NavigateToSettings is either
    /// true or null, never false.
    /// </summary>
    private ChatStreamEvent Diagnostic(string? rawError)
    {
        var diagnosis = diagnostics.Diagnose(rawError);
        return new ChatStreamEvent
        {
            Type = "error",
            Error = $"{diagnosis.Message} {diagnosis.Suggestion}",
            NavigateToSettings = diagnosis.NavigateToSettings ? true : null,
            ProviderApiKeyUrl = diagnosis.ProviderApiKeyUrl,
            ProviderBillingUrl = diagnosis.ProviderBillingUrl,
            DiagnosticDetail = diagnosis.Detail,
        };
    }

    /// <summary>
    /// IChatSessionService is resolved from a new scope per lookup; a blank session id or a session
    /// without overrides gives null, and the default model is used.
    /// </summary>
    private async Task<string?> GetModelOverrideAsync(string? sessionId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return null;
        }

        using var scope = scopeFactory.CreateScope();
        var overrides = await scope.ServiceProvider.GetRequiredService<IChatSessionService>()
            .GetChatOverridesAsync(sessionId, ct).ConfigureAwait(false);
        return overrides?.Model;
    }

    /// <summary>
    /// Returns null for a non-object element, including default, and for a non-string value, so
    /// numbers and booleans are not turned into text.
    /// </summary>
    private static string? ReadString(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
