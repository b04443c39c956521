/*
 * Checks that OllamaJobRunner admits one job at a time. While a pull waits on a
 * TaskCompletionSource, TryStart refuses a second job. Once released, the snapshot shows Succeeded
 * with the last reported phase and percent and the job kind. A job that throws is recorded as
 * Failed with the exception message.
 */
using NorvaNo.Bootstrap.Core.LocalModels;

namespace NorvaNo.Tests.BootstrapCore;

public class OllamaJobRunnerTests
{
    [Fact]
    public async Task Runs_one_job_at_a_time_and_records_progress_and_failure()
    {
        var jobs = new OllamaJobRunner();
        var release = new TaskCompletionSource();

        Assert.True(jobs.TryStart("pull", "qwen3:8b", async (report, _) =>
        {
            report("Pull", 50, "pulling");
            await release.Task;
        }));
        Assert.False(jobs.TryStart("install", "primary", (_, _) => Task.CompletedTask));

        release.SetResult();
        var done = await WaitFinishedAsync(jobs);
        Assert.Equal((OllamaJobSnapshot.Succeeded, "Pull", 50, "pull"), (done.State, done.Phase, done.Percent, done.Kind));

        Assert.True(jobs.TryStart("install", "primary", (_, _) => throw new InvalidOperationException("no network")));
        var failed = await WaitFinishedAsync(jobs);
        Assert.Equal((OllamaJobSnapshot.Failed, "no network"), (failed.State, failed.Error));
    }

    private static async Task<OllamaJobSnapshot> WaitFinishedAsync(OllamaJobRunner jobs)
    {
        // Polls every 50 ms for at most 100 rounds, about 5 seconds, and then returns the snapshot
        // in whatever state it is.
        for (var i = 0; i < 100 && jobs.Current!.State == OllamaJobSnapshot.Running; i++)
        {
            await Task.Delay(50);
        }

        return jobs.Current!;
    }
}
