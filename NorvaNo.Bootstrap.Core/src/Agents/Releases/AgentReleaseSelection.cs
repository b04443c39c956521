namespace NorvaNo.Bootstrap.Core.Agents.Releases;

/// <summary>
/// The release an install targets: its tag, the full commit the tag points at, and the exact
/// target handed to the installer (an npm version for OpenClaw, the commit for Hermes).
/// </summary>
public sealed record AgentReleaseSelection(
    string ReleaseTag,
    string ReleaseCommitSha,
    string ExactTarget,
    AgentReleaseTargetKind TargetKind);
