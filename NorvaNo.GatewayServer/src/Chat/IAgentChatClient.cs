using NorvaNo.Contracts.Chat;

namespace NorvaNo.GatewayServer.Chat;

/// <summary>One agent runtime's chat: the reply to the last user message of the history, as stream events.</summary>
public interface IAgentChatClient
{
    IAsyncEnumerable<ChatStreamEvent> StreamResponseAsync(
        IReadOnlyList<ChatMessage> history,
        CancellationToken cancellationToken = default);
}
