/*
 * Runs UninstallEngine.RunAsync over plans of UninstallStep delegates against a temporary install
 * folder. It checks that each step's status is recorded in plan order. A throwing step must be
 * recorded as Failed without stopping the plan. A step past its timeout must become Warning.
 * Cancellation must mark the remaining steps Skipped.
 */
using NorvaNo.Bootstrap.Core.Uninstall;

namespace NorvaNo.Tests.BootstrapCore;

public class UninstallEngineTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("norvano-uninstall-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    // A step that deletes one item of the laid-out install, reporting NotFound when it is absent.
    private UninstallStep Remove(string relative) => new(relative, "Remove " + relative, TimeSpan.FromSeconds(10),
        async (context, ct) =>
        {
            // A file is deleted directly, a directory goes through the retrying delete, and
            // anything else is reported as NotFound.
            var path = Path.Combine(_root, relative);
            if (File.Exists(path))
            {
                File.Delete(path);
                return new UninstallStepResult(UninstallStepStatus.Done);
            }

            if (!Directory.Exists(path))
            {
                return new UninstallStepResult(UninstallStepStatus.NotFound, path + " is not there.");
            }

            // Up to 3 attempts, 50 ms apart; if the directory survives, the step becomes a Warning
            // and passes on what remains.
            var (ok, remaining) = await ScheduledDeletion.TryDeleteDirectoryWithRetryAsync(path, 3, TimeSpan.FromMilliseconds(50), ct);
            context.Log("Deleted " + path);
            return new UninstallStepResult(ok ? UninstallStepStatus.Done : UninstallStepStatus.Warning, null, remaining);
        });

    [Fact]
    public async Task Runs_plan_over_install_folder_recording_done_not_found_and_failed_steps()
    {
        Directory.CreateDirectory(Path.Combine(_root, "logs", "old"));
        File.WriteAllText(Path.Combine(_root, "logs", "old", "a.log"), "x");
        File.WriteAllText(Path.Combine(_root, "bootstrap.json"), "{}");
        var events = new List<UninstallStepEvent>();

        // Plan order matters here. logs holds a nested file, so it takes the directory branch.
        // keys never existed. The broken step throws synchronously. bootstrap.json is deleted
        // after the failure, which shows the engine carries on.
        var report = await UninstallEngine.RunAsync(
        [
            Remove("logs"),
            Remove("keys"),
            new UninstallStep("broken", "Broken step", TimeSpan.FromSeconds(10), (_, _) => throw new IOException("disk says no")),
            Remove("bootstrap.json"),
        ], new SyncProgress(events.Add), CancellationToken.None);

        Assert.Equal(
            new[] { UninstallStepStatus.Done, UninstallStepStatus.NotFound, UninstallStepStatus.Failed, UninstallStepStatus.Done },
            report.Steps.Select(s => s.Result.Status));
        // The exception message becomes the failed step's Detail.
        Assert.Equal("disk says no", report.Steps[2].Result.Detail);
        Assert.True(report.HasFailures);
        Assert.True(report.HasWarnings);
        // The broken step removes nothing, yet the root ends empty because the steps around it
        // removed logs and bootstrap.json.
        Assert.Empty(Directory.EnumerateFileSystemEntries(_root));
        Assert.Contains(events, e => e.StepId == "broken" && e.Completed == UninstallStepStatus.Failed);
    }

    [Fact]
    public async Task Timed_out_step_warns_and_cancel_skips_the_rest()
    {
        using var cts = new CancellationTokenSource();
        // Progress is null here, so the engine must run without a progress sink.
        var report = await UninstallEngine.RunAsync(
        [
            new UninstallStep("slow", "Slow", TimeSpan.FromMilliseconds(100), async (_, ct) =>
            {
                await Task.Delay(Timeout.Infinite, ct);
                return new UninstallStepResult(UninstallStepStatus.Done);
            }),
            new UninstallStep("cancel", "User cancels", TimeSpan.FromSeconds(10), (_, _) =>
            {
                // Cancelling the outer token from inside a step lets that step finish as Done, and
                // the next step is then Skipped without running.
                cts.Cancel();
                return Task.FromResult(new UninstallStepResult(UninstallStepStatus.Done));
            }),
            Remove("never-run"),
        ], null, cts.Token);

        Assert.Equal(
            new[] { UninstallStepStatus.Warning, UninstallStepStatus.Done, UninstallStepStatus.Skipped },
            report.Steps.Select(s => s.Result.Status));
    }

    /// <summary>
    /// Reports are forwarded on the calling thread, unlike Progress&lt;T&gt;, which posts them, so
    /// every event is already in the list when RunAsync returns.
    /// </summary>
    private sealed class SyncProgress(Action<UninstallStepEvent> report) : IProgress<UninstallStepEvent>
    {
        public void Report(UninstallStepEvent value) => report(value);
    }
}
