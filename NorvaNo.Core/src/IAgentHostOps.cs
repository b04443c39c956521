/*
 * The contract one agent host implements for lifecycle actions (configure, repair, restart, start,
 * open UI and logs) and for model validation, status, configuration and provider listing.
 * HermesHostOps implements it by reporting failures inside result records.
 */
namespace NorvaNo.Core;

/// <summary>Lifecycle and model operations on one agent host, routed by <see cref="AgentHostOpRouter"/>.</summary>
public interface IAgentHostOps
{
    Task<HostOpResult> ConfigureAsync(CancellationToken ct = default);

    Task<HostOpResult> RepairAsync(CancellationToken ct = default);

    Task<HostOpResult> RestartAsync(CancellationToken ct = default);

    Task<HostOpResult> StartAsync(CancellationToken ct = default);

    HostOpResult OpenUi();

    HostOpResult OpenLogs();

    Task<HostConfigValidation> ValidateAsync(CancellationToken ct = default);

    HostModelStatus GetModelStatus();

    Task<HostModelConfigResult> ConfigureModelAsync(string provider, string modelId, string? apiKey, CancellationToken ct = default);

    Task<IReadOnlyList<HostKnownProvider>> GetKnownProvidersAsync(CancellationToken ct = default);
}
