namespace NorvaNo.Uninstaller.ViewModels;

/// <summary>The screen the uninstall window shows: the choice, the running log, the summary.</summary>
public enum UninstallPhase
{
    Choice,
    Progress,
    Done
}
