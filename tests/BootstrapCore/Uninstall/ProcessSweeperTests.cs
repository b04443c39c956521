/*
 * Starts a copy of /bin/sleep under a unique name beginning with NorvaNo. It then checks that
 * ProcessSweeper.KillNorvaNoProcesses kills that copy and logs its PID. Every other NorvaNo-named
 * process on the machine is passed to the sweep as an exclusion.
 */
using System.Diagnostics;
using NorvaNo.Bootstrap.Core.Uninstall;

namespace NorvaNo.Tests.BootstrapCore;

/// <summary>
/// Killing processes by name affects the whole machine, so this test runs in the collection that
/// runs alone.
/// </summary>
[Collection(ProcessWideCollection.Name)]
public class ProcessSweeperTests
{
    [Fact]
    public void Kills_a_running_NorvaNo_named_process()
    {
        if (!OperatingSystem.IsLinux()) return; // A renamed copy of /bin/sleep is the target.
        var dir = Directory.CreateTempSubdirectory("norvano-sweep-").FullName;
        // A random six-character suffix keeps the name distinct from targets started by other
        // runs.
        var name = "NorvaNoSweepTest" + Guid.NewGuid().ToString("N")[..6];
        var exe = Path.Combine(dir, name);
        File.Copy("/bin/sleep", exe);
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        // The argument 300 keeps the target alive for five minutes, well past the length of the
        // test.
        using var target = Process.Start(exe, "300");
        try
        {
            // Every other NorvaNo process on this machine (other runs) is excluded by name.
            var others = Process.GetProcesses()
                .Select(p => { using (p) { try { return p.ProcessName; } catch (InvalidOperationException) { return ""; } } })
                .Where(n => n.StartsWith("NorvaNo", StringComparison.OrdinalIgnoreCase) && n != name)
                .Distinct()
                .ToArray();
            var log = new List<string>();

            ProcessSweeper.KillNorvaNoProcesses(log.Add, others);

            // The kill gets up to five seconds to take effect.
            Assert.True(target.WaitForExit(5000));
            Assert.Contains(log, l => l.Contains($"PID {target.Id}"));
        }
        finally
        {
            // Cleanup kills the target only if the sweep did not, so a failing run leaves no
            // sleeper behind.
            if (!target.HasExited) target.Kill();
            Directory.Delete(dir, recursive: true);
        }
    }
}
