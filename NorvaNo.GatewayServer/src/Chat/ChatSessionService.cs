/*
 * Stores and reads chat sessions, their messages, proposed actions and file attachments through
 * one EF Core context, and maps the stored rows to contract records for callers. Most writing
 * methods load the rows they need, change the tracked entities, and then call SaveChangesAsync
 * once, so the changes from one call are saved together. Adding a message moves the session's
 * LastMessageAt forward, and GetSessionsAsync sorts the list by that value. Proposed-action
 * arguments are stored as JSON text and read back as string-to-string dictionaries. Session titles
 * come from the first user message, from AutoTitleSessionAsync or from RenameSessionAsync.
 */
using NorvaNo.Common.Time;
using NorvaNo.Contracts.Chat;
using NorvaNo.GatewayServer.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorvaNo.GatewayServer.Chat;

/// <summary>
/// The primary-constructor parameters are shared by every method. Entities loaded through db stay
/// tracked until the next SaveChangesAsync, which is what lets the methods change them in place and
/// save.
/// </summary>
public sealed class ChatSessionService(
    GatewayDbContext db,
    IClock clock,
    ILogger<ChatSessionService> logger) : IChatSessionService
{
    /// <summary>
    /// The new id is a Guid in "N" format, which is 32 hex digits with no dashes. A null title
    /// becomes the "New Chat" placeholder, which AddUserMessageAsync later replaces. A blank or
    /// whitespace agentId is stored as null.
    /// </summary>
    public async Task<ChatSession> CreateSessionAsync(string? title = null, string? agentId = null, CancellationToken cancellationToken = default)
    {
        var entity = new ChatSessionEntity
        {
            SessionId = Guid.NewGuid().ToString("N"),
            Title = title ?? "New Chat",
            CreatedAt = clock.UtcNow,
            AgentId = string.IsNullOrWhiteSpace(agentId) ? null : agentId
        };

        db.ChatSessions.Add(entity);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        logger.LogInformation("Created chat session {SessionId}", entity.SessionId);
        // A session that was just created has no messages, so the count is passed in as 0 rather
        // than queried.
        return ToContract(entity, 0);
    }

    /// <summary>
    /// Loads every session and sorts them in memory, newest activity first. A session with no
    /// messages uses CreatedAt instead of LastMessageAt. For example, A (created 09:00, last
    /// message 11:00) comes before B (created 10:00, no messages).
    /// </summary>
    public async Task<IReadOnlyList<ChatSession>> GetSessionsAsync(CancellationToken cancellationToken = default)
    {
        var entities = await db.ChatSessions.ToListAsync(cancellationToken).ConfigureAwait(false);
        var orderedEntities = entities.OrderByDescending(s => s.LastMessageAt ?? s.CreatedAt).ToList();

        // A single grouped query counts the messages in every session. A session with no messages
        // has no key in this dictionary, so it gets the 0 default below.
        var counts = await db.ChatMessages.GroupBy(m => m.SessionId)
            .Select(g => new { SessionId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(g => g.SessionId, g => g.Count, cancellationToken).ConfigureAwait(false);

        return orderedEntities.Select(e => ToContract(e, counts.GetValueOrDefault(e.SessionId, 0))).ToList();
    }

    /// <summary>
    /// Returns null for an unknown id. When the session exists, its message count comes from a
    /// second COUNT query.
    /// </summary>
    public async Task<ChatSession?> GetSessionAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);

        var entity = await db.ChatSessions.FirstOrDefaultAsync(s => s.SessionId == sessionId, cancellationToken).ConfigureAwait(false);
        if (entity is null)
        {
            return null;
        }

        var messageCount = await db.ChatMessages.CountAsync(m => m.SessionId == sessionId, cancellationToken).ConfigureAwait(false);
        return ToContract(entity, messageCount);
    }

    /// <summary>
    /// Returns false when the session does not exist. Otherwise it removes the proposed actions
    /// first, then the messages, then the session. All removals are staged and then committed by
    /// the single save at the end.
    /// </summary>
    public async Task<bool> DeleteSessionAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);

        var session = await db.ChatSessions.FirstOrDefaultAsync(s => s.SessionId == sessionId, cancellationToken).ConfigureAwait(false);
        if (session is null)
        {
            return false;
        }

        // Clean up proposed actions for all messages in this session
        var messageIds = await db.ChatMessages.Where(m => m.SessionId == sessionId).Select(m => m.MessageId).ToListAsync(cancellationToken).ConfigureAwait(false);
        // If the session has no messages there are no actions to look up, so the query is skipped.
        if (messageIds.Count > 0)
        {
            // The Contains call on the in-memory id list is translated into an IN filter on
            // MessageId.
            var actions = await db.ProposedActions.Where(a => messageIds.Contains(a.MessageId)).ToListAsync(cancellationToken).ConfigureAwait(false);
            db.ProposedActions.RemoveRange(actions);
        }

        var messages = await db.ChatMessages.Where(m => m.SessionId == sessionId).ToListAsync(cancellationToken).ConfigureAwait(false);
        db.ChatMessages.RemoveRange(messages);
        db.ChatSessions.Remove(session);
        // This one save commits every staged removal. On relational providers EF Core runs it
        // inside one transaction.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        logger.LogInformation("Deleted chat session {SessionId}", sessionId);
        return true;
    }

    /// <summary>
    /// Both arguments must be non-blank before trimming, and the stored title is trimmed. For
    /// example, "  Plan  " is saved as "Plan". Returns false for an unknown session.
    /// </summary>
    public async Task<bool> RenameSessionAsync(string sessionId, string newTitle, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(newTitle);

        var session = await db.ChatSessions.FirstOrDefaultAsync(s => s.SessionId == sessionId, cancellationToken).ConfigureAwait(false);
        if (session is null)
        {
            return false;
        }

        session.Title = newTitle.Trim();
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        logger.LogInformation("Renamed chat session {SessionId}", sessionId);
        return true;
    }

    /// <summary>
    /// Projects only the key column. The result is null both when the session is missing and when
    /// no key has been stored, and callers cannot tell these cases apart.
    /// </summary>
    public async Task<string?> GetOpenClawSessionKeyAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);

        return await db.ChatSessions.Where(s => s.SessionId == sessionId).Select(s => s.OpenClawSessionKey).FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Overwrites any key already stored. The key must be non-blank, so this method cannot clear a
    /// key.
    /// </summary>
    public async Task<bool> SetOpenClawSessionKeyAsync(string sessionId, string sessionKey, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionKey);

        var session = await db.ChatSessions.FirstOrDefaultAsync(s => s.SessionId == sessionId, cancellationToken).ConfigureAwait(false);
        if (session is null)
        {
            return false;
        }

        session.OpenClawSessionKey = sessionKey;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        logger.LogInformation("Bound chat session {SessionId} to OpenClaw session key {SessionKey}", sessionId, sessionKey);
        return true;
    }

    /// <summary>
    /// Reads the HermesSessionId column. As with the OpenClaw getter, a missing session and an
    /// unset id both return null.
    /// </summary>
    public async Task<string?> GetHermesSessionKeyAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);

        return await db.ChatSessions.Where(s => s.SessionId == sessionId).Select(s => s.HermesSessionId).FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces the stored HermesSessionId. A blank value is rejected, so this method cannot clear
    /// it.
    /// </summary>
    public async Task<bool> SetHermesSessionKeyAsync(string sessionId, string hermesSessionId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(hermesSessionId);

        var session = await db.ChatSessions.FirstOrDefaultAsync(s => s.SessionId == sessionId, cancellationToken).ConfigureAwait(false);
        if (session is null)
        {
            return false;
        }

        session.HermesSessionId = hermesSessionId;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        logger.LogInformation("Bound chat session {SessionId} to Hermes session id {HermesSessionId}", sessionId, hermesSessionId);
        return true;
    }

    /// <summary>
    /// Projects only the four override columns. Null means the session does not exist. An existing
    /// session always gives a record, even when all four values in it are null.
    /// </summary>
    public async Task<ChatSessionOverrides?> GetChatOverridesAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);

        var overrides = await db.ChatSessions.Where(s => s.SessionId == sessionId)
            .Select(s => new { s.OpenClawModelOverride, s.OpenClawModelOverridePendingApply, s.ThinkingLevelOverride, s.FastModeOverride })
            .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        return overrides is null
            ? null
            : new ChatSessionOverrides(overrides.OpenClawModelOverride, overrides.OpenClawModelOverridePendingApply, overrides.ThinkingLevelOverride, overrides.FastModeOverride);
    }

    /// <summary>
    /// A null model clears the override, and the log then shows "(default)". The pending-apply flag
    /// is stored in the same save, so the model and the flag are always written together.
    /// </summary>
    public async Task<bool> SetModelOverrideAsync(string sessionId, string? model, bool pendingApply, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);

        var session = await db.ChatSessions.FirstOrDefaultAsync(s => s.SessionId == sessionId, cancellationToken).ConfigureAwait(false);
        if (session is null)
        {
            return false;
        }

        session.OpenClawModelOverride = model;
        session.OpenClawModelOverridePendingApply = pendingApply;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        logger.LogInformation("Chat session {SessionId} model override set to {Model} (pendingApply={PendingApply})", sessionId, model ?? "(default)", pendingApply);
        return true;
    }

    /// <summary>
    /// Changes only the pending flag and leaves the model as it is. Unlike the other setters, it
    /// writes no log entry.
    /// </summary>
    public async Task<bool> SetModelOverridePendingApplyAsync(string sessionId, bool pending, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);

        var session = await db.ChatSessions.FirstOrDefaultAsync(s => s.SessionId == sessionId, cancellationToken).ConfigureAwait(false);
        if (session is null)
        {
            return false;
        }

        session.OpenClawModelOverridePendingApply = pending;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Both values are always overwritten. Passing null for one clears it, even if the caller only
    /// meant to change the other.
    /// </summary>
    public async Task<bool> SetTurnOptionOverridesAsync(string sessionId, string? thinkingLevel, string? fastMode, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);

        var session = await db.ChatSessions.FirstOrDefaultAsync(s => s.SessionId == sessionId, cancellationToken).ConfigureAwait(false);
        if (session is null)
        {
            return false;
        }

        session.ThinkingLevelOverride = thinkingLevel;
        session.FastModeOverride = fastMode;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        logger.LogInformation("Chat session {SessionId} turn options set: thinking={Thinking}, fastMode={FastMode}", sessionId, thinkingLevel ?? "(default)", fastMode ?? "(default)");
        return true;
    }

    /// <summary>
    /// An unknown or empty session gives an empty list. Messages are sorted by Timestamp in memory.
    /// Then all of their actions are fetched in one query and grouped by MessageId, so each message
    /// gets its own actions and messages without actions get an empty list.
    /// </summary>
    public async Task<IReadOnlyList<ChatMessage>> GetMessagesAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);

        var messages = await db.ChatMessages
            .Where(m => m.SessionId == sessionId)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var orderedMessages = messages.OrderBy(m => m.Timestamp).ToList();

        var messageIds = orderedMessages.Select(m => m.MessageId).ToList();
        var actions = await db.ProposedActions
            .Where(a => messageIds.Contains(a.MessageId))
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        var actionsByMessage = actions.GroupBy(a => a.MessageId).ToDictionary(g => g.Key, g => g.ToList());

        return orderedMessages.Select(m => ToMessageContract(m, actionsByMessage.GetValueOrDefault(m.MessageId, []))).ToList();
    }

    /// <summary>
    /// Builds on GetMessagesAsync, which also checks sessionId, and then attaches files fetched for
    /// all of those messages in one query. Files with no MessageId are left out by the filter.
    /// </summary>
    public async Task<IReadOnlyList<ChatMessage>> GetMessagesWithAttachmentsAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        var messages = await GetMessagesAsync(sessionId, cancellationToken).ConfigureAwait(false);
        var messageIds = messages.Select(m => m.MessageId).ToList();

        var files = await db.ChatFiles
            .Where(f => f.MessageId != null && messageIds.Contains(f.MessageId))
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // The null-forgiving operator holds because the query above kept only files whose
        // MessageId is not null.
        var filesByMessage = files.GroupBy(f => f.MessageId!).ToDictionary(
            g => g.Key,
            g => (IReadOnlyList<FileAttachment>)g.Select(ToFileAttachment).ToList());

        // Each message is copied with a with-expression, and messages without files get an empty
        // array rather than null.
        return messages.Select(m => m with
            {
                Attachments = filesByMessage.GetValueOrDefault(m.MessageId, Array.Empty<FileAttachment>())
            })
            .ToList();
    }

    /// <summary>
    /// Looks the message up by id alone, whatever session it belongs to. Its actions and files are
    /// loaded with two separate queries.
    /// </summary>
    public async Task<ChatMessage?> GetMessageWithAttachmentsAsync(string messageId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageId);

        var entity = await db.ChatMessages.FirstOrDefaultAsync(m => m.MessageId == messageId, cancellationToken).ConfigureAwait(false);
        if (entity is null)
        {
            return null;
        }

        var actions = await db.ProposedActions.Where(a => a.MessageId == messageId).ToListAsync(cancellationToken).ConfigureAwait(false);
        var files = await db.ChatFiles.Where(f => f.MessageId == messageId).ToListAsync(cancellationToken).ConfigureAwait(false);

        var message = ToMessageContract(entity, actions);
        return message with
        {
            Attachments = files.Select(ToFileAttachment).ToList()
        };
    }

    /// <summary>
    /// The row must match both ids, so a message from another session returns NotFound. The role is
    /// checked before anything is written, so usage is only ever stored on assistant messages.
    /// </summary>
    public async Task<SetMessageUsageOutcome> SetMessageUsageAsync(string sessionId, string messageId, ChatMessageUsage usage, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(messageId);
        ArgumentNullException.ThrowIfNull(usage);

        var entity = await db.ChatMessages.FirstOrDefaultAsync(m => m.MessageId == messageId && m.SessionId == sessionId, cancellationToken).ConfigureAwait(false);
        if (entity is null)
        {
            return SetMessageUsageOutcome.NotFound;
        }
        if (entity.Role != ChatMessageRole.Assistant)
        {
            return SetMessageUsageOutcome.NotAssistant;
        }

        // All six usage fields are overwritten together. ToMessageContract treats a non-null
        // UsageInputTokens as the sign that usage exists.
        entity.UsageInputTokens = usage.InputTokens;
        entity.UsageOutputTokens = usage.OutputTokens;
        entity.UsageCacheReadTokens = usage.CacheReadTokens;
        entity.UsageCacheWriteTokens = usage.CacheWriteTokens;
        entity.UsageCostUsd = usage.CostUsd;
        entity.UsageHasPricing = usage.HasPricing;

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return SetMessageUsageOutcome.Ok;
    }

    /// <summary>
    /// Unlike AddMessageAsync, this rejects empty or whitespace content, and it also maintains the
    /// session title.
    /// </summary>
    public async Task<ChatMessage> AddUserMessageAsync(string sessionId, string content, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(content);

        var now = clock.UtcNow;
        var entity = new ChatMessageEntity
        {
            MessageId = Guid.NewGuid().ToString("N"),
            SessionId = sessionId,
            Role = ChatMessageRole.User,
            Content = content,
            Timestamp = now
        };

        // The message is only staged here. It and the session changes below are written by the
        // single save at the end.
        db.ChatMessages.Add(entity);

        // Update session last message time
        var session = await db.ChatSessions.FirstOrDefaultAsync(s => s.SessionId == sessionId, cancellationToken).ConfigureAwait(false);
        // If the session is missing, the message is still inserted, just without a session update.
        if (session is not null)
        {
            session.LastMessageAt = now;
            // Only the exact "New Chat" placeholder is replaced. That includes a session the user
            // renamed to that same text.
            if (session.Title == "New Chat")
            {
                // Titles are cut at 80 UTF-16 characters. For example, 100-character content
                // becomes its first 80 characters plus "…", while 80-character content is kept
                // whole.
                session.Title = content.Length > 80 ? content[..80] + "…" : content;
            }
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // A new user message has no proposed actions and no usage, so Usage in the result is null.
        return ToMessageContract(entity, []);
    }

    /// <summary>
    /// Assistant messages may carry proposed actions, which AddMessageAsync stores with the
    /// message.
    /// </summary>
    public async Task<ChatMessage> AddAssistantMessageAsync(string sessionId, string content, IReadOnlyList<ProposedAction>? proposedActions = null, string? correlationId = null, CancellationToken cancellationToken = default)
    {
        return await AddMessageAsync(sessionId, ChatMessageRole.Assistant, content, proposedActions, correlationId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// System messages are always stored without proposed actions.
    /// </summary>
    public async Task<ChatMessage> AddSystemMessageAsync(string sessionId, string content, string? correlationId = null, CancellationToken cancellationToken = default)
    {
        return await AddMessageAsync(sessionId, ChatMessageRole.System, content, null, correlationId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared insert path for assistant and system messages. It stages the message, any action rows
    /// and the session's LastMessageAt, then saves them together. A missing session does not stop
    /// the insert.
    /// </summary>
    private async Task<ChatMessage> AddMessageAsync(string sessionId, ChatMessageRole role, string content, IReadOnlyList<ProposedAction>? proposedActions, string? correlationId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        // Empty text is allowed: an assistant turn may carry only proposed actions or images.
        ArgumentNullException.ThrowIfNull(content);

        var now = clock.UtcNow;
        // The id is generated before the save so the action rows below can point to it.
        var messageId = Guid.NewGuid().ToString("N");
        var messageEntity = new ChatMessageEntity
        {
            MessageId = messageId,
            SessionId = sessionId,
            Role = role,
            Content = content,
            Timestamp = now,
            CorrelationId = correlationId
        };

        db.ChatMessages.Add(messageEntity);

        var actionEntities = new List<ProposedActionEntity>();
        if (proposedActions is not null && proposedActions.Count > 0)
        {
            foreach (var action in proposedActions)
            {
                // Every new action starts as Proposed, whatever Status the input carries, and
                // ApprovalId and CanonicalActionHash are not copied over. A blank CorrelationId is
                // replaced with a new Guid in "N" format.
                var actionEntity = new ProposedActionEntity
                {
                    ActionId = action.ActionId,
                    MessageId = messageId,
                    Tool = action.Tool,
                    Action = action.Action,
                    ArgumentsJson = System.Text.Json.JsonSerializer.Serialize(action.Arguments),
                    Description = action.Description,
                    Status = ProposedActionStatus.Proposed,
                    CorrelationId = string.IsNullOrWhiteSpace(action.CorrelationId) ? Guid.NewGuid().ToString("N") : action.CorrelationId
                };

                db.ProposedActions.Add(actionEntity);
                // The entities are also kept in a local list so the returned contract includes
                // them without reading them back from the database.
                actionEntities.Add(actionEntity);
            }
        }

        var session = await db.ChatSessions.FirstOrDefaultAsync(s => s.SessionId == sessionId, cancellationToken).ConfigureAwait(false);
        if (session is not null)
        {
            session.LastMessageAt = now;
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return ToMessageContract(messageEntity, actionEntities);
    }

    /// <summary>
    /// Returns null for an unknown id. If the stored JSON deserializes to null (the literal
    /// "null"), Arguments becomes an empty dictionary instead.
    /// </summary>
    public async Task<ProposedAction?> GetProposedActionAsync(string actionId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(actionId);

        var entity = await db.ProposedActions.FirstOrDefaultAsync(a => a.ActionId == actionId, cancellationToken).ConfigureAwait(false);
        if (entity is null)
        {
            return null;
        }

        return new ProposedAction
        {
            ActionId = entity.ActionId,
            MessageId = entity.MessageId,
            Tool = entity.Tool,
            Action = entity.Action,
            Arguments = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(entity.ArgumentsJson) ?? new Dictionary<string, string>(),
            Description = entity.Description,
            Status = entity.Status,
            ApprovalId = entity.ApprovalId,
            CorrelationId = entity.CorrelationId,
            CanonicalActionHash = entity.CanonicalActionHash
        };
    }

    /// <summary>
    /// Attaches the action to the session's newest assistant message and returns that message's id.
    /// Returns null when the session has no assistant message.
    /// </summary>
    public async Task<string?> AppendProposedActionAsync(string sessionId, ProposedAction action, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentNullException.ThrowIfNull(action);

        var assistantMessages = await db.ChatMessages.Where(m => m.SessionId == sessionId && m.Role == ChatMessageRole.Assistant).ToListAsync(cancellationToken).ConfigureAwait(false);
        // All of the session's assistant messages are loaded and then sorted by Timestamp in
        // memory to find the newest one.
        var messageId = assistantMessages.OrderByDescending(m => m.Timestamp).Select(m => m.MessageId).FirstOrDefault();
        if (messageId is null)
        {
            return null;
        }

        // The existence check is on ActionId alone, across all messages. If the action already
        // exists nothing is written, but the newest assistant message's id is still logged and
        // returned.
        var exists = await db.ProposedActions.AnyAsync(a => a.ActionId == action.ActionId, cancellationToken).ConfigureAwait(false);
        if (!exists)
        {
            // Unlike AddMessageAsync, this keeps the incoming Status, ApprovalId and
            // CanonicalActionHash.
            db.ProposedActions.Add(new ProposedActionEntity
            {
                ActionId = action.ActionId,
                MessageId = messageId,
                Tool = action.Tool,
                Action = action.Action,
                ArgumentsJson = System.Text.Json.JsonSerializer.Serialize(action.Arguments),
                Description = action.Description,
                Status = action.Status,
                ApprovalId = action.ApprovalId,
                CorrelationId = string.IsNullOrWhiteSpace(action.CorrelationId) ? Guid.NewGuid().ToString("N") : action.CorrelationId,
                CanonicalActionHash = action.CanonicalActionHash
            });

            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        logger.LogInformation("Appended proposed action {ActionId} to message {MessageId} in session {SessionId}", action.ActionId, messageId, sessionId);
        return messageId;
    }

    /// <summary>
    /// Status is always set. Each optional value overwrites only when it is not null, so passing
    /// null keeps the stored value and none of them can be cleared here. Returns false for an
    /// unknown action.
    /// </summary>
    public async Task<bool> UpdateProposedActionStatusAsync(string actionId, ProposedActionStatus status, string? approvalId = null, string? correlationId = null, string? canonicalActionHash = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(actionId);

        var entity = await db.ProposedActions.FirstOrDefaultAsync(a => a.ActionId == actionId, cancellationToken).ConfigureAwait(false);
        if (entity is null)
        {
            return false;
        }

        entity.Status = status;
        if (approvalId is not null)
        {
            entity.ApprovalId = approvalId;
        }
        if (correlationId is not null)
        {
            entity.CorrelationId = correlationId;
        }
        if (canonicalActionHash is not null)
        {
            entity.CanonicalActionHash = canonicalActionHash;
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        logger.LogInformation("Updated proposed action {ActionId} to {Status}", actionId, status);
        return true;
    }

    /// <summary>
    /// Sets the same status on every action linked to the approval id. When none match it returns
    /// an empty array and skips the save.
    /// </summary>
    public async Task<IReadOnlyList<ProposedAction>> UpdateProposedActionStatusByApprovalIdAsync(string approvalId, ProposedActionStatus status, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(approvalId);

        var entities = await db.ProposedActions
            .Where(a => a.ApprovalId == approvalId)
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        if (entities.Count == 0)
        {
            return Array.Empty<ProposedAction>();
        }

        foreach (var entity in entities)
        {
            entity.Status = status;
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        logger.LogInformation("Updated {Count} proposed action(s) linked to approval {ApprovalId} to {Status}", entities.Count, approvalId, status);

        // The returned contracts are built from the tracked entities after the save, so they show
        // the new status.
        return entities.Select(e => new ProposedAction
        {
            ActionId = e.ActionId,
            MessageId = e.MessageId,
            Tool = e.Tool,
            Action = e.Action,
            Arguments = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(e.ArgumentsJson) ?? new Dictionary<string, string>(),
            Description = e.Description,
            Status = e.Status,
            ApprovalId = e.ApprovalId,
            CorrelationId = e.CorrelationId,
            CanonicalActionHash = e.CanonicalActionHash
        }).ToList();
    }

    /// <summary>
    /// Looks only at the first four messages by timestamp. It needs at least two of them, including
    /// at least one user and one assistant message. On success it overwrites any current title,
    /// including one set by a rename.
    /// </summary>
    public async Task<bool> AutoTitleSessionAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        var session = await db.ChatSessions.FirstOrDefaultAsync(s => s.SessionId == sessionId, cancellationToken).ConfigureAwait(false);
        if (session is null)
        {
            return false;
        }

        var messages = await db.ChatMessages
            .Where(m => m.SessionId == sessionId)
            .OrderBy(m => m.Timestamp)
            .Take(4)
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        if (messages.Count < 2)
        {
            return false;
        }

        // Within those four messages, the earliest user message and the earliest assistant message
        // are used as the title sources.
        var firstUser = messages.FirstOrDefault(m => m.Role == ChatMessageRole.User);
        var firstAssistant = messages.FirstOrDefault(m => m.Role == ChatMessageRole.Assistant);

        if (firstUser is null || firstAssistant is null)
        {
            return false;
        }

        var newTitle = GenerateTitle(firstUser.Content, firstAssistant.Content);
        session.Title = newTitle;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Starts from the trimmed user text. Short text is replaced by a line from the assistant
    /// reply, and the result is kept to roughly 50 characters.
    /// </summary>
    private static string GenerateTitle(string userContent, string assistantContent)
    {
        // Simple title extraction: first meaningful thing from user message
        var title = userContent.Trim();

        // If it's a greeting or very short, use assistant's intro
        var isGreeting = title.Length < 15 || 
                         title.Equals("hello", StringComparison.OrdinalIgnoreCase) ||
                         title.Equals("hi", StringComparison.OrdinalIgnoreCase) ||
                         title.Equals("hey", StringComparison.OrdinalIgnoreCase);

        // Any trimmed user text under 15 characters counts as a greeting. For example, with "hi
        // there" and an assistant reply "Sure!\nHere is your summary", the line "Sure!" is skipped
        // because it is too short and "Here is your summary" becomes the title.
        if (isGreeting && !string.IsNullOrWhiteSpace(assistantContent))
        {
            var firstLine = assistantContent.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault(l => l.Trim().Length > 10)?.Trim();
            
            // If no assistant line is longer than 10 characters after trimming, the short user
            // text is kept.
            title = firstLine ?? title;
        }

        // Truncate to max length
        if (title.Length > 50)
        {
            // LastIndexOf with a start index of 50 searches backward from position 50, so the cut
            // lands on the last space at or before it.
            var cutoff = title.LastIndexOf(' ', 50);
            // For a 70-character title whose last space before position 50 is at index 34, the
            // result is the first 34 characters plus "…". If that space is at index 20 or earlier,
            // or there is none (-1), the title is cut hard at 50 characters.
            title = cutoff > 20 ? title[..cutoff] + "…" : title[..50] + "…";
        }

        return title;
    }

    /// <summary>
    /// The message count is not stored on the session, so each caller works it out and passes it
    /// in.
    /// </summary>
    private static ChatSession ToContract(ChatSessionEntity entity, int messageCount) => new()
    {
        SessionId = entity.SessionId,
        Title = entity.Title,
        CreatedAt = entity.CreatedAt,
        LastMessageAt = entity.LastMessageAt,
        MessageCount = messageCount,
        AgentId = entity.AgentId
    };

    /// <summary>
    /// Copies the file row field for field. The callers set the result as the message's
    /// attachments.
    /// </summary>
    private static FileAttachment ToFileAttachment(ChatFileEntity f) => new()
    {
        FileId = f.FileId,
        MessageId = f.MessageId,
        FileName = f.FileName,
        ContentType = f.ContentType,
        SizeBytes = f.SizeBytes,
        StoragePath = f.StoragePath
    };

    /// <summary>
    /// Attachments are not set here; the two attachment methods add them with a with-copy. Usage is
    /// built only when UsageInputTokens is present, and then missing counts become 0 and a missing
    /// HasPricing becomes false.
    /// </summary>
    private static ChatMessage ToMessageContract(ChatMessageEntity entity, List<ProposedActionEntity> actions) => new()
    {
        MessageId = entity.MessageId,
        SessionId = entity.SessionId,
        Role = entity.Role,
        Content = entity.Content,
        Timestamp = entity.Timestamp,
        ProposedActions = actions.Select(a => new ProposedAction
        {
            ActionId = a.ActionId,
            MessageId = a.MessageId,
            Tool = a.Tool,
            Action = a.Action,
            Arguments = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(a.ArgumentsJson) ?? new Dictionary<string, string>(),
            Description = a.Description,
            Status = a.Status,
            ApprovalId = a.ApprovalId,
            CorrelationId = a.CorrelationId,
            CanonicalActionHash = a.CanonicalActionHash
        }).ToList(),
        CorrelationId = entity.CorrelationId,
        Usage = entity.UsageInputTokens is not null
            ? new ChatMessageUsage
            {
                InputTokens = entity.UsageInputTokens.Value,
                OutputTokens = entity.UsageOutputTokens ?? 0,
                CacheReadTokens = entity.UsageCacheReadTokens ?? 0,
                CacheWriteTokens = entity.UsageCacheWriteTokens ?? 0,
                CostUsd = entity.UsageCostUsd,
                HasPricing = entity.UsageHasPricing ?? false
            }
            : null
    };
}
