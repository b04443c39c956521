using NorvaNo.Bootstrap.Core.Models;

namespace NorvaNo.Bootstrap.Core;

/// <summary>Starts, stops and reports the NorvaNo services.</summary>
public interface IServiceOrchestrator
{
    Task StartAllAsync(CancellationToken cancellationToken = default);

    Task StopAllAsync(CancellationToken cancellationToken = default);

    IReadOnlyList<ServiceInstance> GetServiceStates();
}
