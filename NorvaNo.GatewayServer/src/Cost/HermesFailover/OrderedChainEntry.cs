using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.GatewayServer.Cost.HermesFailover;

/// <summary>One ordered chain entry, as returned to the client (Fallback Chain Advisor).</summary>
/// <param name="Entry">The provider/model entry.</param>
/// <param name="Priced">Whether NorvaNo found a known price for it.</param>
/// <param name="BlendedPricePerMTok">The blended <c>input + output</c> price in USD per million tokens, or
/// <see langword="null"/> when unpriced.</param>
public sealed record OrderedChainEntry(
    HermesFallbackEntry Entry,
    bool Priced,
    decimal? BlendedPricePerMTok);
