namespace NorvaNo.Tests.BootstrapCore;

/// <summary>
/// Tests that change process-wide state (PATH, NORVANO_DATA_DIR, port 11434) or kill processes by
/// name run alone, after the parallel collections.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ProcessWideCollection
{
    public const string Name = "BootstrapCore process-wide";
}
