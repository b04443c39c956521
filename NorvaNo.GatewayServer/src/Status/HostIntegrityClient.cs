using NorvaNo.Contracts.HostTrust;

namespace NorvaNo.GatewayServer.Status;

/// <summary>
/// Keeps the latest host report (HostSignalReporter posts one every 30 s). Until a report arrives
/// the host counts as fully trusted (100).
/// </summary>
public sealed class HostIntegrityClient : IHostIntegrityClient
{
    private volatile HostTrustReport? _latest;


    public void Record(HostTrustReport report) => _latest = report;

    public Task<int> GetTrustScoreAsync(CancellationToken cancellationToken) => Task.FromResult(_latest?.Score ?? 100);
}
