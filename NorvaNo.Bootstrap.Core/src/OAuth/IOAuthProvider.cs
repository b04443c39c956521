namespace NorvaNo.Bootstrap.Core.OAuth;

/// <summary>
/// A provider's quirks, as data: how scopes are shaped, what the authorize URL carries and what
/// the token exchange sends and expects.
/// </summary>
public interface IOAuthProvider
{
    string Id { get; }

    IReadOnlyList<string> ShapeScopes(IReadOnlyList<string> scopesFromManifest);

    bool IncludeClientSecretInTokenExchange { get; }

    bool RefreshTokenIsRequired { get; }

    IReadOnlyDictionary<string, string> ExtraAuthorizeParameters { get; }
}
