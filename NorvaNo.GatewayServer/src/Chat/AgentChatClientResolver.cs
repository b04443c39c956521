using NorvaNo.Contracts;
using NorvaNo.GatewayServer.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.Chat;

/// <summary>
/// Chat-route selection. One central router: an optional
/// per-request selector overrides the settings <c>activeAgent</c>; the
/// final <see cref="IAgentChatClient"/> implementation owns everything
/// runtime-specific. The OpenClaw client is the default (current
/// behaviour); POST /api/chat/messages resolves through this router, and
/// with OpenClaw selected it is byte-for-byte the previous
/// <see cref="OpenClawWsChatClient"/> path.
/// </summary>
public sealed class AgentChatClientResolver : IAgentChatClientResolver
{
    private readonly IServiceProvider serviceProvider;
    private readonly IOptions<GatewayOptions> options;
    private readonly ILogger<AgentChatClientResolver> logger;

    public AgentChatClientResolver(
        IServiceProvider serviceProvider,
        IOptions<GatewayOptions> options,
        ILogger<AgentChatClientResolver> logger)
    {
        this.serviceProvider = serviceProvider;
        this.options = options;
        this.logger = logger;
    }

    public IAgentChatClient Resolve() => Resolve(null);

    /// <summary>
    /// A null, empty or whitespace agentId defers to the configured ActiveAgent; any other value
    /// wins even if unknown.
    /// </summary>
    public IAgentChatClient Resolve(string? agentId)
    {
        var selector = string.IsNullOrWhiteSpace(agentId)
            ? options.Value.ActiveAgent
            : agentId;

        // Case-insensitive, so "Hermes" and "HERMES" both select the Hermes client.
        if (string.Equals(selector, "hermes", StringComparison.OrdinalIgnoreCase))
        {
            return serviceProvider.GetRequiredService<HermesChatClient>();
        }

        // An empty or unknown selector stays on OpenClaw: a request that
        // names no known runtime must never switch
        // the chat landing as a side effect.
        if (!string.IsNullOrWhiteSpace(selector)
            && !string.Equals(selector, "openclaw", StringComparison.OrdinalIgnoreCase))
        {
            // Only a non-blank name other than openclaw is logged; a blank selector falls back
            // silently.
            logger.LogWarning(
                "Unknown chat agent selector '{Selector}'; falling back to OpenClaw.",
                selector);
        }

        // GetRequiredService throws if the client is not registered, rather than returning null.
        return serviceProvider.GetRequiredService<OpenClawWsChatClient>();
    }

    /// <summary>
    /// Matches the two names Resolve recognises; null or blank gives false, even though Resolve
    /// accepts those.
    /// </summary>
    public bool IsKnownAgent(string? agentId) =>
        string.Equals(agentId, "openclaw", StringComparison.OrdinalIgnoreCase)
        || string.Equals(agentId, "hermes", StringComparison.OrdinalIgnoreCase);
}
