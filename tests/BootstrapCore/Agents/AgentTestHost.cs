using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Tests.BootstrapCore.Environment;

namespace NorvaNo.Tests.BootstrapCore.Agents;

/// <summary>
/// The BootstrapCore sandbox (temporary HOME, data folder, install tree) with the built
/// SecretStore in its install tree and the built agent stand-ins (artifacts/stubs/openclaw,
/// artifacts/stubs/hermes) in front of PATH. Restores PATH on dispose.
/// </summary>
internal sealed class AgentTestHost : IDisposable
{
    private readonly string? _previousPath = System.Environment.GetEnvironmentVariable("PATH");

    public AgentTestHost()
    {
        var root = TestPaths.RepositoryRoot();
        var secretStore = Path.Combine(root, "artifacts", "install", "secretstore", "NorvaNo.SecretStore");
        File.WriteAllText(Sandbox.SecretStorePath, $"#!/bin/sh\nexec '{secretStore}' \"$@\"\n");
        System.Environment.SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator,
            Path.Combine(root, "artifacts", "stubs", "openclaw"),
            Path.Combine(root, "artifacts", "stubs", "hermes"),
            _previousPath));
    }

    public BootstrapCoreSandbox Sandbox { get; } = new();

    public string DataDir => Sandbox.DataDir;

    public string Home => Sandbox.Home;

    /// <summary>The NorvaNo MCP bridge secret, generated into the SecretStore.</summary>
    public string EnsureBridgeSecret() => OpenClawMcpBridgeConfig.EnsureMcpBridgeSecret(DataDir);

    public void Dispose()
    {
        System.Environment.SetEnvironmentVariable("PATH", _previousPath);
        Sandbox.Dispose();
    }
}
