/*
 * Tokens from a successful exchange; ExpiresInSeconds is 0 when the reply did not state it.
 */
namespace NorvaNo.Bootstrap.Core.OAuth;

public sealed record TokenResponse(string AccessToken, string? RefreshToken, int ExpiresInSeconds);
