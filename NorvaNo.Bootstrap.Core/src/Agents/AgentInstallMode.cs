namespace NorvaNo.Bootstrap.Core.Agents;

/// <summary>How an agent runtime is installed on this machine, as an installer detects it.</summary>
public enum AgentInstallMode
{
    Unknown,
    OfficialScript,
    Docker,
}
