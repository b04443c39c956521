namespace NorvaNo.Bootstrap.Core.Agents;

using NorvaNo.Bootstrap.Core.Environment;


/// <summary>
/// Describes one model provider Hermes can call, plus the mechanics needed to configure it:
/// the provider id Hermes stores in its config, the environment variable Hermes reads the API
/// key from, and other display metadata.
/// </summary>
/// <remarks>
/// Hermes configures an LLM through two files in its home: the chosen provider and default
/// model in <c>config.yaml</c>, and the API key in <c>.env</c> under the provider's own
/// environment variable (for example <c>OPENROUTER_API_KEY</c>, <c>OPENAI_API_KEY</c>,
/// <c>NOUS_API_KEY</c>). The provider id and environment variable here are taken from Hermes'
/// provider registry, so a provider NorvaNo stores the key for is one Hermes will actually
/// read.
/// </remarks>
public sealed record HermesProvider
{
    /// <summary>
    /// Hermes' provider id, written to <c>model.provider</c> in <c>config.yaml</c>
    /// (for example <c>openrouter</c>, <c>openai-codex</c>, <c>anthropic</c>).
    /// </summary>
    public required string Provider { get; init; }

    /// <summary>
    /// Human-readable name shown to the user (for example <c>OpenAI</c>).
    /// </summary>
    public required string DisplayName { get; init; }

    /// <summary>
    /// The model Hermes should use by default when the provider is selected; written to
    /// <c>model.default</c> in <c>config.yaml</c>.
    /// </summary>
    public required string DefaultModel { get; init; }

    /// <summary>
    /// The environment variable Hermes reads this provider's API key from (for example
    /// <c>OPENROUTER_API_KEY</c>). NorvaNo writes the key under this name in Hermes' <c>.env</c>.
    /// </summary>
    public required string ApiKeyEnvVar { get; init; }

    /// <summary>
    /// The API mode Hermes uses to talk to the provider; <c>chat_completions</c> by default.
    /// </summary>
    public string ApiMode { get; init; } = "chat_completions";

    /// <summary>
    /// The provider's API base URL, if one applies.
    /// </summary>
    public string? BaseUrl { get; init; }

    /// <summary>
    /// The page where the user can obtain an API key for the provider, if known.
    /// </summary>
    public string? ApiKeyUrl { get; init; }

    /// <summary>
    /// Short guidance shown to the user on how to obtain the API key, if any.
    /// </summary>
    public string? ApiKeyGuide { get; init; }

    /// <summary>
    /// The models known for this provider; empty by default.
    /// </summary>
    public IReadOnlyList<KnownModelEntry> Models { get; init; } = Array.Empty<KnownModelEntry>();
}

/// <summary>
/// Snapshot of Hermes' model-provider configuration: whether a provider and default model are
/// configured, and whether an API key for that provider is present.
/// </summary>
public sealed record HermesModelStatus
{
    /// <summary>
    /// True when <c>config.yaml</c> names a provider — that is, Hermes has a model configured
    /// and a conversation against the configured provider is possible.
    /// </summary>
    public bool ModelConfigured { get; init; }

    /// <summary>
    /// The provider id from <c>model.provider</c> in <c>config.yaml</c>, or <see langword="null"/>
    /// when no model is configured.
    /// </summary>
    public string? Provider { get; init; }

    /// <summary>
    /// The model name from <c>model.default</c> in <c>config.yaml</c>, or <see langword="null"/>
    /// when no model is configured.
    /// </summary>
    public string? DefaultModel { get; init; }

    /// <summary>
    /// True when a non-empty API key for the configured provider exists in Hermes' <c>.env</c> or
    /// the current environment — enough to tell the user whether Hermes has anything to send with
    /// an actual request.
    /// </summary>
    public bool ProviderKeyPresent { get; init; }
}
