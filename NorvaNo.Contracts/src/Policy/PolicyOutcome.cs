/*
 * Policy gate verdict; an unset value defaults to Allow, numeric zero.
 */
namespace NorvaNo.Contracts.Policy;

public enum PolicyOutcome
{
    Allow,

    RequireApproval,

    Deny,
}
