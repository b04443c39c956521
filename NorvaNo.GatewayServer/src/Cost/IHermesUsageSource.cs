namespace NorvaNo.GatewayServer.Cost;

/// <summary>The Hermes sessions with their cumulative token counts, as the Hermes collector reads them.</summary>
public interface IHermesUsageSource
{
    Task<HermesUsageFetchResult> FetchSessionsAsync(CancellationToken ct);
}
