namespace NorvaNo.GatewayServer.Cost.PromptCache;

/// <summary>A retention value the operator set himself in OpenClaw's config.</summary>
public sealed record OperatorRetentionOverride(string Scope, string Target, string Value);
