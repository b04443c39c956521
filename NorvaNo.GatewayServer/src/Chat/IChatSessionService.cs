/*
 * Declares the store behind chat state: sessions, their per-runtime session keys and overrides,
 * their messages and the proposed actions attached to those messages. The chat code resolves it
 * from a service scope, as HermesChatClient and OpenClawChatAdminService do. Most members address
 * a session by its id, while message and action members take the message's or action's own id.
 */
using NorvaNo.Contracts.Chat;

namespace NorvaNo.GatewayServer.Chat;

/// <summary>Chat sessions, messages and proposed actions kept in the gateway database.</summary>
public interface IChatSessionService
{
    Task<ChatSession> CreateSessionAsync(string? title = null, string? agentId = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ChatSession>> GetSessionsAsync(CancellationToken cancellationToken = default);
    Task<ChatSession?> GetSessionAsync(string sessionId, CancellationToken cancellationToken = default);
    Task<bool> DeleteSessionAsync(string sessionId, CancellationToken cancellationToken = default);
    Task<bool> RenameSessionAsync(string sessionId, string newTitle, CancellationToken cancellationToken = default);
    /// <summary>
    /// Each session keeps a key per runtime; OpenClawChatAdminService treats a blank OpenClaw key
    /// as the conversation not having reached OpenClaw yet.
    /// </summary>
    Task<string?> GetOpenClawSessionKeyAsync(string sessionId, CancellationToken cancellationToken = default);
    Task<bool> SetOpenClawSessionKeyAsync(string sessionId, string sessionKey, CancellationToken cancellationToken = default);
    Task<string?> GetHermesSessionKeyAsync(string sessionId, CancellationToken cancellationToken = default);
    Task<bool> SetHermesSessionKeyAsync(string sessionId, string hermesSessionId, CancellationToken cancellationToken = default);
    Task<ChatSessionOverrides?> GetChatOverridesAsync(string sessionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The model and its pending flag are written together; OpenClawChatAdminService stores pending
    /// when the model could not be applied and, after a successful retry, clears only the flag
    /// through SetModelOverridePendingApplyAsync, keeping the model.
    /// </summary>
    Task<bool> SetModelOverrideAsync(string sessionId, string? model, bool pendingApply, CancellationToken cancellationToken = default);
    Task<bool> SetModelOverridePendingApplyAsync(string sessionId, bool pending, CancellationToken cancellationToken = default);
    Task<bool> SetTurnOptionOverridesAsync(string sessionId, string? thinkingLevel, string? fastMode, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ChatMessage>> GetMessagesAsync(string sessionId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ChatMessage>> GetMessagesWithAttachmentsAsync(string sessionId, CancellationToken cancellationToken = default);
    Task<ChatMessage?> GetMessageWithAttachmentsAsync(string messageId, CancellationToken cancellationToken = default);
    Task<SetMessageUsageOutcome> SetMessageUsageAsync(string sessionId, string messageId, ChatMessageUsage usage, CancellationToken cancellationToken = default);
    Task<ChatMessage> AddUserMessageAsync(string sessionId, string content, CancellationToken cancellationToken = default);
    Task<ChatMessage> AddAssistantMessageAsync(string sessionId, string content, IReadOnlyList<ProposedAction>? proposedActions = null, string? correlationId = null, CancellationToken cancellationToken = default);
    Task<ChatMessage> AddSystemMessageAsync(string sessionId, string content, string? correlationId = null, CancellationToken cancellationToken = default);
    Task<ProposedAction?> GetProposedActionAsync(string actionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a string or null rather than a bool, so the result carries an id of the appended
    /// action or null.
    /// </summary>
    Task<string?> AppendProposedActionAsync(string sessionId, ProposedAction action, CancellationToken cancellationToken = default);
    /// <summary>
    /// The approval, correlation and action-hash values are optional and can be recorded with the
    /// status change.
    /// </summary>
    Task<bool> UpdateProposedActionStatusAsync(string actionId, ProposedActionStatus status, string? approvalId = null, string? correlationId = null, string? canonicalActionHash = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a list, so one approval id may match and update more than one proposed action.
    /// </summary>
    Task<IReadOnlyList<ProposedAction>> UpdateProposedActionStatusByApprovalIdAsync(string approvalId, ProposedActionStatus status, CancellationToken cancellationToken = default);
    Task<bool> AutoTitleSessionAsync(string sessionId, CancellationToken cancellationToken = default);
}
