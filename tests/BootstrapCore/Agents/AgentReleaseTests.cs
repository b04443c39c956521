/*
 * Checks how each agent's release descriptor maps a release tag and a full commit to an exact
 * install target. Only a canonical vYYYY.M.D tag and a lowercase 40-character commit are accepted.
 */
using NorvaNo.Bootstrap.Core.Agents.Releases;

namespace NorvaNo.Tests.BootstrapCore.Agents;

public sealed class AgentReleaseTests
{
    private const string Commit = "0123456789abcdef0123456789abcdef01234567";

    [Fact]
    public void A_canonical_tag_and_full_commit_map_to_each_agents_exact_target()
    {
        // Hermes targets the commit itself, while OpenClaw's target is the tag without its leading
        // v.
        Assert.Equal(Commit, AgentReleaseDescriptors.Hermes.MapExactTarget("v2026.4.1", Commit));
        Assert.Equal("2026.1.29", AgentReleaseDescriptors.OpenClaw.MapExactTarget("v2026.1.29", Commit));
    }

    /// <summary>
    /// Twelve characters is too short, and uppercase hex is refused even at full length; both fail
    /// with ArgumentException rather than AgentReleaseException.
    /// </summary>
    [Theory]
    [InlineData("0123456789ab")]
    [InlineData("0123456789ABCDEF0123456789ABCDEF01234567")]
    public void A_short_or_uppercase_commit_is_refused(string commit)
        => Assert.Throws<ArgumentException>(() => AgentReleaseDescriptors.Hermes.MapExactTarget("v2026.4.1", commit));

    /// <summary>
    /// Each case breaks the shape one way: a zero-padded month, a missing v prefix, a pre-release
    /// suffix.
    /// </summary>
    [Theory]
    [InlineData("v2026.04.1")]
    [InlineData("2026.4.1")]
    [InlineData("v2026.4.1-rc1")]
    public void A_tag_outside_the_canonical_shape_is_refused(string tag)
        => Assert.Equal(
            AgentReleaseFailureKind.InvalidTagTarget,
            Assert.Throws<AgentReleaseException>(() => AgentReleaseDescriptors.Hermes.MapExactTarget(tag, Commit)).Kind);
}
