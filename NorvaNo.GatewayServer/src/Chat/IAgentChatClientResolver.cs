namespace NorvaNo.GatewayServer.Chat;

/// <summary>Picks the chat client of a session's agent (the active agent when none is named).</summary>
public interface IAgentChatClientResolver
{
    IAgentChatClient Resolve();

    IAgentChatClient Resolve(string? agentId);

    bool IsKnownAgent(string? agentId);
}
