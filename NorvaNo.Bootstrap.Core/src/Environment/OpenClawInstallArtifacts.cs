namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Positive artifact evidence that an OpenClaw installation already exists.
/// Every property is presence-only and defaults to <c>false</c>.
/// </summary>
public sealed record OpenClawInstallArtifacts
{
    /// <summary>
    /// A docker compose file that looks like an OpenClaw stack rather than any unrelated
    /// project's compose file.
    /// </summary>
    public bool DockerComposeConfigExists { get; init; }

    /// <summary>
    /// An <c>openclaw</c> binary under the global npm install prefix.
    /// </summary>
    public bool NpmGlobalBinaryExists { get; init; }

    /// <summary>
    /// An <c>openclaw</c> command discoverable through the current process's <c>PATH</c>.
    /// </summary>
    public bool CommandAvailableOnPath { get; init; }

    /// <summary>
    /// The npm shims for <c>openclaw</c> under the global npm install prefix.
    /// </summary>
    public bool NpmGlobalConfigExists { get; init; }

    /// <summary>
    /// A script-installed binary whose filename starts with <c>openclaw</c>.
    /// </summary>
    public bool ScriptBinaryExists { get; init; }
}
