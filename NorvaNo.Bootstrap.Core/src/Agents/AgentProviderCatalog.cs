using System.Text.Json;

namespace NorvaNo.Bootstrap.Core.Agents;

/// <summary>
/// The providers each agent may be set up with, from the embedded allowlist
/// (<c>Resources/agent-providers.json</c>).
/// </summary>
public static class AgentProviderCatalog
{
    private const string ResourceName = "NorvaNo.Bootstrap.Core.Resources.agent-providers.json";

    private static readonly Lazy<AllowlistRoot> s_root = new(Load);

    public sealed record AllowlistRoot
    {
        public Dictionary<string, AgentAllowlist> Agents { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    }

    public sealed record AgentAllowlist
    {
        public bool SupportsCustom { get; init; }

        public IReadOnlyList<AgentProviderInfo> Providers { get; init; } = Array.Empty<AgentProviderInfo>();
    }

    /// <summary>The agent's providers in allowlist order; empty for an unknown agent.</summary>
    public static IReadOnlyList<AgentProviderInfo> GetProviders(string agentId) =>
        s_root.Value.Agents.TryGetValue(agentId, out var agent) ? agent.Providers : Array.Empty<AgentProviderInfo>();

    public static AgentProviderInfo? Find(string agentId, string providerId) =>
        GetProviders(agentId).FirstOrDefault(p => string.Equals(p.Id, providerId, StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether the agent takes a custom (OpenAI-compatible) provider beyond the list.</summary>
    public static bool SupportsCustom(string agentId) =>
        s_root.Value.Agents.TryGetValue(agentId, out var agent) && agent.SupportsCustom;

    private static AllowlistRoot Load()
    {
        using var stream = typeof(AgentProviderCatalog).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Embedded resource '{ResourceName}' not found.");
        var root = JsonSerializer.Deserialize(stream, AgentProvidersJsonContext.Default.AllowlistRoot)
            ?? throw new InvalidOperationException($"Embedded resource '{ResourceName}' is empty.");
        // The dictionary from JSON compares case-sensitively; agent ids are matched ignoring case.
        return root with { Agents = new Dictionary<string, AgentAllowlist>(root.Agents, StringComparer.OrdinalIgnoreCase) };
    }
}
