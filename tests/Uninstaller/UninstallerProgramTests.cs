/*
 * Starts the NorvaNo.Uninstaller executable from the test output folder with --check-plan against
 * a fresh install folder (with an uninstall subfolder) and data folder, with HOME in the scratch
 * directory. It expects exit code 0, a summary line naming the data root and a step count of 6 for
 * each plan, and both folders still in place afterwards.
 */
using System.Diagnostics;

namespace NorvaNo.Tests.Uninstaller;

/// <summary>
/// Runs the built uninstaller (copied beside the tests) with --check-plan, as a packaging check would.
/// </summary>
public sealed class UninstallerProgramTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("norvano-uninstaller-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task CheckPlanBuildsBothPlansWithoutTouchingTheMachine()
    {
        var install = Directory.CreateDirectory(Path.Combine(_dir, "install", "uninstall")).Parent!.FullName;
        var data = Directory.CreateDirectory(Path.Combine(_dir, "data")).FullName;

        var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "NorvaNo.Uninstaller"))
        {
            RedirectStandardOutput = true,
            ArgumentList = { "--check-plan", "--from", install, "--data-dir", data },
            Environment = { ["HOME"] = _dir },
        };
        using Process process = Process.Start(startInfo)!;
        // Standard output is read to the end before waiting for exit, so a full pipe cannot block
        // the child while the test waits.
        string stdout = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();

        Assert.Equal(0, process.ExitCode);
        Assert.Contains($"uninstall-plan-check OK dataRoot={data} keepAgents=6 removeEverything=6", stdout);
        Assert.True(Directory.Exists(install));
        Assert.True(Directory.Exists(data));
    }
}
