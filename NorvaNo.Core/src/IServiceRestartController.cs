namespace NorvaNo.Core;

/// <summary>The targeted restarts the tray can ask of the core services.</summary>
public interface IServiceRestartController
{
    Task<GatewayRestartOutcome> RestartGatewayAsync(CancellationToken ct = default);

    Task<ServiceRestartOutcome> RestartExecutorAsync(CancellationToken ct = default);

    /// <summary>Returns how many MCP bridge processes were killed, or -1 when a restart is in progress.</summary>
    int RestartMcpBridge();

    Task<RestartAllOutcome> RestartAllAsync(CancellationToken ct = default);
}
