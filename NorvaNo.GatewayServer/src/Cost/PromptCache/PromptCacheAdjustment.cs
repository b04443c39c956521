namespace NorvaNo.GatewayServer.Cost.PromptCache;

/// <summary>One prompt-cache value changed in an agent's config, and why.</summary>
public sealed record PromptCacheAdjustment(DateTimeOffset At, string AgentId, string Path, string? OldValue, string? NewValue, string Reason);
