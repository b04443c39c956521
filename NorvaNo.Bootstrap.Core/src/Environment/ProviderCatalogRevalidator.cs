using System.Collections.Concurrent;
using NorvaNo.Bootstrap.Core.Agents;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Refreshes each API-key provider's model catalog when its cached list has
/// gone stale.
/// </summary>
/// <remarks>
/// Each refresh runs in the background and never surfaces failure to the
/// caller; whatever catalog was last cached stays in place when a refresh
/// cannot run.
/// </remarks>
public static class ProviderCatalogRevalidator
{
    /// <summary>
    /// In-flight guard: at most one revalidation per (agent, provider) pair at
    /// a time, so overlapping triggers cannot start a second refresh against
    /// the same cache slot while the first is still running.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> s_inFlight =
        new(StringComparer.Ordinal);

    /// <summary>
    /// The NUL separator keeps pairs such as ("a","bc") and ("ab","c") from producing the same key.
    /// </summary>
    private static string GuardKey(string agentId, string providerId) =>
        agentId + "\0" + providerId;

    /// <summary>
    /// Production entry point: checks freshness and refreshes each stale
    /// provider, reading its key from the secret store.
    /// </summary>
    public static void TriggerStaleRevalidation(string agentId) =>
        TriggerStaleRevalidation(
            agentId,
            OpenClawMcpBridgeConfig.ResolveSecretStoreExePath,
            OpenClawMcpBridgeConfig.RunSecretStoreCommand,
            ModelCatalog.GetCachedRefreshedAt,
            ModelCatalogRefreshService.CacheTtl,
            ProviderModelRefreshService.RefreshProviderModelsAsync);

    /// <summary>
    /// Seam-injectable overload so a test can drive a stale timestamp without
    /// a real clock or TTL wait.
    /// </summary>
    /// <param name="resolveSecretStoreExe">Injected for tests; resolves the
    /// secret-store executable. Returning <see langword="null"/> means the
    /// store is unavailable - no provider is re-validated.</param>
    /// <param name="runSecretStore">
    /// Injected for tests; runs one secret-store command, returning
    /// <c>(ok, stdout)</c>.
    /// </param>
    /// <param name="getCachedRefreshedAt">Injected for tests; returns a
    /// provider catalog id's cache stamp, or <see langword="null"/> when not
    /// cached at all (a never-cached slot is fully stale, not fresh).</param>
    /// <param name="ttl">
    /// How long a cached catalog counts as fresh.
    /// </param>
    /// <param name="refresh">
    /// Injected for tests; stands in for
    /// <see cref="ProviderModelRefreshService.RefreshProviderModelsAsync"/> so
    /// a test can assert that no refresh ran at all.
    /// </param>
    internal static void TriggerStaleRevalidation(
        string agentId,
        Func<string?> resolveSecretStoreExe,
        Func<string, string, (bool Ok, string Stdout)> runSecretStore,
        Func<string, DateTimeOffset?> getCachedRefreshedAt,
        TimeSpan ttl,
        Func<string, string, string, CancellationToken, Task> refresh)
    {
        // A blank agent id is a silent no-op here, matching the rule that this entry point never
        // throws.
        if (string.IsNullOrWhiteSpace(agentId))
        {
            return;
        }

        try
        {
            // The clock is read once so every provider in a pass is judged against the same
            // instant.
            var stale = StaleProviders(agentId, getCachedRefreshedAt, ttl, DateTimeOffset.UtcNow);
            foreach (var providerId in stale)
            {
                // The gate is taken before the task is queued; the task's finally block is the
                // only release, so every successful TryBegin is paired with one End.
                if (!TryBeginRevalidation(agentId, providerId))
                {
                    // A previous pass is already working on this pair.
                    continue;
                }

                // Fire-and-forget: must never block or surface failure to
                // the caller.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Resolved only at the moment a refresh actually runs.
                        var secretStoreExe = resolveSecretStoreExe();
                        if (secretStoreExe is null)
                        {
                            // The secret store is unavailable: bail out cleanly
                            // and keep whatever catalog is already cached.
                            return;
                        }

                        var (ok, stdout) = runSecretStore(secretStoreExe, $"get providers/{providerId}/apiKey");
                        // No key or a failed read leaves the cached catalog untouched; the gate is
                        // still released in finally.
                        if (!ok || string.IsNullOrWhiteSpace(stdout))
                        {
                            return;
                        }

                        await refresh(
                            agentId,
                            providerId,
                            stdout.Trim(),
                            CancellationToken.None).ConfigureAwait(false);
                    }
                    catch
                    {
                        // Deliberately swallowed - see the summary above.
                    }
                    finally
                    {
                        // Runs on every exit path, including the early returns, so a provider
                        // never stays locked out of later passes.
                        EndRevalidation(agentId, providerId);
                    }
                });
            }
        }
        catch
        {
            // Any synchronous failure must never surface to the caller either.
        }
    }

    /// <summary>
    /// The declared API-key providers whose cached catalog is missing or
    /// older than <paramref name="ttl"/>.
    /// </summary>
    internal static IReadOnlyList<string> StaleProviders(
        string agentId,
        Func<string, DateTimeOffset?> getCachedRefreshedAt,
        TimeSpan ttl,
        DateTimeOffset now)
    {
        var stale = new List<string>();
        foreach (var info in AgentProviderCatalog.GetProviders(agentId))
        {
            // Only API-key providers have a stored key to refresh with.
            if (ProviderInventoryService.ClassifyAuth(info) != ProviderAuthKind.ApiKey)
            {
                continue;
            }

            // A provider with no catalog id has no cache slot to check or refresh.
            if (string.IsNullOrWhiteSpace(info.CatalogId))
            {
                continue;
            }

            // Null (never cached at all) is fully stale, not fresh.
            var refreshedAt = getCachedRefreshedAt(info.CatalogId);
            // A stamp younger than the TTL is fresh; exactly at the TTL counts as stale. With a
            // one-hour TTL, a stamp 59 minutes old is skipped and one 60 minutes old is refreshed.
            if (refreshedAt is { } at && now - at < ttl)
            {
                continue;
            }

            // The provider id is returned, not the catalog id, because the refresh and secret path
            // are keyed by provider id.
            stale.Add(info.Id);
        }

        return stale;
    }

    /// <summary>
    /// Succeeds exactly once per (agent, provider) until the matching
    /// <see cref="EndRevalidation"/> - the lock-free single-flight gate.
    /// </summary>
    internal static bool TryBeginRevalidation(string agentId, string providerId) =>
        s_inFlight.TryAdd(GuardKey(agentId, providerId), 1);

    /// <summary>Releases the single-flight gate for one provider.</summary>
    internal static void EndRevalidation(string agentId, string providerId) =>
        s_inFlight.TryRemove(GuardKey(agentId, providerId), out _);

    /// <summary>Test inspection - whether a refresh is currently in flight.</summary>
    internal static bool IsRevalidating(string agentId, string providerId) =>
        s_inFlight.ContainsKey(GuardKey(agentId, providerId));
}
