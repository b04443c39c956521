namespace NorvaNo.Bootstrap.Core.Agents.Releases;

internal static class AgentReleaseProgressReporter
{
    internal static void Report(IProgress<AgentReleaseProgress>? progress, AgentReleaseProgress update)
    {
        if (progress is null)
        {
            return;
        }

        // A diagnostic callback must never determine update success or mask primary cancellation.
        try
        {
            progress.Report(update);
        }
        catch
        {
            // Observer failures are intentionally non-authoritative.
        }
    }
}
