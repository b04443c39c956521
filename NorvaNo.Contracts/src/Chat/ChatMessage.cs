/*
 * Immutable record of one chat message: the initializer must set the identifiers, role and
 * content, and the rest is optional.
 */
using System;
using System.Collections.Generic;

#nullable enable

namespace NorvaNo.Contracts.Chat
{
    // ── ChatMessage ──

    public sealed record ChatMessage
    {
        public required string MessageId { get; init; }
        public required string SessionId { get; init; }
        public required ChatMessageRole Role { get; init; }
        public required string Content { get; init; }
        /// <summary>
        /// Set to the UTC time of creation unless given.
        /// </summary>
        public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;
        /// <summary>
        /// Both lists default to empty arrays, so unset ones read as empty rather than null.
        /// </summary>
        public IReadOnlyList<ProposedAction> ProposedActions { get; init; } = Array.Empty<ProposedAction>();
        public string? CorrelationId { get; init; }
        public IReadOnlyList<FileAttachment> Attachments { get; init; } = Array.Empty<FileAttachment>();
        public ChatMessageUsage? Usage { get; init; }
    }
}
