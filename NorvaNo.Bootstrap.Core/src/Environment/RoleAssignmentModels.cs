/*
 * Immutable records exchanged around model-role assignment. They cover an agent's providers and
 * models, where each role could be set natively, a requested main role, per-role assignment state,
 * the outcome of applying a role, and a model entry as listed by a provider.
 */
namespace NorvaNo.Bootstrap.Core.Environment;
public sealed record ProviderInventory {
    public required string AgentId { get; init; }
    public required IReadOnlyList<ProviderConnection> Providers { get; init; }
    public required IReadOnlyList<AvailableModel> Models { get; init; }
}
public sealed record NativeRoleKey {
    public required ModelRole Role { get; init; }
    public required bool Expressible { get; init; }
    // JSON-pointer style key path, e.g. '/agents/defaults/subagents/model/primary'.
    public string? KeyPath { get; init; }
    /// <summary>
    /// Tier is not required, so it falls back to the enum's default value when unset.
    /// </summary>
    public ReloadTier Tier { get; init; }
    public string? Note { get; init; }
}
// A launched agent's main role. The caller falls back to manual entry when none can be derived.
public sealed record MainRoleRequest {
    public required string ProviderId { get; init; }
    public required string ModelId { get; init; }
    /// <summary>
    /// Only the provider and model ids are required. The key and own endpoint may be left null.
    /// </summary>
    public string? ApiKey { get; init; }
    public string? OwnEndpointUrl { get; init; }
    // A context ceiling recommended for this model.
    public int? RecommendedNumCtx { get; init; }
}
public sealed record RoleAssignmentState {
    public required ModelRole Role { get; init; }
    public required bool Expressible { get; init; }
    public required bool IsAssigned { get; init; }
    public required IReadOnlyList<string> ModelRefs { get; init; }
    public required ReloadTier Tier { get; init; }
    public string? Slot { get; init; }
    public string? Note { get; init; }
}
public sealed record RoleApplyResult {
    public required bool Success { get; init; }
    public string? Error { get; init; }
    public string? Message { get; init; }
    /// <summary>
    /// Only Ok can set RequiresRestart. Fail and NotExpressible leave it false.
    /// </summary>
    public bool RequiresRestart { get; init; }
    public static RoleApplyResult Ok(string? message = null, bool requiresRestart = false)
        => new() { Success = true, Message = message, RequiresRestart = requiresRestart };
    /// <summary>
    /// Fail fills Error and leaves Message null, the reverse of Ok.
    /// </summary>
    public static RoleApplyResult Fail(string error) => new() { Success = false, Error = error };
    /// <summary>
    /// Example: agentId "a" and role X give the error "a cannot express the X role natively."
    /// </summary>
    public static RoleApplyResult NotExpressible(ModelRole role, string agentId)
        => new() { Success = false, Error = $"{agentId} cannot express the {role} role natively." };
}
public sealed record RawModel {
    /// <summary>
    /// Only Id is required. DisplayName and Created stay null unless set.
    /// </summary>
    public required string Id { get; init; }
    public string? DisplayName { get; init; }
    public DateTimeOffset? Created { get; init; }
}
