namespace NorvaNo.GatewayServer.OpenClaw.ControlPlane;

/// <summary>
/// The outcome of one control-plane call: the decoded payload on success, otherwise an error code
/// (null when the gateway itself refused the call) and a display message.
/// </summary>
public sealed record ControlPlaneResult<T>
{
    public bool Success { get; init; }
    public T? Value { get; init; }
    public ControlPlaneErrorCode? ErrorCode { get; init; }
    public string? ErrorMessage { get; init; }

    internal static ControlPlaneResult<T> Ok(T value) => new() { Success = true, Value = value };

    internal static ControlPlaneResult<T> Fail(ControlPlaneErrorCode? code, string? message) =>
        new() { Success = false, ErrorCode = code, ErrorMessage = message };
}
