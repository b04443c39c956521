namespace NorvaNo.Bootstrap.Core.OAuth;

/// <summary>
/// Typed exception for OAuth failures the orchestrator wants to surface as
/// a structured error (refresh revoked, network unreachable, malformed
/// token response). Caller-side code catches + maps <see cref="ErrorCode"/>
/// to a user-actionable result rather than letting the raw exception escape
/// into log lines with adjacent PII.
/// </summary>
public sealed class OAuthException : Exception
{
    /// <summary>
    /// Stable, programmatic error code (e.g. <c>"refresh_failed:invalid_grant"</c>,
    /// <c>"refresh_failed:network_unreachable"</c>). Reserved namespace: callers
    /// may match on prefix; treat the full string as opaque elsewhere.
    /// </summary>
    public string ErrorCode { get; }

    /// <summary>Construct without an inner exception (the code is already self-describing).</summary>
    public OAuthException(string errorCode, string message) : base(message)
    {
        // The code is stored exactly as given; callers matching on prefix rely on it staying
        // unchanged for the exception's lifetime.
        ErrorCode = errorCode;
    }

    /// <summary>Construct with the originating <see cref="HttpRequestException"/> / <see cref="TaskCanceledException"/> / etc.</summary>
    public OAuthException(string errorCode, string message, Exception inner) : base(message, inner)
    {
        // The inner exception keeps the transport-level cause for diagnostics, while ErrorCode
        // remains the value callers map to a user-facing result.
        ErrorCode = errorCode;
    }
}
