using System.Collections.Concurrent;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.GatewayServer.Cost;

/// <summary>
/// Prices a provider/model pair from the bundled pricing catalog (<see cref="PricingTable"/>,
/// with its model-pricing.json overlay). Local providers (Ollama, a registered own endpoint)
/// cost nothing.
/// </summary>
public sealed class PricingResolver
{
    private static readonly ConcurrentDictionary<string, byte> LocalProviders =
        new(StringComparer.OrdinalIgnoreCase) { ["ollama"] = 0 };

    private static readonly ModelPricing Free = new() { InputPerMTok = 0m, OutputPerMTok = 0m, CacheReadPerMTok = 0m, CacheWritePerMTok = 0m };

    public ModelPricing? Resolve(string? provider, string? model)
    {
        if (string.IsNullOrWhiteSpace(model))
        {
            return null;
        }

        return provider is not null && IsLocalProvider(provider)
            ? Free
            : PricingTable.Shared.Resolve(provider, model);
    }

    public static bool IsLocalProvider(string provider) => LocalProviders.ContainsKey(provider);

    public static void RegisterLocalProvider(string provider) => LocalProviders.TryAdd(provider, 0);
}
