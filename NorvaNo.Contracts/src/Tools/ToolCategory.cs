namespace NorvaNo.Contracts.Tools;

/// <summary>
/// Semantic categories for tool classification.
/// </summary>
public enum ToolCategory
{
    /// <summary>
    /// Values are implicit, starting at zero, so reordering or inserting members changes stored
    /// numbers.
    /// </summary>
    Filesystem,
    Network,
    GitOps,
    DotnetOps,
    NpmOps,
    Process,
    Screenshot,
    CodeResearchReadOnly,
}
