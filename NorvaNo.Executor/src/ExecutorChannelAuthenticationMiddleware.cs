using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using NorvaNo.ExecutorChannel;

namespace NorvaNo.Executor;

/// <summary>
/// Authenticates every request before any endpoint runs: reads the body (at most 8 MiB), checks the
/// channel MAC, epoch, roles, timestamp and replay through ExecutorChannelState, and hands the
/// proven request on as a feature. Anything else gets one uniform unsigned 401 and is counted as a
/// direct rejection.
/// </summary>
internal sealed class ExecutorChannelAuthenticationMiddleware
{
    private readonly RequestDelegate _next;

    public ExecutorChannelAuthenticationMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(
        HttpContext context,
        ExecutorChannelState channel,
        DirectRejectionAggregator rejections,
        PreVerificationRejectionLogGate logGate,
        ILogger<ExecutorChannelAuthenticationMiddleware> logger)
    {
        var body = await ReadBoundedBodyAsync(context.Request, context.RequestAborted).ConfigureAwait(false);
        if (body is null || !channel.TryAuthenticate(context.Request, body, out var authenticated) || authenticated is null)
        {
            rejections.Record(ExecutionAuditReason.RequestRejected);
            if (logGate.ShouldLog(body is null ? "RequestBodyTooLarge" : "InvalidTransportAuthentication", out var suppressedBefore))
            {
                ExecutorLog.PreVerificationRejected(logger, body is null ? "RequestBodyTooLarge" : "InvalidTransportAuthentication", suppressedBefore);
            }
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            context.Response.ContentLength = 0;
            return;
        }

        context.Features.Set(authenticated);
        await _next(context).ConfigureAwait(false);
    }

    /// <summary>Returns null when the body exceeds the channel's request limit.</summary>
    private static async Task<byte[]?> ReadBoundedBodyAsync(HttpRequest request, CancellationToken cancellationToken)
    {
        const long limit = ExecutorChannelConstants.MaximumRequestBodySize;
        if (request.ContentLength > limit)
        {
            return null;
        }
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await request.Body.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > limit)
            {
                return null;
            }
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }
}
