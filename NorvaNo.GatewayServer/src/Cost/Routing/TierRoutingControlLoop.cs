using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.GatewayServer.Configuration;
using NorvaNo.GatewayServer.LocalModels;

namespace NorvaNo.GatewayServer.Cost.Routing;

/// <summary>
/// Evaluates tier routing at start and whenever asked: with routing on and the kill switch off it
/// composes the chain (the manual chain when one is saved, else the profile's chain from
/// <see cref="RoutingChainResolver"/>, local-first when asked and a Local Fast Path is active) and
/// records it in <see cref="RoutingStateStore"/>; otherwise it records an empty chain. The chain's
/// fallbacks are written to OpenClaw's <c>agents.defaults.model.fallbacks</c> when they differ (the
/// role adapter leaves that key to this reconciler).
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
            WriteFallbacks([]);
            return new TierRoutingEvaluation([]);
        }

        if (settings.ManualFallbacks.Count > 0)
        {
            _state.SetChain(new RoutingChainStatus { Fallbacks = settings.ManualFallbacks });
            WriteFallbacks(settings.ManualFallbacks);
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
        if (resolution.HasChain)
        {
            WriteFallbacks(resolution.Fallbacks);
        }

        return new TierRoutingEvaluation(resolution.Warnings);
    }

    /// <summary>
    /// Sets agents.defaults.model.fallbacks (a plain-string model becomes {primary}); nothing is
    /// written when the list is already the same, or when there is none to clear.
    /// </summary>
    private static void WriteFallbacks(IReadOnlyList<string> fallbacks)
    {
        OpenClawConfigManager.WriteFullConfigUnderLock(root =>
        {
            var model = root["agents"]?["defaults"]?["model"];
            var current = (model as JsonObject)?["fallbacks"] as JsonArray;
            if ((current?.Select(f => f?.GetValue<string>()) ?? []).SequenceEqual(fallbacks) || (current is null && fallbacks.Count == 0))
            {
                return null;
            }

            var agents = root["agents"] as JsonObject ?? (JsonObject)(root["agents"] = new JsonObject());
            var defaults = agents["defaults"] as JsonObject ?? (JsonObject)(agents["defaults"] = new JsonObject());
            var modelObject = model as JsonObject ?? (model is JsonValue primary ? new JsonObject { ["primary"] = primary.GetValue<string>() } : new JsonObject());
            modelObject["fallbacks"] = new JsonArray(fallbacks.Select(f => (JsonNode?)f).ToArray());
            defaults["model"] = modelObject;
            return root;
        }, "tier-routing");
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
