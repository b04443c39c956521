namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>How a model's context length was resolved.</summary>
public enum ContextLengthKind
{
    Explicit,
    BelowMinimum,
    Unresolved,
}
