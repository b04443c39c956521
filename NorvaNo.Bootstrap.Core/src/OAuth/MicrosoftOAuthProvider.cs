namespace NorvaNo.Bootstrap.Core.OAuth;

/// <summary>
/// Microsoft AAD v2.0 provider. Auto-prepends offline_access so refresh_token is issued;
/// PKCE as a public client (clientSecret NOT sent).
/// </summary>
public sealed class MicrosoftOAuthProvider : IOAuthProvider
{
    public string Id => "microsoft";

    public IReadOnlyList<string> ShapeScopes(IReadOnlyList<string> scopesFromManifest)
    {
        ArgumentNullException.ThrowIfNull(scopesFromManifest);

        // Ordinal match: a differently cased "Offline_Access" is not detected and gets a second,
        // lowercase entry.
        if (scopesFromManifest.Any(s => string.Equals(s, "offline_access", StringComparison.Ordinal)))
        {
            return scopesFromManifest;
        }

        // offline_access goes first and the manifest order is kept after it. Example:
        // ["Mail.Read"] becomes ["offline_access", "Mail.Read"].
        var shaped = new List<string>(scopesFromManifest.Count + 1) { "offline_access" };
        shaped.AddRange(scopesFromManifest);
        return shaped;
    }

    /// <summary>
    /// No client secret is sent in the token exchange; PKCE alone authenticates this public client.
    /// </summary>
    public bool IncludeClientSecretInTokenExchange => false;
    public bool RefreshTokenIsRequired => true;

    // Account picker — matters for multi-tenant AAD (personal + work accounts).
    public IReadOnlyDictionary<string, string> ExtraAuthorizeParameters { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["prompt"] = "select_account",
        };
}
