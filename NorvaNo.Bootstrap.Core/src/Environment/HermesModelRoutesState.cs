using System.Text.Json.Nodes;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// The current Hermes-side model routing block, read from config.yaml. It is what
/// <c>ApplyAsync</c> detects against and what the ownership record lets be reverted.
/// </summary>
public sealed record HermesModelRoutesState
{
    /// <summary>The config was present and opened; <c>false</c> means the whole block reads as absent.</summary>
    public bool ConfigExists { get; init; }

    /// <summary>
    /// The current <c>platforms.api_server.extra.model_routes</c> subtree, or <c>null</c> when it is
    /// absent or config.yaml is unreadable. It is a JSON node so it can be compared structurally
    /// rather than by raw YAML text.
    /// </summary>
    public JsonNode? CurrentRoutes { get; init; }

    /// <summary>Count of entries already in <see cref="CurrentRoutes"/>; <c>0</c> when absent or unreadable.</summary>
    public int CurrentRouteCount { get; init; }

    /// <summary>The active <c>model.provider</c>, or <c>null</c> when unreadable or unset.</summary>
    public string? MainProviderId { get; init; }

    /// <summary>The active <c>model.default</c> model id, or <c>null</c> when unreadable or unset.</summary>
    public string? MainModel { get; init; }
}
