/*
 * Holds the two supported agent release descriptors and their tag-to-target rules. OpenClaw
 * releases resolve to an npm version taken from the tag and Hermes releases to the full commit
 * SHA; both require a canonical numeric tag whose first component is four digits not starting with
 * zero.
 */
namespace NorvaNo.Bootstrap.Core.Agents.Releases;

public static class AgentReleaseDescriptors
{
    public static AgentReleaseDescriptor OpenClaw { get; } = new(
        agentId: "openclaw",
        owner: "openclaw",
        repository: "openclaw",
        targetKind: AgentReleaseTargetKind.NpmVersion,
        mapExactTarget: MapOpenClawTarget);

    public static AgentReleaseDescriptor Hermes { get; } = new(
        agentId: "hermes",
        owner: "NousResearch",
        repository: "hermes-agent",
        targetKind: AgentReleaseTargetKind.GitCommit,
        mapExactTarget: MapHermesTarget);

    public static AgentReleaseDescriptor GetRequired(string agentId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(agentId);

        // Matching is ordinal and case-sensitive, so "OpenClaw" or "HERMES" falls through to the
        // ArgumentOutOfRangeException.
        if (string.Equals(agentId, OpenClaw.AgentId, StringComparison.Ordinal))
        {
            return OpenClaw;
        }

        if (string.Equals(agentId, Hermes.AgentId, StringComparison.Ordinal))
        {
            return Hermes;
        }

        throw new ArgumentOutOfRangeException(nameof(agentId), agentId, "Unsupported agent id.");
    }

    private static string MapOpenClawTarget(string releaseTag, string _)
    {
        var components = AgentReleaseValidation.ParseCanonicalTagComponents(releaseTag, minimumCount: 3, maximumCount: 3, displayName: "OpenClaw");
        // The first component must be four digits starting with 1 to 9: "v2025.1.15" passes,
        // "v999.1.1" fails here.
        if (!(components[0].Length == 4 && components[0][0] is >= '1' and <= '9'))
        {
            throw new AgentReleaseException(
                AgentReleaseFailureKind.InvalidTagTarget,
                OpenClaw.AgentId,
                "The OpenClaw release tag is not a canonical vYYYY.N.N release.");
        }

        // Drops the leading "v", so "v2025.1.15" maps to npm version "2025.1.15".
        var version = releaseTag[1..];
        if (!string.Equals("v" + version, releaseTag, StringComparison.Ordinal))
        {
            throw new AgentReleaseException(
                AgentReleaseFailureKind.InvalidTagTarget,
                OpenClaw.AgentId,
                "The OpenClaw release tag does not map losslessly to one npm version.");
        }

        return version;
    }

    private static string MapHermesTarget(string releaseTag, string fullCommitSha)
    {
        // Three or four components are allowed, so "v2025.3.1" and "v2025.3.1.2" both pass; the
        // tag only gates the release, and the SHA is the target.
        var components = AgentReleaseValidation.ParseCanonicalTagComponents(releaseTag, minimumCount: 3, maximumCount: 4, displayName: "Hermes");
        if (!(components[0].Length == 4 && components[0][0] is >= '1' and <= '9'))
        {
            throw new AgentReleaseException(
                AgentReleaseFailureKind.InvalidTagTarget,
                Hermes.AgentId,
                "The Hermes release tag is not a canonical vYYYY.N.N[.N] release.");
        }

        return fullCommitSha;
    }
}
