namespace NorvaNo.Bootstrap.Core.OAuth;

/// <summary>
/// The authorize URL to open, with the state to check on the callback and the PKCE verifier the
/// token exchange sends.
/// </summary>
public sealed record AuthorizeRequest(string Url, string State, string CodeVerifier);
