/*
 * Immutable chat session summary in which only SessionId is required and the other fields take
 * defaults.
 */
using System;

#nullable enable

namespace NorvaNo.Contracts.Chat
{
    // ── ChatSession ──

    public sealed record ChatSession
    {
        public required string SessionId { get; init; }
        public string Title { get; init; } = "New Chat";
        public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
        /// <summary>
        /// This has no default and stays null unless set, unlike CreatedAt.
        /// </summary>
        public DateTimeOffset? LastMessageAt { get; init; }
        public int MessageCount { get; init; }
        public string? AgentId { get; init; }
    }
}
