using NorvaNo.Bootstrap.Core.LocalModels;

namespace NorvaNo.Core;

/// <summary>
/// Bridges the shared Bootstrap.Core <see cref="LocalProviderSource"/> (which knows how to probe
/// local model servers) into the desktop shell's <see cref="HostKnownProvider"/> shape, so detected
/// local servers are admitted into the host registry.
/// </summary>
internal static class LocalProviderHostSource
{
    // The deep link to the ExecutorChannel Local-Models manage page. A relative path: the desktop's
    // WebView is navigated to the configured base host, so this resolves against it.
    private const string ManageRoute = "/admin/models/local";

    /// <summary>
    /// Probes the reachable local providers and returns their registry entries.
    /// Keyless. Never throws: returns empty if no data directory is given or detection fails.
    /// </summary>
    public static async Task<IReadOnlyList<HostKnownProvider>> BuildAsync(string? dataDir, CancellationToken ct)
    {
        // A missing or blank data directory skips probing entirely rather than passing an empty
        // path to detection.
        if (string.IsNullOrWhiteSpace(dataDir))
            return Array.Empty<HostKnownProvider>();

        try
        {
            var detected = await LocalProviderSource.DetectAsync(dataDir, ct).ConfigureAwait(false);
            return detected.Select(Map).ToArray();
        }
        catch
        {
            // Any detection failure, including cancellation through ct, yields an empty list, so
            // callers never see an exception from this method.
            return Array.Empty<HostKnownProvider>();
        }
    }

    private static HostKnownProvider Map(LocalProviderDescriptor descriptor)
    {
        // The recommended model wins; otherwise the first listed model; with no models the default
        // is an empty string rather than null.
        var defaultModel = descriptor.RecommendedModelId
            ?? (descriptor.Models.Count > 0 ? descriptor.Models[0].Id : string.Empty);

        // Every detected local server is registered as keyless and gets the same relative manage
        // route.
        return new HostKnownProvider
        {
            Provider = descriptor.ProviderId,
            DisplayName = descriptor.DisplayName,
            DefaultModel = defaultModel,
            Keyless = true,
            BaseUrl = descriptor.BaseUrl,
            ManageUrl = ManageRoute,
            Models = descriptor.Models
                .Select(m => new HostKnownModel { Id = m.Id, DisplayName = m.DisplayName })
                .ToArray(),
        };
    }
}
