/*
 * Record that ManagedGitProvisioner writes only after the unpacked bundled Git answers --version.
 * It is read back so that install can be reused instead of unpacked again.
 */
using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.Prerequisites;

/// <summary>
/// Written to <c>&lt;data&gt;/runtime/git/git-install.json</c> once the bundled Git is unpacked.
/// </summary>
public sealed record ManagedGitManifest
{
    public const string SchemaUrl = "https://norvano.example/schemas/git-install/v1.json";

    [JsonPropertyName("schema")]
    public string? Schema { get; init; }

    [JsonPropertyName("git_version")]
    public required string GitVersion { get; init; }

    [JsonPropertyName("archive_sha256")]
    public required string ArchiveSha256 { get; init; }

    [JsonPropertyName("git_path")]
    public required string GitPath { get; init; }

    /// <summary>
    /// On reuse, this value goes with GitPath into the Bundled ManagedGitEnvironment, which sets
    /// GIT_EXEC_PATH from it.
    /// </summary>
    [JsonPropertyName("exec_path")]
    public string? ExecPath { get; init; }

    [JsonPropertyName("installed_at")]
    public string? InstalledAt { get; init; }
}
