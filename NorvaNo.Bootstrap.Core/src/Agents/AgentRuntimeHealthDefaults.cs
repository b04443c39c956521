namespace NorvaNo.Bootstrap.Core.Agents;

/// <summary>How long a freshly started agent runtime gets to answer its health check.</summary>
public static class AgentRuntimeHealthDefaults
{
    public static readonly TimeSpan StartupTimeout = TimeSpan.FromSeconds(60);
}
