namespace NorvaNo.Bootstrap.Core.Agents.Releases;

public enum AgentReleaseProgressStage
{
    ResolvingLatestRelease,
    ResolvingTag,
    ReleaseSelected,
}
