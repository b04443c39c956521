namespace NorvaNo.Bootstrap.Core.Uninstall;

/// <summary>
/// Outcome of one uninstall step. <see cref="NotFound"/> (nothing to remove) counts as a warning,
/// not a failure (<see cref="UninstallReport.HasWarnings"/>).
/// </summary>
public enum UninstallStepStatus
{
    Done,
    Skipped,
    Warning,
    Failed,
    NotFound
}
