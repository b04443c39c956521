namespace NorvaNo.Bootstrap.Core.Agents.Releases;

/// <summary>What an agent's exact install target is.</summary>
public enum AgentReleaseTargetKind
{
    NpmVersion,
    GitCommit,
}
