using NorvaNo.Bootstrap.Core.LocalModels;

namespace NorvaNo.GatewayServer.LocalModels;

/// <summary>
/// A bounded-TTL cache over <see cref="LocalFastPathStore.ReadAsync"/>, so the
/// turn hot path resolves the Local Fast Path activation without reading and
/// deserializing the state file off disk on every chat.
/// </summary>
public sealed class LocalFastPathStateProvider : ILocalFastPathStateProvider
{
    /// <summary>
    /// The cache TTL. Long enough that the hot path skips the file read, short
    /// enough that a wizard completion — or a completion's
    /// <see cref="Invalidate"/> — takes effect promptly.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(5);

    private readonly Func<CancellationToken, Task<LocalFastPathStateFile?>> _read;
    private readonly Func<DateTimeOffset> _now;
    private readonly object _lock = new();

    private LocalFastPathStateFile? _cached;
    private DateTimeOffset _cachedAt = DateTimeOffset.MinValue;
    private bool _hasCache;

    public LocalFastPathStateProvider()
        : this(LocalFastPathStore.ReadAsync, () => DateTimeOffset.UtcNow)
    { }

    internal LocalFastPathStateProvider(
        Func<CancellationToken, Task<LocalFastPathStateFile?>> read,
        Func<DateTimeOffset> now)
    {
        _read = read;
        _now = now;
    }

    public async Task<LocalFastPathStateFile?> GetStateAsync(CancellationToken ct)
    {
        lock (_lock)
        {
            // A cache hit needs both the flag and a fresh timestamp; _cached may legitimately be
            // null (no state file), so the flag, not the value, marks a cached result.
            if (_hasCache && _now() - _cachedAt < CacheTtl)
            {
                return _cached;
            }
        }

        // The read runs outside the lock, so concurrent misses may each read the file; the last
        // writer wins, and every result is equally valid.
        var state = await _read(ct).ConfigureAwait(false);
        // An own-endpoint activation with a declared model registers its
        // provider as a local provider for pricing.
        if (state?.Path == "own-endpoint" && state.Model?.EndpointModelId is { Length: > 0 })
        {
            // Registration repeats on every cache miss, once per TTL window at most.
            NorvaNo.GatewayServer.Cost.PricingResolver.RegisterLocalProvider(state.ProviderId ?? "localfastpath");
        }

        lock (_lock)
        {
            _cached = state;
            // The timestamp is taken after the read, so the 5-second window counts from when the
            // state was known, not from when the miss began.
            _cachedAt = _now();
            _hasCache = true;
        }
        return state;
    }

    public async Task<LocalFastPathActivation?> GetActiveAsync(CancellationToken ct)
    {
        var state = await GetStateAsync(ct).ConfigureAwait(false);
        // Only a completed wizard routes; a partial or abandoned run yields no activation even
        // when its model fields are filled.
        if (state == null || state.Status != "completed")
        {
            return null;
        }
        return ToActivation(state);
    }

    /// <summary>
    /// The strict mapping from a wizard state to a routable activation: both the
    /// provider AND the model must be present, or there is no activation — a
    /// provider with no model, or a model with no provider, never routes.
    /// </summary>
    internal static LocalFastPathActivation? ToActivation(LocalFastPathStateFile state) =>
        state.Path switch
        {
            "automated-ollama" => (
                state.ProviderId ?? "ollama",
                state.Model?.OllamaModel),

            // An operator-declared endpoint, under the stable "localfastpath"
            // provider id.
            "own-endpoint" => (
                state.ProviderId ?? "localfastpath",
                state.Model?.EndpointModelId),

            _ => (null, null),
        } switch
        {
            ({ } providerId, { } modelId) when !string.IsNullOrWhiteSpace(modelId) => new LocalFastPathActivation
            {
                ProviderId = providerId,
                ModelId = modelId,
                FullModelId = providerId + '/' + modelId,
                Path = state.Path!,
            },
            _ => null,
        };

    /// <summary>
    /// Forces the next GetStateAsync to reread the file, so a fresh completion routes without
    /// waiting out the TTL.
    /// </summary>
    public void Invalidate()
    {
        lock (_lock)
        {
            _hasCache = false;
            _cached = null;
        }
    }
}
