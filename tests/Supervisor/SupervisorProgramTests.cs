using System.Diagnostics;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Core.SingleInstance;
using NorvaNo.Core.SupervisorControl;
using NorvaNo.Tests.BootstrapCore.Environment;

namespace NorvaNo.Tests.Supervisor;

/// <summary>
/// The built supervisor as a process: boot of the executor, the gateway (on 5100) and the agent
/// stand-ins (on 18789 and 8642), and the signed control socket. One supervisor at a time, in the
/// collection the other agent stand-in tests use, since the ports are fixed.
/// </summary>
[Collection(EnvironmentCollection.Name)]
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class SupervisorProgramTests
{
    [Fact]
    public async Task Boot_starts_executor_gateway_and_the_installed_agents_and_reports_them()
    {
        using var host = new SupervisorHost(createDataDirectory: true, "openclaw", "hermes");
        host.Start();

        var status = await host.WaitReadyAsync();

        Assert.Equal("Ready", status.StatusText);
        Assert.False(status.WaitingForSecretStore);
        Assert.Equal(["hermes", "openclaw"], status.AgentHealth.Where(a => a.IsHealthy).Select(a => a.AgentId).Order());
        Assert.Equal(host.Process!.Id, SupervisorRuntimeFile.TryRead(host.DataDirectory)!.Pid);
        var children = host.Descendants().Values;
        Assert.Contains(children, name => name.StartsWith("NorvaNo.Executo", StringComparison.Ordinal));
        Assert.Contains(children, name => name.StartsWith("NorvaNo.Gateway", StringComparison.Ordinal));
    }

    [Fact]
    public void A_missing_data_folder_exits_3()
    {
        using var host = new SupervisorHost(createDataDirectory: false);
        var breadcrumb = Path.Combine(Path.GetTempPath(), "norvano-supervisor-missing-" + SupervisorControlProtocol.DataRootKey(host.DataDirectory));
        try
        {
            var process = host.Start();

            Assert.True(process.WaitForExit(30_000));
            Assert.Equal(3, process.ExitCode);
            Assert.False(Directory.Exists(host.DataDirectory));
        }
        finally
        {
            File.Delete(breadcrumb);
        }
    }

    [Fact]
    public async Task A_second_supervisor_on_the_same_data_folder_exits_0_and_other_programs_keep_their_guard()
    {
        using var host = new SupervisorHost();
        host.Start();
        await host.WaitReadyAsync();

        using var second = host.Start();

        Assert.True(second.WaitForExit(30_000));
        Assert.Equal(0, second.ExitCode);
        Assert.False(host.Process!.HasExited);
        // Another program (the tray, here this test process) still owns its own guard on the folder.
        using var otherProgram = SingleInstanceGuard.Acquire(host.DataDirectory, logger: null);
        Assert.True(otherProgram.IsPrimary);
    }

    /// <summary>"gateway" restarts the gateway alone; "all" restarts the agents and the core pair.</summary>
    [Theory]
    [InlineData("gateway")]
    [InlineData("all")]
    public async Task Restart_replaces_the_gateway_with_a_healthy_one(string target)
    {
        using var host = new SupervisorHost();
        host.Start();
        await host.WaitReadyAsync();
        var before = GatewayPid(host);

        var result = await host.Control.RestartAsync(target);

        Assert.Equal("RestartedHealthy", result!.Status);
        Assert.NotEqual(before, GatewayPid(host));
        Assert.True((await host.Control.GetStatusAsync())!.Ready);
    }

    [Fact]
    public async Task Stop_ends_the_supervisor_and_every_process_it_started()
    {
        using var host = new SupervisorHost();
        host.Start();
        await host.WaitReadyAsync();
        var children = host.Descendants().Keys.ToArray();
        Assert.NotEmpty(children);

        Assert.True(await host.Control.StopAsync());

        Assert.True(host.Process!.WaitForExit(90_000));
        Assert.Equal(0, host.Process.ExitCode);
        Assert.All(children, pid => Assert.False(IsAlive(pid), $"process {pid} outlived the supervisor"));
    }

    private static int GatewayPid(SupervisorHost host)
        => host.Descendants().Single(p => p.Value.StartsWith("NorvaNo.Gateway", StringComparison.Ordinal)).Key;

    private static bool IsAlive(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
