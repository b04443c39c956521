namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>The model roles an agent adapter can assign.</summary>
public enum ModelRole
{
    Main,
    Fallback,
    Subagent,
    Image,
    Background,
}
