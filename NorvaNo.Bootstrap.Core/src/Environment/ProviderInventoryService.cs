using NorvaNo.Bootstrap.Core.Agents;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// One provider an agent declares, plus whether it can actually serve
/// inference right now.
/// </summary>
/// <remarks>
/// <para>
/// "Declared" comes from the agent's own provider catalog
/// (<see cref="AgentProviderCatalog"/>). "Connected" is the harder bit: a
/// credential is only considered present when the secret store returns a
/// non-empty key for the provider, so a provider with no key is never mistaken
/// for a usable one.
/// </para>
/// </remarks>
public sealed record ProviderConnection
{
    public required string AgentId { get; init; }
    public required string ProviderId { get; init; }
    public required string DisplayName { get; init; }

    /// <summary>API key, OAuth, or none/local.</summary>
    public required ProviderAuthKind AuthKind { get; init; }

    /// <summary>
    /// True only when a non-empty secret is really stored for an
    /// <see cref="ProviderAuthKind.ApiKey"/> provider. Keyless providers
    /// report <see langword="false"/> here too, because
    /// <see cref="Availability"/> is the field that carries that distinction.
    /// </summary>
    public bool CredentialPresent { get; init; }

    /// <summary>
    /// The provider's base URL from the local model catalog.
    /// <see langword="null"/> when the provider has no catalog entry.
    /// </summary>
    public string? Endpoint { get; init; }

    public required ProviderAvailability Availability { get; init; }
}

/// <summary>
/// A single model a connected provider can serve, with its pricing as
/// resolved from the shared pricing table. Plain data, no logic.
/// </summary>
/// <remarks>
/// A model with no known pricing carries whatever the pricing table resolves
/// for it rather than a figure invented here.
/// </remarks>
public sealed record AvailableModel
{
    public required string ProviderId { get; init; }

    /// <summary>The concrete provider-native model id, e.g. <c>gpt-5.1</c>.</summary>
    public required string ModelId { get; init; }

    public required string DisplayName { get; init; }

    public ModelPricing Pricing { get; init; } = ModelPricing.Unknown;

    public int? ContextWindow { get; init; }

    public bool SupportsVision { get; init; }
}

/// <summary>
/// The models assigned to one role, in order of preference.
/// </summary>
public sealed record RoleAssignment
{
    public required ModelRole Role { get; init; }

    public required IReadOnlyList<AvailableModel> OrderedModels { get; init; }

    public string? Slot { get; init; }
}

/// <summary>
/// Derives provider/model availability from declared providers plus the
/// secret store. This is a read of existing state, not a change to it.
/// </summary>
/// <remarks>
/// <para>
/// Availability is read from existing sources rather than inferred:
/// declared providers come from <see cref="AgentProviderCatalog.GetProviders"/>,
/// API-key presence from the secret store, and a usable model list from the
/// local <see cref="ModelCatalog"/>. No new tracking state is introduced.
/// </para>
/// <para>
/// An API-key provider with a stored key reads as
/// <see cref="ProviderAvailability.Connected"/>; without one it reads as
/// <see cref="ProviderAvailability.NotConnected"/>, as does every keyless
/// local provider.
/// </para>
/// <para>
/// Providers whose auth is delegated to the agent (OAuth or AWS) are omitted:
/// there is nothing a user can connect here and nothing this service can
/// verify for them.
/// </para>
/// </remarks>
public static class ProviderInventoryService
{
    /// <summary>
    /// Builds the inventory for one agent.
    /// </summary>
    /// <param name="agentId">
    /// The agent whose declared providers to inventory, e.g. <c>"openclaw"</c>.
    /// </param>
    public static ProviderInventory BuildInventory(string agentId) =>
        BuildInventory(
            agentId,
            OpenClawMcpBridgeConfig.ResolveSecretStoreExePath,
            OpenClawMcpBridgeConfig.RunSecretStoreCommand);

    /// <param name="resolveSecretStoreExe">
    /// Injected for tests; resolves the secret-store executable. Returning
    /// <see langword="null"/> means the store is unavailable.
    /// </param>
    /// <param name="runSecretStore">
    /// Injected for tests; runs one secret-store command, returning
    /// <c>(ok, stdout)</c> exactly like
    /// <see cref="OpenClawMcpBridgeConfig.RunSecretStoreCommand"/>.
    /// </param>
    internal static ProviderInventory BuildInventory(
        string agentId,
        Func<string?> resolveSecretStoreExe,
        Func<string, string, (bool Ok, string Stdout)> runSecretStore)
    {
        // Only the agent id throws; everything else degrades to NotConnected or an empty model
        // list.
        ArgumentException.ThrowIfNullOrWhiteSpace(agentId);

        var providers = new List<ProviderConnection>();
        var models = new List<AvailableModel>();

        // Resolved once rather than per provider: it is the same answer for
        // every API-key provider.
        string? secretStoreExe = resolveSecretStoreExe();

        // Row order follows the agent catalog's order; the models list follows the same provider
        // order.
        foreach (var info in AgentProviderCatalog.GetProviders(agentId))
        {
            var authKind = ClassifyAuth(info);

            // Agent-delegated auth is deliberately not listed - see the class
            // summary. Everything else gets a row, connected or not.
            if (authKind == ProviderAuthKind.OAuthDelegated)
            {
                continue;
            }

            // Short-circuits so keyless providers never run a secret-store command; only API-key
            // providers cost a lookup.
            bool credentialPresent = authKind == ProviderAuthKind.ApiKey
                && HasStoredKey(info.Id, secretStoreExe, runSecretStore);

            // The Unknown arm cannot be reached from the shown classification, since
            // OAuthDelegated rows were skipped above and the other two kinds are handled.
            var availability = authKind switch
            {
                ProviderAuthKind.ApiKey =>
                    credentialPresent ? ProviderAvailability.Connected : ProviderAvailability.NotConnected,
                ProviderAuthKind.KeylessLocal => ProviderAvailability.NotConnected,
                _ => ProviderAvailability.Unknown,
            };

            // A blank or missing catalog id skips the lookup, so such a provider gets no endpoint
            // and contributes no models even when connected.
            var known = string.IsNullOrWhiteSpace(info.CatalogId)
                ? null
                : ModelCatalog.GetProvider(info.CatalogId);

            providers.Add(new ProviderConnection
            {
                AgentId = agentId,
                ProviderId = info.Id,
                DisplayName = info.DisplayName,
                AuthKind = authKind,
                CredentialPresent = credentialPresent,
                Endpoint = known?.BaseUrl,
                Availability = availability,
            });

            // Keyless local providers never reach this branch because they always read as
            // NotConnected, so their models are never listed here.
            if (availability == ProviderAvailability.Connected && known is not null)
            {
                // Only models this machine has actually catalogued are
                // surfaced - the inventory reports what is verifiably usable,
                // it never guesses at models it cannot confirm.
                foreach (var model in known.Models)
                {
                    models.Add(new AvailableModel
                    {
                        ProviderId = info.Id,
                        ModelId = model.ProviderModelId,
                        DisplayName = model.DisplayName,
                        Pricing = ResolvePricing(info.CatalogId, model),
                    });
                }
            }
        }

        // Providers and Models are the lists built above, so an agent with no declared providers
        // yields two empty lists.
        return new ProviderInventory
        {
            AgentId = agentId,
            Providers = providers,
            Models = models,
        };
    }

    /// <summary>
    /// Maps an agent's declared auth mode to the inventory's coarser grouping.
    /// A local/keyless endpoint (<see cref="AgentProviderInfo.NeedsBaseUrl"/>)
    /// needs no key regardless of its declared mode and is treated as such.
    /// </summary>
    internal static ProviderAuthKind ClassifyAuth(AgentProviderInfo info) =>
        info.NeedsBaseUrl
            ? ProviderAuthKind.KeylessLocal
            : info.Auth?.ToLowerInvariant() switch
            {
                "oauth" or "aws" => ProviderAuthKind.OAuthDelegated,
                "apikey" => ProviderAuthKind.ApiKey,
                _ => ProviderAuthKind.KeylessLocal,
            };

    /// <summary>
    /// Resolves a model's pricing from the shared pricing table.
    /// </summary>
    private static ModelPricing ResolvePricing(string? catalogId, KnownModelEntry model)
        => PricingTable.Shared.Resolve(catalogId, model.ProviderModelId) ?? ModelPricing.Unknown;

    private static bool HasStoredKey(
        string providerId,
        string? secretStoreExe,
        Func<string, string, (bool Ok, string Stdout)> runSecretStore)
    {
        // With no secret-store executable every API-key provider reports NotConnected instead of
        // throwing.
        if (secretStoreExe is null)
        {
            return false;
        }

        // The key itself is read only to test for presence; it is never kept in the inventory.
        var (ok, stdout) = runSecretStore(secretStoreExe, $"get providers/{providerId}/apiKey");
        // A failed command and whitespace-only output both count as no key, so an empty stored
        // value never reads as connected.
        return ok && !string.IsNullOrWhiteSpace(stdout);
    }
}
