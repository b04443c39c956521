using System.Diagnostics;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Core;
using NorvaNo.Tests.BootstrapCore.Environment;
using NorvaNo.Tests.Supervisor;
using NorvaNo.TrayAgent;

namespace NorvaNo.Tests.TrayAgent;

/// <summary>
/// The built tray (install root <c>NorvaNo --data-dir D</c>) under Xvfb, on the tests' session bus
/// (whose keyring holds the SecretStore key), on a data folder as the wizard leaves it: it starts
/// the supervisor from its install tree.
/// </summary>
[Collection(EnvironmentCollection.Name)]
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class TrayProgramTests
{
    private static readonly string[] Desktop = ["xvfb-run", "-a", "-s", "-screen 0 1280x800x24"];

    [Fact]
    public async Task The_tray_starts_the_supervisor_a_second_start_exits_and_a_restart_from_the_tray_brings_a_new_gateway()
    {
        using var host = new SupervisorHost();
        var opened = RecordBrowser(host);
        var tray = host.Start("artifacts/install/NorvaNo", Desktop);
        try
        {
            await host.WaitReadyAsync();
            var before = GatewayPid(host);
            Assert.Contains(host.Descendants().Values, name => name == "NorvaNo.Supervi");

            // The dashboard is opened once started: ControlApp takes its browser fallback here,
            // with a ticket the gateway redeems for a session.
            for (var wait = 0; wait < 120 && !File.Exists(opened); wait++)
                await Task.Delay(500);
            var url = Assert.Single(File.ReadAllLines(opened));
            Assert.StartsWith("http://localhost:5100/api/local/session/bootstrap?ticket=", url);
            using (var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            using (var signIn = await http.GetAsync(url))
            {
                Assert.Equal(System.Net.HttpStatusCode.Redirect, signIn.StatusCode);
                Assert.True(signIn.Headers.Contains("Set-Cookie"));
            }

            using var second = Process.Start(new ProcessStartInfo(Path.Combine(TestPaths.RepositoryRoot(), "artifacts/install/NorvaNo"))
            {
                ArgumentList = { "--data-dir", host.DataDirectory },
                Environment = { ["HOME"] = host.Home },
            })!;
            Assert.True(second.WaitForExit(15_000));
            Assert.Equal(0, second.ExitCode);
            Assert.False(tray.HasExited);

            var statuses = new List<string>();
            var relaunches = 0;
            var restarts = new TrayRestartCoordinator(new SupervisorRestartController(host.Control), statuses.Add, () => relaunches++);
            await restarts.RestartGatewayAsync();

            Assert.Equal(["Restarting Gateway…", "Gateway restarted."], statuses);
            Assert.Equal(1, relaunches);
            Assert.NotEqual(before, GatewayPid(host));
        }
        finally
        {
            await StopAsync(host, tray);
        }
    }

    [Fact]
    public async Task Without_a_gateway_in_the_install_tree_the_splash_shows_the_supervisor_error()
    {
        using var host = new SupervisorHost();
        var install = Path.Combine(Path.GetDirectoryName(host.DataDirectory)!, "install");
        // A copy of the install tree (hard links) without gateway/.
        using (var copy = Process.Start("cp", ["-al", Path.Combine(TestPaths.RepositoryRoot(), "artifacts/install"), install]))
            copy.WaitForExit();
        Directory.Delete(Path.Combine(install, "gateway"), recursive: true);
        var opened = RecordBrowser(host);

        var tray = host.Start(Path.Combine(install, "NorvaNo"), Desktop);
        try
        {
            string log = "";
            for (var wait = 0; wait < 240 && !log.Contains("NorvaNo did not start"); wait++)
            {
                await Task.Delay(500);
                log = string.Join("", Directory.EnumerateFiles(Path.Combine(host.DataDirectory, "logs", "trayagent")).Select(ReadShared));
            }

            Assert.Contains("Startup failed: Gateway executable not found", log);
            Assert.False(tray.HasExited);
            Assert.False(File.Exists(opened));
        }
        finally
        {
            await StopAsync(host, tray);
        }
    }

    /// <summary>A trailing --data-dir without a value is ignored; the first one wins.</summary>
    [Theory]
    [InlineData(new[] { "--data-dir", "/a", "--data-dir", "/b" }, "/a")]
    [InlineData(new[] { "--verbose", "--data-dir" }, null)]
    public void The_data_folder_comes_from_the_first_complete_data_dir_argument(string[] args, string? expected)
        => Assert.Equal(expected, TrayDataDir.ParseDataDir(args));

    /// <summary>
    /// An <c>xdg-open</c> first on the tray's PATH that records the URL it is given (no real
    /// browser here); returns the file it writes.
    /// </summary>
    private static string RecordBrowser(SupervisorHost host)
    {
        var root = TestPaths.RepositoryRoot();
        var bin = Directory.CreateDirectory(Path.Combine(host.Home, "bin")).FullName;
        var opened = Path.Combine(host.Home, "opened");
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        host.Environment["PATH"] = string.Join(Path.PathSeparator, bin, Path.Combine(root, "artifacts/stubs/openclaw"),
            Path.Combine(root, "artifacts/stubs/hermes"), Environment.GetEnvironmentVariable("PATH"));
        return opened;
    }

    private static int GatewayPid(SupervisorHost host)
        => host.Descendants().Single(p => p.Value.StartsWith("NorvaNo.Gateway", StringComparison.Ordinal)).Key;

    private static string ReadShared(string path)
    {
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }

    /// <summary>The tray outlives a supervisor stopped from outside, so it is ended here.</summary>
    private static async Task StopAsync(SupervisorHost host, Process tray)
    {
        var record = SupervisorRuntimeFile.TryRead(host.DataDirectory);
        if (record is { SocketPath.Length: > 0 })
            await host.Control.StopAsync();
        for (var wait = 0; wait < 180 && SupervisorRuntimeFile.IsSupervisorAlive(record); wait++)
            await Task.Delay(500);
        tray.Kill(entireProcessTree: true);
        tray.WaitForExit();
    }
}
