using System.Diagnostics;

namespace NorvaNo.Tests.ControlApp;

/// <summary>
/// The built ControlApp started as the tray's <c>ControlAppLauncher</c> starts it. On this machine
/// Photino's native shell cannot load (glibc 2.36), so the program takes its browser fallback,
/// which goes through <c>xdg-open</c> on PATH: here a script that records the URL it is given.
/// </summary>
public sealed class ControlAppProgramTests
{
    [Fact]
    public async Task The_ticket_on_stdin_opens_the_signed_in_bootstrap_url_in_one_browser_tab_and_exits_0()
    {
        // Every path the app might write to points into this folder, so the finally block removes
        // all of it.
        var dir = Directory.CreateTempSubdirectory("norvano-controlapp-").FullName;
        try
        {
            var opened = Path.Combine(dir, "opened");
            var xdgOpen = Path.Combine(dir, "xdg-open");
            // The stub appends each URL on its own line, so a second browser launch would show up
            // as a second line.
            File.WriteAllText(xdgOpen, $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
            File.SetUnixFileMode(xdgOpen, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            var startInfo = new ProcessStartInfo(Path.Combine(TestPaths.RepositoryRoot(), "artifacts", "install", "NorvaNo.ControlApp"))
            {
                ArgumentList = { "--gateway-url", "http://localhost:5100/admin/approvals", "--bootstrap-ticket-stdin" },
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                Environment =
                {
                    ["PATH"] = dir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"),
                    ["HOME"] = dir,
                    ["NORVANO_DATA_DIR"] = dir,
                },
            };
            using var process = Process.Start(startInfo)!;
            // Both pipes are drained before stdin is written, so a chatty child cannot stall on a
            // full pipe and hang the wait below.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await process.StandardInput.WriteLineAsync("t+k/1=");
            // Closing stdin gives the app end-of-input after the single ticket line.
            process.StandardInput.Close();
            await process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);

            // The message carries both streams so a failing exit code shows why.
            Assert.True(process.ExitCode == 0, await output + await error);
            // The stub may run after the app has exited, so this polls up to 50 × 100 ms = 5 s for
            // the file.
            for (var i = 0; i < 50 && !File.Exists(opened); i++)
                await Task.Delay(100);
            // The ticket "t+k/1=" is percent-encoded to t%2Bk%2F1%3D, and the redirect is the
            // gateway URL's path "/admin/approvals", encoded on the same origin.
            Assert.Equal(
                ["http://localhost:5100/api/local/session/bootstrap?ticket=t%2Bk%2F1%3D&redirect=%2Fadmin%2Fapprovals"],
                File.ReadAllLines(opened));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}
