/*
 * Describes where an agent's releases live on GitHub and how a release resolves to an install
 * target. It builds every metadata and installer URI on api.github.com from the owner and
 * repository, fixes a size cap for each response type, and routes tag-to-target mapping through
 * MapExactTarget, which validates the inputs before the agent-specific delegate runs.
 */
using System.Collections.ObjectModel;

namespace NorvaNo.Bootstrap.Core.Agents.Releases;

public sealed class AgentReleaseDescriptor
{
    /// <summary>
    /// Agent-specific mapping from a tag and a validated full SHA to the install target; callers
    /// reach it only through MapExactTarget.
    /// </summary>
    private readonly Func<string, string, string> _mapExactTarget;
    private readonly ReadOnlyCollection<string> _allowedHttpsHosts;

    internal AgentReleaseDescriptor(
        string agentId,
        string owner,
        string repository,
        AgentReleaseTargetKind targetKind,
        Func<string, string, string> mapExactTarget)
    {
        AgentId = agentId;
        Owner = owner;
        Repository = repository;
        TargetKind = targetKind;
        _mapExactTarget = mapExactTarget;
        _allowedHttpsHosts = Array.AsReadOnly(new[] { "api.github.com" });
    }

    public string AgentId { get; }

    public string Owner { get; }

    public string Repository { get; }

    public string RepositoryId => Owner + "/" + Repository;

    public AgentReleaseTargetKind TargetKind { get; }

    /// <summary>
    /// Byte caps: 512 KiB (524,288) for release JSON, 64 KiB (65,536) for tag responses, and 1 MiB
    /// (1,048,576) for the installer.
    /// </summary>
    public long MaxReleaseResponseBytes => 512L * 1024;

    public long MaxTagResponseBytes => 64L * 1024;

    public long MaxInstallerBytes => 1024L * 1024;

    public TimeSpan MetadataTimeout => AgentReleaseLimits.MetadataTimeout;

    public TimeSpan InstallerDownloadTimeout => AgentReleaseLimits.InstallerDownloadTimeout;

    public IReadOnlyList<string> AllowedHttpsHosts => _allowedHttpsHosts;

    public string GetInstallerPath(AgentInstallerPlatform platform) => platform switch
    {
        AgentInstallerPlatform.Unix => "scripts/install.sh",
        AgentInstallerPlatform.Windows => "scripts/install.ps1",
        _ => throw new ArgumentOutOfRangeException(nameof(platform))
    };

    public string MapExactTarget(string releaseTag, string fullCommitSha)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(releaseTag);
        // The SHA is checked as 40 lowercase hex characters before the delegate sees it, so a
        // mapper can return it unchanged.
        var target = AgentReleaseValidation.NormalizeFullSha(fullCommitSha, nameof(fullCommitSha));
        return _mapExactTarget(releaseTag, target);
    }

    internal Uri LatestReleaseUri => BuildApiUri($"/repos/{Owner}/{Repository}/releases/latest");

    internal Uri BuildReleaseUri(long releaseId) => BuildApiUri($"/repos/{Owner}/{Repository}/releases/{releaseId}");

    internal Uri BuildTagRefRequestUri(string tag) => BuildApiUri($"/repos/{Owner}/{Repository}/git/ref/tags/{Uri.EscapeDataString(tag)}");

    /// <summary>
    /// Differs from the request form only in the refs segment, git/refs/tags rather than
    /// git/ref/tags.
    /// </summary>
    internal Uri BuildTagRefResponseUri(string tag) => BuildApiUri($"/repos/{Owner}/{Repository}/git/refs/tags/{Uri.EscapeDataString(tag)}");

    internal Uri BuildTagObjectUri(string sha) => BuildApiUri($"/repos/{Owner}/{Repository}/git/tags/{AgentReleaseValidation.NormalizeFullSha(sha, nameof(sha))}");

    internal Uri BuildCommitObjectUri(string sha) => BuildApiUri($"/repos/{Owner}/{Repository}/git/commits/{AgentReleaseValidation.NormalizeFullSha(sha, nameof(sha))}");

    public Uri BuildInstallerUri(string fullCommitSha, AgentInstallerPlatform platform)
    {
        var sha = AgentReleaseValidation.NormalizeFullSha(fullCommitSha, nameof(fullCommitSha));
        // Each path segment is escaped separately so the slashes between them survive:
        // "scripts/install.sh" stays as is, while a reserved character inside a segment would be
        // percent-encoded.
        var path = string.Join("/", GetInstallerPath(platform).Split('/').Select(Uri.EscapeDataString));
        return new Uri($"https://api.github.com/repos/{Uri.EscapeDataString(Owner)}/{Uri.EscapeDataString(Repository)}/contents/{path}?ref={sha}", UriKind.Absolute);
    }

    private static Uri BuildApiUri(string path) => new Uri("https://api.github.com" + path, UriKind.Absolute);
}
