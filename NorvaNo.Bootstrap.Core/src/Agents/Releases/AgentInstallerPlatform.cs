namespace NorvaNo.Bootstrap.Core.Agents.Releases;

/// <summary>Which official installer script an agent release provides for this machine.</summary>
public enum AgentInstallerPlatform
{
    Unix,
    Windows,
}
