namespace NorvaNo.Bootstrap.Core.Models;

public sealed record BootstrapOptions
{
    /// <summary>
    /// Defaults to a ".norvano" folder inside the user's profile directory.
    /// </summary>
    public string DataDirectory { get; init; } = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
        ".norvano"
    );
    public int HostIntegrityPort { get; init; } = 5102;
    /// <summary>
    /// Both health-check values are in seconds, so 30 and 5 allow about six polls.
    /// </summary>
    public int HealthCheckTimeoutSeconds { get; init; } = 30;
    public int HealthCheckIntervalSeconds { get; init; } = 5;
    public bool LaunchWizardOnFirstRun { get; init; } = true;
}
