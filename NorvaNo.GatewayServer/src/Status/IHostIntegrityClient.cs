namespace NorvaNo.GatewayServer.Status;

/// <summary>The host trust score (0..100) the policy weighs against its trust thresholds.</summary>
public interface IHostIntegrityClient
{
    Task<int> GetTrustScoreAsync(CancellationToken cancellationToken);
}
