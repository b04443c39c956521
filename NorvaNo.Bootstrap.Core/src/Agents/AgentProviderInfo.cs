namespace NorvaNo.Bootstrap.Core.Agents;

/// <summary>
/// One provider an agent may be set up with (the embedded provider allowlist).
/// </summary>
public sealed record AgentProviderInfo
{
    /// <summary>The agent's own provider id.</summary>
    public string Id { get; init; } = "";

    public string DisplayName { get; init; } = "";

    /// <summary>The provider id in the model catalog; null when the catalog has none.</summary>
    public string? CatalogId { get; init; }

    /// <summary>apikey, oauth, aws, local or custom.</summary>
    public string Auth { get; init; } = "apikey";

    /// <summary>The provider is reached at a base URL the user gives (local or custom servers).</summary>
    public bool NeedsBaseUrl { get; init; }

    /// <summary>The live model-list endpoint; <c>{baseUrl}</c> stands for the user's base URL.</summary>
    public string? Endpoint { get; init; }

    /// <summary>How the model list is fetched and parsed: openai, anthropic, google, auto or none.</summary>
    public string Strategy { get; init; } = "none";

    /// <summary>The agent's API mode for this provider, when it needs one.</summary>
    public string? Api { get; init; }

    /// <summary>The environment variable the agent reads this provider's API key from.</summary>
    public string? EnvVar { get; init; }

    public string? ApiKeyUrl { get; init; }

    public string? ApiKeyGuide { get; init; }

    /// <summary>An API key must be entered for this provider.</summary>
    public bool RequiresKey => string.Equals(Auth, "apikey", StringComparison.OrdinalIgnoreCase);
}
