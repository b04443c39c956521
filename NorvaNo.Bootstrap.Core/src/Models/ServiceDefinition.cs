/*
 * Pairs an immutable description of a service to launch with a mutable record of its runtime
 * state; ServiceInstance holds one definition and tracks its status, process id, start and
 * health-check times, and last error.
 */
namespace NorvaNo.Bootstrap.Core.Models;

public sealed record ServiceDefinition
{
    public required string Name { get; init; }
    public required string ExecutablePath { get; init; }
    public string Arguments { get; init; } = string.Empty;
    public string? HealthEndpoint { get; init; }
    public string? BaseUrl { get; init; }
    public int StartOrder { get; init; }
    public bool WaitForHealthy { get; init; } = true;
}

public sealed class ServiceInstance
{
    public required ServiceDefinition Definition { get; init; }
    public ServiceStatus Status { get; set; }
    public int? ProcessId { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? LastHealthCheck { get; set; }
    public string? LastError { get; set; }
}
