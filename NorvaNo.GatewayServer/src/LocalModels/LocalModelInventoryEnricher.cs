using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.LocalModels;

namespace NorvaNo.GatewayServer.LocalModels;

/// <summary>
/// Adapts the installed local-model inventory into the agent's
/// <see cref="ProviderInventory"/>: a reachable Ollama becomes a connected
/// provider, the active own-endpoint Local Fast Path adds its model, and every
/// pulled tag is enumerated through the curated matrix.
///
/// Enrichment is additive: a pulled-model read that errors or times out
/// contributes nothing and the base inventory passes through unchanged.
/// </summary>
public sealed class LocalModelInventoryEnricher
{
    private readonly ILocalFastPathStateProvider _stateProvider;
    private readonly Func<CancellationToken, Task<bool>> _probeOllamaReachable;
    private readonly Func<CancellationToken, Task<IReadOnlyList<string>>> _readPulledOllamaModels;

    internal LocalModelInventoryEnricher(
        ILocalFastPathStateProvider stateProvider,
        Func<CancellationToken, Task<bool>> probeOllamaReachable,
        Func<CancellationToken, Task<IReadOnlyList<string>>> readPulledOllamaModels)
    {
        _stateProvider = stateProvider;
        _probeOllamaReachable = probeOllamaReachable;
        _readPulledOllamaModels = readPulledOllamaModels;
    }

    /// <summary>
    /// The enricher over the "Ollama" HTTP client: reachable when the server answers its
    /// health probe, pulled models from /api/tags.
    /// </summary>
    internal static LocalModelInventoryEnricher Create(
        ILocalFastPathStateProvider stateProvider,
        OllamaSupervisor supervisor,
        IHttpClientFactory httpClientFactory)
        => new(stateProvider, supervisor.IsRunningAsync, ct => ReadPulledOllamaModelsAsync(httpClientFactory, ct));

    /// <summary>
    /// Returns the base inventory when nothing local is found — the same
    /// reference, so callers can skip a rebuild in the common no-Ollama case.
    /// </summary>
    public async Task<ProviderInventory> EnrichAsync(
        string agentId,
        ProviderInventory baseInventory,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(baseInventory);
        // A mutable copy: the base inventory's list is never modified, so a returned base instance
        // stays untouched.
        var providers = baseInventory.Providers.ToList();
        var discovered = new List<AvailableModel>();
        var changed = false;

        // Pulled models are read only after the probe succeeds; an unreachable server contributes
        // neither the provider nor its models.
        var reachable = await _probeOllamaReachable(ct).ConfigureAwait(false);
        if (reachable)
        {
            // A probe that found Ollama lands it on the same provider list, in
            // the same "ollama" bucket the picker already renders.
            MarkConnected(providers, agentId, "ollama",
                "Ollama (local)", OllamaSupervisor.BaseUrl);
            // Marking a provider connected counts as a change even when it was already connected,
            // so a reachable server always yields a new instance.
            changed = true;

            var pulled = await _readPulledOllamaModels(ct).ConfigureAwait(false);
            if (pulled.Count > 0)
            {
                // The matrix only decorates; a pulled tag with no matching entry still appears,
                // named by its tag, with no context window and no vision flag.
                var matrix = OllamaModelMatrix.Load();
                foreach (var name in pulled)
                {
                    // Tags match matrix ids case-insensitively, while the later dedupe against
                    // base models is ordinal, so "Llama3" and "llama3" differ there.
                    var matrixEntry = matrix.FirstOrDefault(e =>
                        string.Equals(e.Id, name, StringComparison.OrdinalIgnoreCase));
                    discovered.Add(new AvailableModel
                    {
                        ProviderId = "ollama",
                        ModelId = name,
                        DisplayName = string.IsNullOrWhiteSpace(matrixEntry?.DisplayName)
                            ? name
                            : matrixEntry!.DisplayName,
                        ContextWindow = matrixEntry is { RecommendedNumCtx: > 0 }
                            ? matrixEntry.RecommendedNumCtx
                            : null,
                        SupportsVision = matrixEntry?.VisionCapable == true,
                    });
                }
            }
        }

        // An active own-endpoint Local Fast Path adds its operator-declared
        // model, independent of the pulled-model
        // enumeration.
        if (await _stateProvider.GetStateAsync(ct).ConfigureAwait(false) is { Path: "own-endpoint", Model.EndpointModelId: { Length: > 0 } } ownEndpoint)
        {
            // Same fallback id as ToActivation, so inventory entries and routed activations name
            // the same provider.
            var providerId = ownEndpoint.ProviderId ?? "localfastpath";
            MarkConnected(providers, agentId, providerId, "Own endpoint (local)",
                ownEndpoint.Model!.EndpointUrl!);
            changed = true;
            discovered.Add(new AvailableModel
            {
                ProviderId = providerId,
                ModelId = ownEndpoint.Model!.EndpointModelId!,
                DisplayName = ownEndpoint.Model!.EndpointModelId!,
            });
        }

        // Base models win: a discovered model with the same provider and model id as a base entry
        // is dropped, keeping the base entry's metadata.
        var models = baseInventory.Models
            .Concat(discovered.Where(em => !baseInventory.Models.Any(m =>
                string.Equals(m.ProviderId, em.ProviderId, StringComparison.Ordinal) &&
                string.Equals(m.ModelId, em.ModelId, StringComparison.Ordinal))))
            .ToList();

        // No changes at all — return the SAME instance, so the caller can skip
        // the rebuild. ProviderInventory is a record: every `with`-copy is a new
        // reference even when the content is identical.
        if (!changed && models.Count == baseInventory.Models.Count)
        {
            return baseInventory;
        }

        return baseInventory with { Providers = providers, Models = models };
    }

    private static void MarkConnected(
        List<ProviderConnection> providers,
        string agentId,
        string providerId,
        string displayName,
        string endpoint)
    {
        // Provider ids match ordinally, so only an exact "ollama" entry is updated in place; any
        // other casing adds a second provider.
        var existing = providers.FindIndex(p =>
            string.Equals(p.ProviderId, providerId, StringComparison.Ordinal));
        if (existing >= 0)
        {
            providers[existing] = providers[existing] with
            {
                Availability = ProviderAvailability.Connected,
                Endpoint = providers[existing].Endpoint ?? endpoint,
            };
            return;
        }

        // No credential concept: KeylessLocal, never NotProvided — the locked
        // no-credential wording for local providers.
        providers.Add(new ProviderConnection
        {
            AgentId = agentId,
            ProviderId = providerId,
            DisplayName = displayName,
            AuthKind = ProviderAuthKind.KeylessLocal,
            CredentialPresent = false,
            Endpoint = endpoint,
            Availability = ProviderAvailability.Connected,
        });
    }

    /// <summary>
    /// Any failure or non-success status collapses to an empty list, so the caller sees a connected
    /// server with no models rather than an exception.
    /// </summary>
    private static async Task<IReadOnlyList<string>> ReadPulledOllamaModelsAsync(
        IHttpClientFactory httpClientFactory,
        CancellationToken ct)
    {
        try
        {
            var client = httpClientFactory.CreateClient("Ollama");
            using var response = await client.GetAsync("/api/tags", ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return Array.Empty<string>();
            }
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // A body that isn't valid JSON throws JsonException, which the filter below catches.
            using var doc = JsonDocument.Parse(body);
            var names = new List<string>();
            if (doc.RootElement.TryGetProperty("models", out var models) && models.ValueKind == JsonValueKind.Array)
            {
                foreach (var m in models.EnumerateArray())
                {
                    // Entries without a non-empty string "name" are skipped rather than failing
                    // the whole list; a non-string name throws and empties it.
                    if (m.TryGetProperty("name", out var name) &&
                        name.GetString() is { Length: > 0 } tag)
                    {
                        names.Add(tag);
                    }
                }
            }
            return names;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // A server that probes reachable but won't answer /api/tags
            // contributes no models — connected, empty.
            return Array.Empty<string>();
        }
    }
}
