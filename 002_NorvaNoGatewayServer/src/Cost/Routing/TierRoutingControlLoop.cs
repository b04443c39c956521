using Microsoft.Extensions.Hosting;
using NorvaNo.GatewayServer.Configuration;
using NorvaNo.GatewayServer.LocalModels;

namespace NorvaNo.GatewayServer.Cost.Routing;

/// <summary>
/// Evaluates tier routing at start and whenever asked: with routing on and the kill switch off it
/// composes the chain (the manual chain when one is saved, else the profile's chain from
/// <see cref="RoutingChainResolver"/>, local-first when asked and a Local Fast Path is active) and
/// records it in <see cref="RoutingStateStore"/>; otherwise it records an empty chain.
/// </summary>
public sealed class TierRoutingControlLoop : BackgroundService
{
    private readonly TierRoutingSettingsStore _settings;
    private readonly RoutingChainResolver _resolver;
    private readonly RoutingStateStore _state;
    private readonly ILocalFastPathStateProvider _localState;
    private readonly SemaphoreSlim _wake = new(0);

    public TierRoutingControlLoop(
        TierRoutingSettingsStore settings,
        RoutingChainResolver resolver,
        RoutingStateStore state,
        ILocalFastPathStateProvider localState)
    {
        _settings = settings;
        _resolver = resolver;
        _state = state;
        _localState = localState;
    }

    /// <summary>Asks the loop to evaluate soon, without waiting for it.</summary>
    public void RequestEvaluation() => _wake.Release();

    public async Task<TierRoutingEvaluation> EvaluateNowAsync(CancellationToken ct)
    {
        var settings = _settings.Read();
        if (!settings.EnableTierRouting || settings.KillSwitchEngaged)
        {
            _state.SetChain(new RoutingChainStatus());
            return new TierRoutingEvaluation([]);
        }

        if (settings.ManualFallbacks.Count > 0)
        {
            _state.SetChain(new RoutingChainStatus { Fallbacks = settings.ManualFallbacks });
            return new TierRoutingEvaluation([]);
        }

        var localFirst = settings.LocalFirst
            ? (await _localState.GetActiveAsync(ct).ConfigureAwait(false))?.FullModelId
            : null;
        var resolution = await _resolver.ResolveAsync(RoutingProfiles.Get(settings.Profile), localFirst, ct).ConfigureAwait(false);
        _state.SetChain(new RoutingChainStatus
        {
            Primary = resolution.Primary,
            Fallbacks = resolution.Fallbacks,
            Warnings = resolution.Warnings,
        });
        return new TierRoutingEvaluation(resolution.Warnings);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await EvaluateNowAsync(stoppingToken).ConfigureAwait(false);
                await _wake.WaitAsync(stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public override void Dispose()
    {
        _wake.Dispose();
        base.Dispose();
    }
}
