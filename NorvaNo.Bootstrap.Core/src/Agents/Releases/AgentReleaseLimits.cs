namespace NorvaNo.Bootstrap.Core.Agents.Releases;

/// <summary>Time limits for release metadata requests and installer downloads.</summary>
public static class AgentReleaseLimits
{
    public static readonly TimeSpan MetadataTimeout = TimeSpan.FromSeconds(30);

    public static readonly TimeSpan InstallerDownloadTimeout = TimeSpan.FromMinutes(5);
}
