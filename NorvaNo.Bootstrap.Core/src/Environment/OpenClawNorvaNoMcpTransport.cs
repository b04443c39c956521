namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>How OpenClaw reaches the NorvaNo MCP bridge.</summary>
public enum OpenClawNorvaNoMcpTransport
{
    HostManagedStdio,
    DockerHttp,
}
