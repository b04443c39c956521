using NorvaNo.Bootstrap.Core.Agents;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Core;
using NorvaNo.Tests.BootstrapCore.Agents;
using NorvaNo.Tests.BootstrapCore.Environment;

namespace NorvaNo.Tests.ControlApp;

/// <summary>
/// The ops behind the ControlApp's web messages, through <see cref="AgentHostOpRouter"/> as its
/// handlers build it (data folder only), in a temporary HOME with the agent stand-ins on PATH.
/// </summary>
[Collection(EnvironmentCollection.Name)]
public sealed class AgentHostOpTests
{
    [Theory]
    [InlineData("openclaw")]
    [InlineData("hermes")]
    public async Task A_known_provider_configured_as_the_model_lands_in_the_agents_config_and_its_status(string agent)
    {
        using var host = new AgentTestHost();
        var router = new AgentHostOpRouter(host.DataDir);
        var configPath = agent == "hermes"
            ? HermesHome.Resolve().ConfigYamlPath
            : Path.Combine(host.Home, ".openclaw", "openclaw.json");

        var provider = (await router.GetKnownProvidersAsync(agent)).First(p => p.Provider == "anthropic");
        var modelId = provider.Models[0].Id;
        var result = await router.ConfigureModelAsync(provider.Provider, modelId, "sk-ant-test", agent);

        Assert.True(result.Success, result.Error);
        Assert.Contains(modelId, File.ReadAllText(configPath));
        Assert.EndsWith(modelId, router.GetModelStatus(agent).DefaultModel);
    }

    [Fact]
    public async Task A_cloud_model_configured_after_a_local_one_leaves_no_local_key_or_context_length()
    {
        using var host = new AgentTestHost();
        Assert.True(HermesModelService.SetLocalModel("llama3.1:8b", "http://127.0.0.1:11434/v1", null, null).Ok);
        var router = new AgentHostOpRouter(host.DataDir);
        var provider = (await router.GetKnownProvidersAsync("hermes")).First(p => p.Provider == "anthropic");

        var result = await router.ConfigureModelAsync(provider.Provider, provider.Models[0].Id, "sk-ant-test", "hermes");

        Assert.True(result.Success, result.Error);
        var config = File.ReadAllText(HermesHome.Resolve().ConfigYamlPath);
        Assert.DoesNotContain("api_key", config);
        Assert.DoesNotContain("context_length", config);
    }

    [Theory]
    [InlineData("openclaw")]
    [InlineData("hermes")]
    public async Task Start_and_restart_reach_the_agent_stand_in(string agent)
    {
        using var host = new AgentTestHost();
        host.EnsureBridgeSecret();
        if (agent == "hermes")
        {
            Assert.True(OpenClawMcpBridgeConfig.SetHermesApiKey("hermes-test-key").ok);
            var home = HermesHome.Resolve();
            Directory.CreateDirectory(home.Root);
            File.WriteAllText(home.EnvFilePath, "API_SERVER_ENABLED=true\nAPI_SERVER_PORT=8642\nAPI_SERVER_HOST=127.0.0.1\n");
        }

        var router = new AgentHostOpRouter(host.DataDir);
        try
        {
            var started = await router.StartAsync(agent);
            Assert.True(started.Success, started.Error);
            var restarted = await router.RestartAsync(agent);
            Assert.True(restarted.Success, restarted.Error);
            Assert.True(agent == "hermes"
                ? await new HermesRuntimeSupervisor(host.DataDir).IsRunningAsync(CancellationToken.None)
                : await OpenClawProcessManager.IsRunningAsync());
        }
        finally
        {
            if (agent == "hermes")
                await new HermesRuntimeSupervisor(host.DataDir).StopAsync(null, CancellationToken.None);
            else
                await new OpenClawRuntimeSupervisor().StopAsync(null, CancellationToken.None);
        }
    }

    [Fact]
    public async Task An_OpenClaw_start_in_a_Docker_install_records_no_host_pid()
    {
        using var host = new AgentTestHost();
        host.EnsureBridgeSecret();
        var compose = Path.Combine(host.Home, ".openclaw", "docker", "docker-compose.yml");
        Directory.CreateDirectory(Path.GetDirectoryName(compose)!);
        File.WriteAllText(compose, "services: {}\n");
        try
        {
            var started = await new AgentHostOpRouter(host.DataDir).StartAsync("openclaw");
            Assert.True(started.Success, started.Error);
            Assert.False(File.Exists(OpenClawProcessManager.PidFilePath));
        }
        finally
        {
            await OpenClawProcessManager.StopAsync(OpenClawInstallMode.DockerCompose);
        }
    }

    [Theory]
    [InlineData("openclaw", "{ \"agents\": ")]
    [InlineData("hermes", "model: [unclosed")]
    public async Task Validate_reports_a_broken_config(string agent, string brokenText)
    {
        using var host = new AgentTestHost();
        var configPath = agent == "hermes"
            ? HermesHome.Resolve().ConfigYamlPath
            : Path.Combine(host.Home, ".openclaw", "openclaw.json");
        Directory.CreateDirectory(Path.GetDirectoryName(configPath)!);
        File.WriteAllText(configPath, brokenText);

        var validation = await new AgentHostOpRouter(host.DataDir).ValidateAsync(agent);

        Assert.NotEmpty(validation.Errors);
    }
}
