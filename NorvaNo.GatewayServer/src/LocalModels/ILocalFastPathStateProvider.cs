using NorvaNo.Bootstrap.Core.LocalModels;

namespace NorvaNo.GatewayServer.LocalModels;

/// <summary>The Local Fast Path wizard state and the activation it routes to.</summary>
public interface ILocalFastPathStateProvider
{
    Task<LocalFastPathStateFile?> GetStateAsync(CancellationToken ct);

    Task<LocalFastPathActivation?> GetActiveAsync(CancellationToken ct);

    void Invalidate();
}
