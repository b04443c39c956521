namespace NorvaNo.Contracts.Tools;

/// <summary>
/// Specific actions available across tools.
/// </summary>
public enum ToolAction
{
    /// <summary>
    /// Members number implicitly from zero, so keep new actions appended at the end.
    /// </summary>
    ReadText,
    WriteText,
    List,
    HttpFetch,
    Execute,
    Inspect,
    Preview,
    Display,
}
