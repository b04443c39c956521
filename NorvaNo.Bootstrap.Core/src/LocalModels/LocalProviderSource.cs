using System.Net.Http;
using System.Text.Json;

namespace NorvaNo.Bootstrap.Core.LocalModels;

/// <summary>
/// Aggregates the local inference back-ends the user could pick today and exposes them as a
/// uniform <see cref="LocalProviderDescriptor"/> list.
///
/// Sources:
/// <list type="bullet">
/// <item><see cref="LocalProviderKind.Ollama"/> — the NorvaNo-managed Ollama daemon, with the
/// hardware-recommended model flagged. Probed live via <see cref="OllamaDetector"/> +
/// <see cref="HardwareProfiler"/> + <see cref="OllamaModelRecommender"/>; contributes nothing
/// when Ollama is absent or externally managed (never hijacks an external install).</item>
/// <item><see cref="LocalProviderKind.OwnEndpoint"/> — a user-supplied OpenAI-compatible endpoint
/// saved by Local FastPath (tier <c>own-endpoint</c>). Read straight from the state file.</item>
/// </list>
/// </summary>
public static class LocalProviderSource
{
    // The client used for every loopback probe. A short per-call timeout keeps detection
    // responsive when a port is closed or another process is wedged — we never want a stale
    // "local" entry to stall the whole picker.
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(3)
    };

    /// <summary>Display name for the managed Ollama provider row.</summary>
    private const string OllamaDisplayName = "Local (Ollama)";

    /// <summary>Display name for a user-supplied OpenAI-compatible endpoint row.</summary>
    private const string OwnEndpointDisplayName = "Local endpoint (OpenAI-compatible)";

    /// <summary>
    /// Detects every local back-end currently available on this machine and returns one
    /// descriptor per back-end. A back-end that is absent simply contributes no descriptor.
    /// </summary>
    /// <param name="dataDir">
    /// NorvaNo data directory — normally
    /// <c>OpenClawService.GetNorvaNoDataDirectory()</c>.
    /// </param>
    public static Task<IReadOnlyList<LocalProviderDescriptor>> DetectAsync(
        string dataDir, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDir);
        return DetectAsync(
            new OllamaDetector(dataDir).DetectAsync,
            IsOllamaRunningAsync,
            ListInstalledModelsAsync,
            new HardwareProfiler().ProbeAsync,
            LocalFastPathStore.ReadAsync,
            ct);
    }

    /// <summary>
    /// Testable core of <see cref="DetectAsync(string, CancellationToken)"/>. Each source is an
    /// injected probe so unit tests can simulate daemon-absent / endpoint-absent states without the
    /// network, the filesystem, or a real hardware probe.
    /// </summary>
    /// <param name="detect">Mirrors <see cref="OllamaDetector.DetectAsync"/>.</param>
    /// <param name="ollamaRunning">Returns <c>true</c> when a NorvaNo-managed Ollama is serving.</param>
    /// <param name="listInstalled">Installed model names, or an empty list when Ollama is down.</param>
    /// <param name="probeHardware">Mirrors <see cref="HardwareProfiler.ProbeAsync"/>.</param>
    /// <param name="readState">Mirrors <see cref="LocalFastPathStore.ReadAsync"/>.</param>
    internal static async Task<IReadOnlyList<LocalProviderDescriptor>> DetectAsync(
        Func<CancellationToken, Task<OllamaDetectionResult>> detect,
        Func<CancellationToken, Task<bool>> ollamaRunning,
        Func<CancellationToken, Task<IReadOnlyList<string>>> listInstalled,
        Func<CancellationToken, Task<HardwareProfile>> probeHardware,
        Func<CancellationToken, Task<LocalFastPathStateFile?>> readState,
        CancellationToken ct)
    {
        var descriptors = new List<LocalProviderDescriptor>(capacity: 2);

        var ollama = await BuildOllamaAsync(
            detect, ollamaRunning, listInstalled, probeHardware, ct).ConfigureAwait(false);
        if (ollama is not null) descriptors.Add(ollama);

        var localFastPath = await BuildOwnEndpointAsync(readState, ct).ConfigureAwait(false);
        if (localFastPath is not null) descriptors.Add(localFastPath);

        return descriptors;
    }

    /// <summary>
    /// Builds the managed-Ollama descriptor, or returns <c>null</c> when no NorvaNo-owned Ollama
    /// is serving right now. External Ollama installs are rejected at the supervision gate BEFORE
    /// we talk to the daemon — NorvaNo never hijacks a service it doesn't supervise.
    /// </summary>
    private static async Task<LocalProviderDescriptor?> BuildOllamaAsync(
        Func<CancellationToken, Task<OllamaDetectionResult>> detect,
        Func<CancellationToken, Task<bool>> ollamaRunning,
        Func<CancellationToken, Task<IReadOnlyList<string>>> listInstalled,
        Func<CancellationToken, Task<HardwareProfile>> probeHardware,
        CancellationToken ct)
    {
        // Supervision gate first — never spawn-or-hijack an external Ollama.
        var detection = await detect(ct).ConfigureAwait(false);
        // Only modes this code is allowed to manage pass the gate; any other detection result
        // yields no Ollama row, even if a daemon is answering.
        if (detection.Mode is not OllamaSupervisionMode.Supervised)
            return null;

        // Checked before listing models so a stopped daemon costs one short probe instead of a
        // second request.
        if (!await ollamaRunning(ct).ConfigureAwait(false)) return null;

        var names = await listInstalled(ct).ConfigureAwait(false);
        // A running daemon with no pulled models offers nothing to pick, so it contributes no row;
        // this also keeps models[0] below in range.
        if (names.Count == 0) return null;

        // Recommendation is best-effort: a profiling failure must not hide the installed list.
        RecommendationResult? recommendation = null;
        // Cancellation is swallowed here too, so a cancelled profile still yields a descriptor
        // without a recommendation.
        try
        {
            var hardware = await probeHardware(ct).ConfigureAwait(false);
            recommendation = OllamaModelRecommender.Recommend(hardware, OllamaModelMatrix.Load());
        }
        catch
        {
            recommendation = null;
        }

        // Loaded again so curated names and num_ctx are still applied when the recommendation
        // failed.
        var matrix = OllamaModelMatrix.Load();
        var recommendedId = recommendation?.Recommended?.Id;

        var models = new List<LocalProviderModel>(names.Count);
        foreach (var name in names)
        {
            // Tags are matched case-insensitively against the catalog, recommendation and fit list
            // alike, so "Llama3" and "llama3" count as the same model.
            var curated = matrix.FirstOrDefault(m =>
                string.Equals(m.Id, name, StringComparison.OrdinalIgnoreCase));
            var isRecommended = recommendedId is not null
                && string.Equals(recommendedId, name, StringComparison.OrdinalIgnoreCase);
            // A model missing from the recommendation, or no recommendation at all, is reported as
            // not fitting.
            var fits = recommendation?.Models.FirstOrDefault(f =>
                string.Equals(f.Model.Id, name, StringComparison.OrdinalIgnoreCase))?.Fits ?? false;

            // Only the display label carries the "(recommended …)" suffix; Id stays the raw tag so
            // it can be sent back to Ollama unchanged.
            var label = string.IsNullOrEmpty(curated?.DisplayName) ? name : curated!.DisplayName;
            var annotated = isRecommended ? $"{label} (recommended for your hardware)" : label;

            models.Add(new LocalProviderModel
            {
                Id = name,
                DisplayName = annotated,
                RecommendedNumCtx = curated?.RecommendedNumCtx,
                FitsHardware = fits
            });
        }

        // Default to the curated hardware recommendation when it is actually installed; otherwise
        // the first model Ollama reported, so a fresh install still presents one sensible choice.
        var defaultId = recommendedId is not null
            && models.Any(m => string.Equals(m.Id, recommendedId, StringComparison.OrdinalIgnoreCase))
                ? recommendedId
                : models[0].Id;

        return new LocalProviderDescriptor
        {
            Kind = LocalProviderKind.Ollama,
            ProviderId = "ollama",
            DisplayName = OllamaDisplayName,
            BaseUrl = OllamaSupervisor.BaseUrl,
            Models = models,
            RecommendedModelId = defaultId
        };
    }

    /// <summary>
    /// Builds the own-endpoint descriptor from the saved Local FastPath state, or returns
    /// <c>null</c> when the user has no endpoint configured.
    /// </summary>
    private static async Task<LocalProviderDescriptor?> BuildOwnEndpointAsync(
        Func<CancellationToken, Task<LocalFastPathStateFile?>> readState, CancellationToken ct)
    {
        var state = await readState(ct).ConfigureAwait(false);
        // A missing or unreadable state file arrives as null and fails this pattern as well.
        if (state is not { Path: "own-endpoint" }) return null;

        // Only surface a completed/disabled setup — an in-progress or failed probe isn't a usable
        // provider yet.
        if (state.Status is not ("completed" or "disabled")) return null;

        // Either value may be null or empty after a partial setup; both are needed to build a
        // usable row.
        var url = state.Model?.EndpointUrl;
        var modelId = state.Model?.EndpointModelId;
        if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(modelId)) return null;

        return new LocalProviderDescriptor
        {
            Kind = LocalProviderKind.OwnEndpoint,
            ProviderId = "localfastpath",
            DisplayName = OwnEndpointDisplayName,
            BaseUrl = url!,
            Models = new[]
            {
                new LocalProviderModel { Id = modelId!, DisplayName = modelId! }
            },
            RecommendedModelId = modelId
        };
    }

    /// <summary>
    /// Returns <c>true</c> when a NorvaNo-managed Ollama daemon answers its version endpoint.
    /// Any transport failure (closed port, timeout, unreachable host) reads as "not running".
    /// </summary>
    private static async Task<bool> IsOllamaRunningAsync(CancellationToken ct)
    {
        // Every failure counts as "not running", including a 3-second timeout and a cancelled
        // token.
        try
        {
            using var response = await Http
                .GetAsync("http://127.0.0.1:11434/api/version", ct)
                .ConfigureAwait(false);
            // A non-success status means something answered on the port but is not serving the
            // API, so it counts as not running.
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the installed model names from <c>/api/tags</c>, or an empty list when the daemon
    /// is unreachable or the response is malformed. Tolerant of missing fields so a schema drift
    /// degrades to "unknown" rather than throwing.
    /// </summary>
    private static async Task<IReadOnlyList<string>> ListInstalledModelsAsync(CancellationToken ct)
    {
        try
        {
            using var response = await Http
                .GetAsync("http://127.0.0.1:11434/api/tags", ct)
                .ConfigureAwait(false);
            // An error status reads as "no models", which makes BuildOllamaAsync drop the Ollama
            // row.
            if (!response.IsSuccessStatusCode) return Array.Empty<string>();

            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);

            var names = new List<string>();
            if (doc.RootElement.TryGetProperty("models", out var models) &&
                models.ValueKind == JsonValueKind.Array)
            {
                foreach (var m in models.EnumerateArray())
                {
                    // Entries with no name, or with a null or empty name, are skipped rather than
                    // failing the whole list.
                    if (m.TryGetProperty("name", out var n))
                    {
                        var name = n.GetString();
                        // A non-string "name" makes GetString throw, and the catch below then
                        // returns an empty list.
                        if (!string.IsNullOrEmpty(name)) names.Add(name!);
                    }
                }
            }
            return names;
        }
        catch
        {
            return Array.Empty<string>();
        }
    }
}
