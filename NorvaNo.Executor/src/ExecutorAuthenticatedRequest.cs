namespace NorvaNo.Executor;

/// <summary>
/// What the channel middleware proved about a request: its route kind, its signed request id and
/// the exact body bytes the MAC covered. Set as an HttpContext feature for the endpoints.
/// </summary>
internal sealed record ExecutorAuthenticatedRequest(
    ExecutorAuthenticatedRequestKind Kind,
    byte[] RequestId,
    byte[] Body);
