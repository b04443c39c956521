/*
 * Uninstall outcomes are nested records sharing one abstract base; callers match on the concrete
 * type, and only the two failure cases carry a message.
 */
namespace NorvaNo.Bootstrap.Core.Integrations;

/// <summary>Outcome of an integration uninstall attempt.</summary>
public abstract record UninstallResult
{
    public sealed record Success : UninstallResult;
    public sealed record NotFound : UninstallResult;
    public sealed record OwnershipMismatch(string Message) : UninstallResult;
    public sealed record UninstallError(string Message) : UninstallResult;
}
