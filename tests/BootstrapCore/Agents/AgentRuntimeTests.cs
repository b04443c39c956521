/*
 * Runs the OpenClaw and Hermes installers and runtime supervisors end to end against the
 * executables AgentTestHost puts on PATH. Each test builds a fresh host, so HOME, the data folder
 * and PATH go back when it is disposed, and the collection attribute keeps these process-wide
 * changes away from other tests. Supervisor tests pair StartAsync with StopAsync in finally, then
 * check that nothing answers any more.
 */
using System.Net;
using System.Net.Http.Headers;
using NorvaNo.Bootstrap.Core.Agents;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Tests.BootstrapCore.Environment;

namespace NorvaNo.Tests.BootstrapCore.Agents;

/// <summary>
/// The OpenClaw and Hermes installers and runtime supervisors against the `openclaw` and
/// `hermes` stand-ins on PATH (ports 18789 and 8642).
/// </summary>
[Collection(EnvironmentCollection.Name)]
public sealed class AgentRuntimeTests
{
    /// <summary>
    /// Handed to ConfigureAsync as the gateway address the agent configuration should point at.
    /// </summary>
    private const string GatewayUrl = "http://localhost:5100";

    [Fact]
    public async Task OpenClaw_installer_detects_the_installed_cli_and_verifies_the_config_it_writes()
    {
        using var host = new AgentTestHost();
        // The cast to OpenClawAgentInstaller below holds only because the name "OpenClaw" makes
        // the factory return that type.
        var installer = AgentInstallerFactory.Create("OpenClaw", new OpenClawSetupService());

        Assert.Equal(AgentInstallMode.OfficialScript, installer.Detect());
        Assert.Equal("2026.1.29", ((OpenClawAgentInstaller)installer).ObserveInstalledVersion());
        Assert.True((await installer.ProbeRuntimeAsync(CancellationToken.None)).healthy);

        // Configure writes openclaw.json under the sandbox HOME and Verify then checks it; the
        // last assertion confirms the file landed in the sandbox, not the real home.
        var (configured, configureError) = await installer.ConfigureAsync(GatewayUrl, CancellationToken.None);
        Assert.True(configured, configureError);
        var (verified, message) = await installer.VerifyAsync(CancellationToken.None);
        Assert.True(verified, message);
        Assert.True(File.Exists(Path.Combine(host.Home, ".openclaw", "openclaw.json")));
    }

    [Fact]
    public async Task OpenClaw_supervisor_starts_the_gateway_sees_it_healthy_and_stops_it()
    {
        using var host = new AgentTestHost();
        // The bridge secret is generated into the sandbox SecretStore before starting; the last
        // test shows a start without launch secrets is refused.
        host.EnsureBridgeSecret();
        var supervisor = new OpenClawRuntimeSupervisor();

        var (started, error) = await supervisor.StartAsync(null, CancellationToken.None);
        try
        {
            Assert.True(started, error);
            Assert.True(await supervisor.IsRunningAsync(CancellationToken.None));
        }
        finally
        {
            // Stopping in finally keeps a failed assertion from leaving the gateway process
            // running after the sandbox is gone.
            await supervisor.StopAsync(null, CancellationToken.None);
        }

        // Checked after stop and outside the try, so a gateway that still answers its health probe
        // fails the test.
        Assert.False(await supervisor.IsRunningAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Hermes_supervisor_starts_the_gateway_with_its_api_key_sees_it_healthy_and_stops_it()
    {
        using var host = new AgentTestHost();
        host.EnsureBridgeSecret();
        // Stores the API key in the SecretStore; the ok flag must be true or the gateway started
        // below gets no key.
        Assert.True(OpenClawMcpBridgeConfig.SetHermesApiKey("hermes-test-key").ok);
        var home = HermesHome.Resolve();
        Directory.CreateDirectory(home.Root);
        File.WriteAllText(home.EnvFilePath, "API_SERVER_ENABLED=true\nAPI_SERVER_PORT=8642\nAPI_SERVER_HOST=127.0.0.1\n");
        var supervisor = new HermesRuntimeSupervisor(host.DataDir);

        var (started, error) = await supervisor.StartAsync(null, CancellationToken.None);
        try
        {
            Assert.True(started, error);
            Assert.True(await supervisor.IsRunningAsync(CancellationToken.None));

            // The API key from the SecretStore reaches the gateway's environment.
            using var http = new HttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:8642/v1/models");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "hermes-test-key");
            Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(request)).StatusCode);
        }
        finally
        {
            await supervisor.StopAsync(null, CancellationToken.None);
        }

        Assert.False(await supervisor.IsRunningAsync(CancellationToken.None));
        // Stopping must also remove the PID file, not only end the process.
        Assert.False(File.Exists(supervisor.PidFilePath));
    }

    [Fact]
    public async Task Hermes_supervisor_refuses_to_start_without_its_launch_secrets()
    {
        using var host = new AgentTestHost();
        var home = HermesHome.Resolve();
        Directory.CreateDirectory(home.Root);
        // Neither the bridge secret nor a Hermes API key is stored in this sandbox, so StartAsync
        // must fail instead of launching.
        File.WriteAllText(home.EnvFilePath, "API_SERVER_ENABLED=true\n");

        var (started, error) = await new HermesRuntimeSupervisor(host.DataDir).StartAsync(null, CancellationToken.None);

        Assert.False(started);
        // The error text must name the missing launch secrets.
        Assert.Contains("launch secrets", error);
    }
}
