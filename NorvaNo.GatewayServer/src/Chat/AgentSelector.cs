namespace NorvaNo.GatewayServer.Chat;

public static class AgentSelector
{
    public const string OpenClaw = "openclaw";
    public const string Hermes = "hermes";

    public static string ResolveEffectiveAgent(string? sessionAgentId, string? activeAgent)
    {
        var resolved = string.IsNullOrWhiteSpace(sessionAgentId) ? activeAgent : sessionAgentId;
        return string.Equals(resolved, Hermes, StringComparison.OrdinalIgnoreCase) ? Hermes : OpenClaw;
    }

    public static bool IsHermes(string? sessionAgentId, string? activeAgent)
    {
        return ResolveEffectiveAgent(sessionAgentId, activeAgent) == Hermes;
    }
}
