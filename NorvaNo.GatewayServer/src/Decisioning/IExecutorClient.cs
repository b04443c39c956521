using NorvaNo.Contracts.Tools;
using NorvaNo.GatewayServer.Security;

namespace NorvaNo.GatewayServer.Decisioning;

/// <summary>Runs a minted capability on the executor over the signed channel.</summary>
public interface IExecutorClient
{
    Task<ExecutionResult> ExecuteAsync(
        IssuedCapabilityEnvelope capability,
        IReadOnlyDictionary<string, string> parameters,
        CancellationToken cancellationToken = default);
}
