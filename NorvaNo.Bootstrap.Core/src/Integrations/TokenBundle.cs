/*
 * Holds the tokens passed to OAuth activation and the activation outcomes as nested sealed
 * records, with messages on error cases.
 */
namespace NorvaNo.Bootstrap.Core.Integrations;

/// <summary>
/// RefreshToken may be null or empty, and activation then stores only the access token.
/// </summary>
public sealed record TokenBundle(string AccessToken, string? RefreshToken, DateTimeOffset AccessTokenExpiresAt);

/// <summary>
/// Discriminated result from OAuthActivation.ActivateAsync.
/// </summary>
public abstract record ActivationResult
{
    public sealed record Success : ActivationResult;
    public sealed record AlreadyActive : ActivationResult;
    public sealed record InstanceNotFound : ActivationResult;
    public sealed record ManifestNotFound : ActivationResult;
    public sealed record SecretStoreError(string Message) : ActivationResult;
    public sealed record OpenClawWriteError(string Message) : ActivationResult;
    public sealed record RegistryError(string Message) : ActivationResult;
}
