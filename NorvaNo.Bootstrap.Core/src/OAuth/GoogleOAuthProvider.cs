namespace NorvaNo.Bootstrap.Core.OAuth;

/// <summary>
/// Google Desktop-app PKCE provider.
/// </summary>
public sealed class GoogleOAuthProvider : IOAuthProvider
{
    public string Id => "google";

    public IReadOnlyList<string> ShapeScopes(IReadOnlyList<string> scopesFromManifest)
    {
        ArgumentNullException.ThrowIfNull(scopesFromManifest);
        // Google scopes pass through unchanged; offline access is requested through the authorize
        // parameters instead.
        return scopesFromManifest;
    }

    /// <summary>
    /// Google's desktop flow sends the client secret in the token exchange alongside PKCE.
    /// </summary>
    public bool IncludeClientSecretInTokenExchange => true;
    public bool RefreshTokenIsRequired => true;

    // Required for refresh_token to be returned on first consent.
    public IReadOnlyDictionary<string, string> ExtraAuthorizeParameters { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["access_type"] = "offline",
            ["prompt"] = "consent",
        };
}
