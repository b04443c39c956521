using System.Text.Json.Serialization;

namespace NorvaNo.Contracts.Chat;

/// <summary>
/// Token/cost usage for a single chat message. Populated only for the assistant
/// message that a request produced. <see cref="HasPricing" /> is false when the
/// model or provider has no recognized rate card, in which case <see cref="CostUsd" />
/// is null and the UI must not invent a dollar figure.
/// </summary>
public sealed record ChatMessageUsage
{
    /// <summary>
    /// Token counts are long so totals summed across many messages do not overflow an int.
    /// </summary>
    public required long InputTokens { get; init; }
    public required long OutputTokens { get; init; }
    public required long CacheReadTokens { get; init; }
    public required long CacheWriteTokens { get; init; }
    /// <summary>
    /// Null whenever HasPricing is false; a zero here is a real computed cost, not an unknown one.
    /// </summary>
    public double? CostUsd { get; init; }
    public required bool HasPricing { get; init; }
}

/// <summary>
/// An AI-proposed action held for explicit user approval before it runs.
/// </summary>
public sealed record ProposedAction
{
    /// <summary>
    /// Part of the canonical hash input, so it must stay unchanged between propose and approve.
    /// </summary>
    public required string ActionId { get; init; }
    public required string MessageId { get; init; }
    public required string Tool { get; init; }
    public required string Action { get; init; }
    /// <summary>
    /// String-to-string only, so any structured argument must already be flattened to text; the
    /// canonical hash sorts these keys, so insertion order does not matter.
    /// </summary>
    public required IReadOnlyDictionary<string, string> Arguments { get; init; }
    public string? Description { get; init; }
    /// <summary>
    /// Not required, so an unset value is the enum's default member; callers relying on a specific
    /// initial status must set it explicitly.
    /// </summary>
    public ProposedActionStatus Status { get; init; }
    /// <summary>
    /// ID of the PendingApproval row the server minted when this action was
    /// proposed. Echo it back on ExecutePendingActionRequest.ApprovedElevationId
    /// so the server can verify and consume it.
    /// </summary>
    public string? ApprovalId { get; init; }
    /// <summary>
    /// The chat correlation id this action was proposed under. Echo back on
    /// the approve request so the approval is audited as part of the same chain.
    /// </summary>
    public string? CorrelationId { get; init; }
    /// <summary>
    /// Server-minted SHA256 over (ActionId, Tool, Action, sorted Args). Echo
    /// back on the approve request so the server can verify the action
    /// payload was not tampered with between propose and approve.
    /// </summary>
    public string? CanonicalActionHash { get; init; }
}

/// <summary>
/// A file attached to a chat message.
/// </summary>
public sealed record FileAttachment
{
    public required string FileId { get; init; }
    public required string MessageId { get; init; }
    public required string FileName { get; init; }
    public required string ContentType { get; init; }
    public required long SizeBytes { get; init; }
    /// <summary>
    /// Server-side location of the stored bytes; FileId, not this path, is what SendMessageRequest
    /// references.
    /// </summary>
    public required string StoragePath { get; init; }
}

/// <summary>
/// Request to send a new message in an existing session.
/// </summary>
public sealed record SendMessageRequest
{
    public required string Content { get; init; }
    /// <summary>
    /// Not required, so a request built without setting it leaves this null rather than empty;
    /// callers must treat null as no attachments.
    /// </summary>
    public IReadOnlyList<string>? FileIds { get; init; }
}

/// <summary>
/// Server-internal carrier for an image the model generated (Grok image model,
/// routed through <see cref="IUnifiedLlmClient.GenerateImageAsync"/>). Mirrors
/// the tool-output artifact convention in LlmTools (<see cref="ToolExecutionResult.Attachment"/>):
/// the bytes travel separately and are never spliced into
/// <see cref="StreamComplete.FullContent"/> — a base64/data-URL blob must not
/// be persisted as message content. Consumed by ChatService (which persists it
/// as a FileAttachment row and stashes the ID on the assistant message's
/// Metadata.Attachments, matching the user-upload convention); it never
/// crosses the wire to a client and does not appear on <see cref="StreamComplete"/>.
/// </summary>
public sealed record GeneratedImageAttachment
{
    /// <summary>The generated image bytes, or null when the provider returned
    /// only a <see cref="GeneratedImageAttachment.Caption"/> so far (a later
    /// contribution-completion event can carry the bytes).</summary>
    public required byte[]? Data { get; init; }
    /// <summary>
    /// Required even while Data is null, so a caption-only event still declares the type of the
    /// bytes that follow.
    /// </summary>
    public required string ContentType { get; init; }
    /// <summary>
    /// Optional; when absent, whoever persists the image has to choose a name itself.
    /// </summary>
    public string? FileName { get; init; }
    /// <summary>Assistant-text accompanying the image (revised prompt,
    /// description, etc.) — distinct from <see cref="StreamContribution.Text"/>
    /// (the latter is only the model's thinking blocks; see that docstring).</summary>
    public string? Caption { get; init; }
}

/// <summary>
/// A single tool invocation lifecycle event, surfaced from the agent loop
/// to the chat stream so a consumer can show a human-readable activity
/// timeline instead of a silent spinner. It is not the reply text; it is a
/// side-channel event emitted as the loop executes tools.
/// </summary>
public sealed record ChatToolActivity
{
    /// <summary>Lifecycle phase of the invocation.</summary>
    public required string Phase { get; init; }
    /// <summary>
    /// Required on every phase, so a progress or end event can be rendered even when ToolCallId is
    /// missing.
    /// </summary>
    public required string ToolName { get; init; }
    /// <summary>Correlates start/progress/end of the same invocation.</summary>
    public string? ToolCallId { get; init; }
    /// <summary>Bounded human-readable arg summary (e.g. a search query).</summary>
    public string? ArgsSummary { get; init; }
    /// <summary>Completion status of the invocation.</summary>
    public string? Status { get; init; }
    /// <summary>Completion only — whether the invocation failed.</summary>
    public bool? IsError { get; init; }
}
