/*
 * Checks how the GitHub release resolver turns a repository's latest release into an exact commit.
 * A message handler serves three fixed REST answers: the latest release, the tag's ref and the
 * annotated tag object, which the resolver follows to peel the tag down to its commit. The
 * refUrlTag parameter lets one test make the ref's url name a different tag, which must be refused
 * as invalid metadata.
 */
using System.Net;
using System.Text;
using NorvaNo.Bootstrap.Core.Agents.Releases;

namespace NorvaNo.Tests.BootstrapCore.Agents;

public sealed class GitHubAgentReleaseResolverTests
{
    /// <summary>
    /// The ref points at this annotated tag object, not at the commit directly, so resolving needs
    /// the extra tags lookup.
    /// </summary>
    private const string TagObject = "1111111111111111111111111111111111111111";
    private const string Commit = "2222222222222222222222222222222222222222";

    [Fact]
    public async Task The_latest_release_tag_is_peeled_through_its_annotated_tag_to_the_commit()
    {
        var resolver = new GitHubAgentReleaseResolver(new HttpClient(new GitHubApi(refUrlTag: "v2026.4.1")));

        var selection = await resolver.ResolveLatestAsync(AgentReleaseDescriptors.Hermes, AgentInstallerPlatform.Unix, null, CancellationToken.None);

        // The selection holds the tag, then the commit twice, with a git-commit target kind,
        // matching Hermes mapping a tag and commit to the commit itself.
        Assert.Equal(new AgentReleaseSelection("v2026.4.1", Commit, Commit, AgentReleaseTargetKind.GitCommit), selection);
    }

    [Fact]
    public async Task A_tag_ref_answer_for_another_tag_is_refused()
    {
        // v2026.3.9 puts another tag in the ref's url while its ref name still says v2026.4.1, so
        // the answer no longer matches the requested tag.
        var resolver = new GitHubAgentReleaseResolver(new HttpClient(new GitHubApi(refUrlTag: "v2026.3.9")));

        var error = await Assert.ThrowsAsync<AgentReleaseException>(() =>
            resolver.ResolveLatestAsync(AgentReleaseDescriptors.Hermes, AgentInstallerPlatform.Unix, null, CancellationToken.None));

        Assert.Equal(AgentReleaseFailureKind.InvalidMetadata, error.Kind);
    }

    /// <summary>The three GitHub REST answers for NousResearch/hermes-agent's latest release v2026.4.1.</summary>
    private sealed class GitHubApi(string refUrlTag) : HttpMessageHandler
    {
        private const string Repo = "https://api.github.com/repos/NousResearch/hermes-agent";

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Matching on the full absolute URI means any request outside the three expected paths
            // gets a 404.
            var json = request.RequestUri!.AbsoluteUri switch
            {
                Repo + "/releases/latest" => """{"id":1,"tag_name":"v2026.4.1","draft":false,"prerelease":false}""",
                Repo + "/git/ref/tags/v2026.4.1" =>
                    $$$"""{"ref":"refs/tags/v2026.4.1","url":"{{{Repo}}}/git/refs/tags/{{{refUrlTag}}}","object":{"sha":"{{{TagObject}}}","type":"tag"}}""",
                Repo + "/git/tags/" + TagObject => $$$"""{"sha":"{{{TagObject}}}","object":{"sha":"{{{Commit}}}","type":"commit"}}""",
                _ => null,
            };
            return Task.FromResult(json is null
                ? new HttpResponseMessage(HttpStatusCode.NotFound)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
        }
    }
}
