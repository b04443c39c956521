namespace NorvaNo.Tests.BootstrapCore.Environment;

/// <summary>
/// Tests that set NORVANO_DATA_DIR, NORVANO_SECRETSTORE_KEY or the library's static path
/// overrides run alone, after the parallel collections.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class EnvironmentCollection
{
    public const string Name = "BootstrapCore environment process-wide";
}
