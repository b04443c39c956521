using System.Net.Http;
using System.Text.Json;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.LocalModels;
using NorvaNo.GatewayServer.LocalModels;

namespace NorvaNo.GatewayServer.Cost.HermesAuxModels;

/// <summary>
/// Reads <c>ollama list</c> via the HTTP API and resolves which pulled
/// models are vision-capable using the bundled
/// <see cref="OllamaModelMatrix" /> registry (which flags vision
/// support per-entry — see <c>VisionCapable</c>).
/// </summary>
public sealed class HermesAuxLocalOptionsProvider
{
    private readonly OllamaSupervisor _supervisor;
    private readonly ILocalFastPathStateProvider _stateProvider;
    private readonly IHttpClientFactory _httpClientFactory;

    public HermesAuxLocalOptionsProvider(
        OllamaSupervisor supervisor,
        ILocalFastPathStateProvider stateProvider,
        IHttpClientFactory httpClientFactory)
    {
        _supervisor = supervisor;
        _stateProvider = stateProvider;
        _httpClientFactory = httpClientFactory;
    }

    public async Task<HermesAuxLocalOptions> BuildAsync(CancellationToken ct)
    {
        var running = await _supervisor.IsRunningAsync(ct).ConfigureAwait(false);
        if (!running)
        {
            // Not running and running with nothing pulled both report unavailable at the same
            // fixed endpoint.
            return HermesAuxLocalOptions.Unavailable(OllamaSupervisor.BaseUrl);
        }

        var pulled = await ReadPulledModelsAsync(ct).ConfigureAwait(false);
        if (pulled.Count == 0)
        {
            return HermesAuxLocalOptions.Unavailable(OllamaSupervisor.BaseUrl);
        }

        // The registry is loaded again on every call. Matching ignores case, so "Llava" and
        // "llava" count as the same id.
        var visionIds = OllamaModelMatrix.Load()
            .Where(m => m.VisionCapable)
            .Select(m => m.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Keeps the server's list order, so the first vision model in that order becomes the
        // recommended vision model.
        var visionCapable = pulled
            .Where(visionIds.Contains)
            .ToList();

        var activation = await _stateProvider.GetActiveAsync(ct).ConfigureAwait(false);
        // The active model wins only if it is actually pulled; otherwise the first pulled model is
        // used. For example, active "a" with pulled ["b","a"] gives "a", and active "c" gives "b".
        var recommended = PickRecommended(activation?.ModelId, pulled);
        return new HermesAuxLocalOptions
        {
            Available = true,
            Endpoint = OllamaSupervisor.BaseUrl,
            PulledModels = pulled,
            VisionCapableModels = visionCapable,
            RecommendedModel = recommended,
            RecommendedVisionModel = visionCapable.FirstOrDefault(),
        };
    }

    private static string? PickRecommended(
        string? activeModel,
        IReadOnlyList<string> pulled)
    {
        if (!string.IsNullOrEmpty(activeModel)
            && pulled.Contains(activeModel, StringComparer.OrdinalIgnoreCase))
        {
            return activeModel;
        }
        return pulled.FirstOrDefault();
    }

    /// <summary>
    /// Parses <c>ollama list</c>'s HTTP body into a flat list of model ids.
    /// Transport or parse failures are treated as <c>[]</c>.
    /// </summary>
    private async Task<List<string>> ReadPulledModelsAsync(CancellationToken ct)
    {
        // The relative "/api/tags" address depends on the "Ollama" named client having a base
        // address.
        var http = _httpClientFactory.CreateClient("Ollama");
        try
        {
            using var resp = await http.GetAsync("/api/tags", ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return new List<string>();
            }
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            var list = new List<string>();
            if (doc.RootElement.TryGetProperty("models", out var arr)
                && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in arr.EnumerateArray())
                {
                    // Entries with no name, or an empty name, are skipped instead of failing the
                    // whole list.
                    if (item.TryGetProperty("name", out var name))
                    {
                        var v = name.GetString();
                        if (!string.IsNullOrEmpty(v))
                        {
                            list.Add(v);
                        }
                    }
                }
            }
            return list;
        }
        catch (Exception ex) when (
            ex is HttpRequestException
                or TaskCanceledException
                or JsonException)
        {
            // Service down, socket refused, or non-JSON body — surface as
            // "no models cached".
            return new List<string>();
        }
    }
}

/// <summary>
/// Snapshot of the local Ollama models Hermes can route to. Projected to
/// <see cref="HermesAuxLocalAvailability" /> by
/// <see cref="ToAvailability" />.
/// </summary>
public sealed record HermesAuxLocalOptions
{
    public required bool Available { get; init; }
    public required string Endpoint { get; init; }
    public IReadOnlyList<string> PulledModels { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> VisionCapableModels { get; init; } = Array.Empty<string>();
    public string? RecommendedModel { get; init; }
    public string? RecommendedVisionModel { get; init; }

    public static HermesAuxLocalOptions Unavailable(string endpoint) => new()
    {
        Available = false,
        Endpoint = endpoint,
    };

    /// <summary>
    /// Narrowing projection for the apply-path validator. Dropping
    /// <c>RecommendedModel</c> keeps the apply API focused on what
    /// it actually validates against.
    /// </summary>
    public HermesAuxLocalAvailability ToAvailability() => new()
    {
        Available = Available,
        PulledModels = new HashSet<string>(PulledModels, StringComparer.Ordinal),
        VisionCapableModels = new HashSet<string>(VisionCapableModels, StringComparer.Ordinal),
    };
}
