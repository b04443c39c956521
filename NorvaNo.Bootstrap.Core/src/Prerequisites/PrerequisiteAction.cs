namespace NorvaNo.Bootstrap.Core.Prerequisites;

/// <summary>One remediation step for a missing or outdated prerequisite.</summary>
public sealed record PrerequisiteAction
{
    public required string ActionId { get; init; }
    public required string Label { get; init; }
    public string? Description { get; init; }

    /// <summary>"blocking" or "warning".</summary>
    public string Severity { get; init; } = "blocking";
    public string? HelpUrl { get; init; }
    public bool CanAutoInstall { get; init; }

    /// <summary>What the automatic install or start does, shown to the user.</summary>
    public string? InstallCommand { get; init; }
}
