using NorvaNo.Bootstrap.Core.Agents;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Connects a declared provider from this app by storing its API key through
/// the existing secret-store path rather than reimplementing it.
/// </summary>
/// <remarks>
/// The credential write goes through
/// <see cref="OpenClawModelService.StoreProviderSecret"/>. The provider's
/// inference endpoint is not recorded here.
/// </remarks>
public static class ProviderConnectionService
{
    /// <summary>
    /// Stores a provider's API key through the agent's own connect path.
    /// </summary>
    /// <param name="agentId">
    /// The agent the provider is declared under, e.g. <c>"openclaw"</c>.
    /// </param>
    /// <param name="providerId">
    /// The declared provider id to connect, e.g. <c>"openai"</c>. Must resolve
    /// in that agent's own catalog - connecting an id the agent does not
    /// declare is refused, not silently accepted.
    /// </param>
    /// <param name="apiKey">The provider API key. Required.</param>
    public static ConnectResult ConnectProvider(string agentId, string providerId, string apiKey) =>
        ConnectProvider(
            agentId,
            providerId,
            apiKey,
            OpenClawMcpBridgeConfig.ResolveSecretStoreExePath,
            OpenClawMcpBridgeConfig.RunSecretStoreCommand);

    /// <param name="resolveSecretStoreExe">Injected for tests.</param>
    /// <param name="runSecretStore">
    /// Injected for tests; forwarded straight to
    /// <see cref="OpenClawModelService.StoreProviderSecret"/>.
    /// </param>
    internal static ConnectResult ConnectProvider(
        string agentId,
        string providerId,
        string apiKey,
        Func<string?> resolveSecretStoreExe,
        Func<string, string, (bool Ok, string Stdout)> runSecretStore)
    {
        // A blank agent id throws, unlike a blank provider id or key, which return a failed
        // result.
        ArgumentException.ThrowIfNullOrWhiteSpace(agentId);

        // Validated here, before any runner is touched: a null or whitespace
        // key must not reach the secret store as an empty "secret" write, and
        // it gets a message naming the fix rather than leaking the store's
        // own failure text.
        if (string.IsNullOrWhiteSpace(providerId))
        {
            return ConnectResult.Fail("A provider id is required.");
        }

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return ConnectResult.Fail("An API key is required to connect this provider.");
        }

        // Lookup is scoped to this agent, so a provider id declared only by another agent is
        // refused.
        var info = AgentProviderCatalog.Find(agentId, providerId);
        if (info is null)
        {
            return ConnectResult.Fail(
                $"'{providerId}' is not a known provider for {agentId}.");
        }

        // Only a plain API-key provider has a stored credential to connect. A
        // local/keyless endpoint authenticates nothing, and any other provider
        // logs in through the agent's own flow - in both cases there is nothing
        // for this app to store, so it says so plainly rather than writing a
        // secret no component will ever read.
        var authKind = ProviderInventoryService.ClassifyAuth(info);
        // Uses the inventory's own classification so a provider the inventory lists as connectable
        // is exactly one this method will store a key for.
        switch (authKind)
        {
            case ProviderAuthKind.KeylessLocal:
                return ConnectResult.Fail(
                    $"{info.DisplayName} is a local endpoint and needs no API key.");

            case ProviderAuthKind.ApiKey:
                break;

            default:
                // Covers OAuthDelegated and any kind added later, so only ApiKey ever proceeds to
                // a write.
                return ConnectResult.Fail(
                    $"{info.DisplayName} authenticates through the agent " +
                    "and needs no API key here.");
        }

        // The canonical info.Id is passed rather than the caller's providerId, keeping the stored
        // path identical to the one the inventory reads.
        var (stored, storeError) = OpenClawModelService.StoreProviderSecret(
            info.Id, apiKey, resolveSecretStoreExe, runSecretStore);
        if (!stored)
        {
            // The store's own error text is passed through unchanged here.
            return ConnectResult.Fail(storeError);
        }

        return ConnectResult.Ok($"{info.DisplayName} connected.");
    }

    /// <summary>
    /// Result of a connect attempt.
    /// </summary>
    public sealed record ConnectResult
    {
        public required bool Success { get; init; }

        /// <summary>Populated only when <see cref="Success"/> is <see langword="false"/>.</summary>
        public string? Error { get; init; }

        /// <summary>Populated only when <see cref="Success"/> is <see langword="true"/>.</summary>
        public string? Message { get; init; }

        /// <summary>
        /// Exactly one of Message and Error is set by these factories.
        /// </summary>
        internal static ConnectResult Ok(string message) => new()
        {
            Success = true,
            Message = message,
        };

        internal static ConnectResult Fail(string error) => new()
        {
            Success = false,
            Error = error,
        };
    }
}
