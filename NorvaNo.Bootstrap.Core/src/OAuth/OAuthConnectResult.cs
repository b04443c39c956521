/*
 * Models the outcome of an OAuth connect attempt as a closed set of nested records, so callers can
 * pattern-match on success with tokens or on each failure kind.
 */
namespace NorvaNo.Bootstrap.Core.OAuth;

public abstract record OAuthConnectResult
{
    public sealed record Success(
        string AccessToken,
        string RefreshToken,
        DateTimeOffset AccessTokenExpiresAt
    ) : OAuthConnectResult;

    public sealed record UserCancelled() : OAuthConnectResult;

    public sealed record ProviderError(string ErrorCode, string Message) : OAuthConnectResult;

    public sealed record Timeout() : OAuthConnectResult;

    public sealed record NoRefreshToken(string Message) : OAuthConnectResult;
}
