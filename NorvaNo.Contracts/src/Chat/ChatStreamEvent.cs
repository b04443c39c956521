using System.Text.Json.Serialization;

namespace NorvaNo.Contracts.Chat;

/// <summary>
/// One Server-Sent-Events frame of a streamed chat reply.
/// <see cref="Type"/> is the discriminator: <c>delta</c> / <c>replace</c>
/// carry streamed reply text, <c>proposed-action</c> a gated tool result,
/// <c>generated-image</c> an AI-generated image, <c>attachment-available</c>
/// a file attachment surfaced by a tool result, <c>tool-activity</c> a tool-loop
/// progress note, <c>heard</c> a voice turn's transcript, <c>done</c> ends a
/// successful turn, and <c>error</c> carries a sanitized message.
/// </summary>
public sealed record ChatStreamEvent
{
    /// <summary>
    /// <c>delta</c>, <c>replace</c>, <c>proposed-action</c>,
    /// <c>generated-image</c>, <c>attachment-available</c>,
    /// <c>tool-activity</c>, <c>heard</c>, <c>done</c> or <c>error</c>.
    /// </summary>
    public required string Type { get; init; }

    /// <summary>The text increment carried by a <c>delta</c> frame; absent otherwise.</summary>
    public string? TextDelta { get; init; }

    /// <summary>
    /// Diagnostic only: <c>true</c> on a <c>replace</c> frame, whose text
    /// supersedes the partial text streamed so far. Absent otherwise.
    /// </summary>
    public bool? Replace { get; init; }

    /// <summary>The gated action of a <c>proposed-action</c> frame; absent otherwise.</summary>
    public ProposedAction? ProposedAction { get; init; }

    /// <summary>
    /// The AI-generated image of a <c>generated-image</c> frame; absent otherwise.
    /// </summary>
    /// <remarks>
    /// Never written by JSON serialization.
    /// </remarks>
    [JsonIgnore]
    public GeneratedImageAttachment? GeneratedImage { get; init; }

    /// <summary>
    /// The file attachment of an <c>attachment-available</c> frame; absent otherwise.
    /// </summary>
    public FileAttachment? Attachment { get; init; }

    /// <summary>The tool-loop activity note of a <c>tool-activity</c> frame; absent otherwise.</summary>
    public ChatToolActivity? ToolActivity { get; init; }

    /// <summary>The sanitized failure text carried by an <c>error</c> frame; absent otherwise.</summary>
    public string? Error { get; init; }

    /// <summary>
    /// A live progress label shown while the reply is still empty; absent otherwise.
    /// </summary>
    public string? Status { get; init; }

    /// <summary>
    /// <see langword="true"/> when the turn failed because the configured
    /// inference provider could not be reached, rather than because of a
    /// malformed request. Absent (<see langword="null"/>) otherwise.
    /// </summary>
    public bool? Unreachable { get; init; }

    /// <summary>
    /// The identifier of the chat message this frame belongs to; absent when unassigned.
    /// </summary>
    public string? MessageId { get; init; }

    /// <summary>
    /// The raw error text behind an already-sanitized <c>error</c> frame, for
    /// detail views only. It is not sanitized itself: any surface displaying it
    /// must HTML-encode it.
    /// </summary>
    public string? DiagnosticDetail { get; init; }

    /// <summary>
    /// <see langword="true"/> when the turn failed because the AI provider is
    /// not set up (for example a missing API key), so the user should be sent
    /// to Settings. Absent (<see langword="null"/>) otherwise.
    /// </summary>
    public bool? NavigateToSettings { get; init; }

    /// <summary>
    /// Where the user creates or finds this provider's API key. Absent
    /// (<see langword="null"/>) unless <see cref="NavigateToSettings"/> is set.
    /// </summary>
    public string? ProviderApiKeyUrl { get; init; }

    /// <summary>
    /// Where the user checks credits/payment for this provider. Absent
    /// (<see langword="null"/>) unless <see cref="NavigateToSettings"/> is set.
    /// </summary>
    public string? ProviderBillingUrl { get; init; }
}
