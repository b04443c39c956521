namespace NorvaNo.Bootstrap.Core.Tuning;

/// <summary>Reports the version of the agent that is running now, or null when it cannot be told.</summary>
public interface IAgentVersionProvider
{
    Task<string?> GetRunningVersionAsync(TuningAgent agent, CancellationToken ct = default);
}
