using NorvaNo.Bootstrap.Core.Agents;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Given a provider and an API key, resolves its catalog identity and fetches + persists
/// the models from the provider into the models catalog.
/// </summary>
public static class ProviderModelRefreshService
{
    /// <summary>
    /// Fetches-and-persists the models for one provider. A no-op when the provider has no
    /// catalog identity.
    /// </summary>
    public static async Task RefreshProviderModelsAsync(
        string agentId,
        string providerId,
        string apiKey,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(providerId) || string.IsNullOrWhiteSpace(apiKey))
        {
            return;
        }

        var info = AgentProviderCatalog.Find(agentId, providerId);
        // A blank CatalogId counts as absent, so the provider is skipped without a fetch.
        string? catalogId = string.IsNullOrWhiteSpace(info?.CatalogId) ? null : info.CatalogId;
        if (catalogId is null)
        {
            return;
        }

        await ModelCatalogRefreshService.RefreshProviderAsync(catalogId, apiKey, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Refreshes every API-key provider that already has a stored key,
    /// then returns the rebuilt <see cref="ProviderInventory"/>. Providers whose key can't be
    /// resolved are skipped silently.
    /// </summary>
    public static Task<ProviderInventory> RefreshConnectedAsync(string agentId, CancellationToken ct = default)
        => RefreshConnectedAsync(agentId,
            OpenClawMcpBridgeConfig.ResolveSecretStoreExePath,
            OpenClawMcpBridgeConfig.RunSecretStoreCommand,
            ct);

    internal static async Task<ProviderInventory> RefreshConnectedAsync(
        string agentId,
        Func<string?> resolveSecretStoreExe,
        Func<string, string, (bool Success, string Output)> runSecretStore,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(agentId);

        // If the secret store cannot be found, no refresh happens, but the inventory is still
        // rebuilt and returned.
        string? secretStoreExe = resolveSecretStoreExe();
        if (secretStoreExe is not null)
        {
            foreach (AgentProviderInfo info in AgentProviderCatalog.GetProviders(agentId))
            {
                // Only providers that use API-key auth and have a catalog identity are refreshed.
                // Other providers are left untouched.
                if (ProviderInventoryService.ClassifyAuth(info) != ProviderAuthKind.ApiKey ||
                    string.IsNullOrWhiteSpace(info.CatalogId))
                {
                    continue;
                }

                // The output of the secret store command is used as the key. It is trimmed because
                // surrounding whitespace or newlines would corrupt it.
                var (ok, output) = runSecretStore(secretStoreExe, $"get providers/{info.Id}/apiKey");
                if (!ok || string.IsNullOrWhiteSpace(output))
                {
                    continue;
                }

                // Providers are refreshed one after another, not in parallel. An exception from
                // any one refresh stops the loop, and no inventory is returned.
                await RefreshProviderModelsAsync(agentId, info.Id, output.Trim(), ct).ConfigureAwait(false);
            }
        }

        // The inventory is built after the refreshes so that it reflects the newly stored models.
        return ProviderInventoryService.BuildInventory(agentId, resolveSecretStoreExe, runSecretStore);
    }
}
