namespace NorvaNo.Bootstrap.Core.LocalModels;

/// <summary>
/// Kind of local inference back-end a provider descriptor represents.
/// </summary>
public enum LocalProviderKind
{
    /// <summary>
    /// The NorvaNo-managed Ollama daemon (see
    /// <see cref="OllamaDetector"/>): a multi-model provider backed by zero or more
    /// pulled models.
    /// </summary>
    Ollama,

    /// <summary>
    /// The Local FastPath single-endpoint provider (one OpenAI-compatible endpoint the user
    /// configured by hand).
    /// </summary>
    OwnEndpoint
}

/// <summary>
/// Immutable descriptor of one local inference back-end and the model(s) it currently serves.
///
/// Descriptors are produced by <see cref="LocalProviderSource.DetectAsync"/> (live probe); each
/// back-end's models are listed in <see cref="Models"/>.
/// </summary>
public sealed record LocalProviderDescriptor
{
    /// <summary>Which back-end this descriptor represents.</summary>
    public required LocalProviderKind Kind { get; init; }

    /// <summary>
    /// Upstream <c>openclaw.json</c> provider id this back-end is registered under (e.g.
    /// <c>ollama</c>, <c>localfastpath</c>).
    /// </summary>
    public required string ProviderId { get; init; }

    /// <summary>Human-facing name for the back-end itself, e.g. <c>Local (Ollama)</c>.</summary>
    public required string DisplayName { get; init; }

    /// <summary>
    /// Base URL back-end requests are sent to (e.g. <c>http://127.0.0.1:11434</c>).
    /// </summary>
    public required string BaseUrl { get; init; }

    /// <summary>The back-end's currently known models, in display order.</summary>
    public required IReadOnlyList<LocalProviderModel> Models { get; init; }

    /// <summary>
    /// Id of the model to preselect: the hardware-recommended model when it is installed,
    /// otherwise the first listed model.
    /// </summary>
    public string? RecommendedModelId { get; init; }
}

/// <summary>
/// One model currently served by a <see cref="LocalProviderDescriptor"/>.
/// </summary>
public sealed record LocalProviderModel
{
    /// <summary>Model id as the upstream provider knows it (the Ollama tag).</summary>
    public required string Id { get; init; }

    /// <summary>Resolved display label, falling back to <see cref="Id"/> when no curated name exists.</summary>
    public required string DisplayName { get; init; }

    /// <summary>
    /// Recommended context-window size (Ollama <c>num_ctx</c>) from the curated catalog, or
    /// <c>null</c> for a model outside the curated list.
    /// </summary>
    public int? RecommendedNumCtx { get; init; }

    /// <summary>
    /// <c>true</c> when the hardware recommendation marked this model as fitting the current
    /// hardware.
    /// </summary>
    public bool FitsHardware { get; init; }
}
