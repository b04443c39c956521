namespace NorvaNo.Bootstrap.Core.Agents.Releases;

public enum AgentReleaseFailureKind
{
    /// <summary>The release tag or commit is not in its canonical supported shape.</summary>
    InvalidTagTarget,

    /// <summary>GitHub could not be reached, answered with an error, or timed out.</summary>
    MetadataUnavailable,

    /// <summary>GitHub answered with metadata that is not what was asked for.</summary>
    InvalidMetadata,
}
