namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>How OpenClaw was installed on this machine (OpenClawInstallDetector).</summary>
public enum OpenClawInstallMode
{
    Unknown,
    NpmGlobal,
    Script,
    DockerCompose,
}
