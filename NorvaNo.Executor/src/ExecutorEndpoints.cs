/*
 * Serves two endpoints that run only after an earlier step has attached an authenticated request
 * of the matching kind: a run request and a health probe. A run request is parsed strictly. Its
 * capability envelope is verified by the channel state, then its parameters are prepared, the
 * capability is consumed and the scope is checked. Next an accepted attempt is committed to the
 * audit client, the pipeline executes under a deadline, and a terminal record is committed. Each
 * response, success or rejection, goes out as signed JSON through one helper. Every 403 rejection
 * is first reported as a validation failure to any registered audit client.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NorvaNo.ExecutorChannel;
using NorvaNo.Executor.Authorization;
using NorvaNo.Executor.Validation;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace NorvaNo.Executor;

internal static class ExecutorEndpoints
{
    /// <summary>
    /// Duplicate properties, trailing commas, comments, unknown members, quoted numbers and nesting
    /// deeper than 8 all make deserialization throw. Property names must match the web-default
    /// camelCase exactly, and required constructor parameters must be present.
    /// </summary>
    private static readonly JsonSerializerOptions RequestJsonOptions = new(JsonSerializerDefaults.Web)
    {
        AllowDuplicateProperties = false,
        AllowTrailingCommas = false,
        MaxDepth = 8,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
    };

    private static readonly JsonSerializerOptions ResponseJsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The steps run in a fixed order: verify, prepare, consume, check scope, commit the accepted
    /// attempt, execute, commit the terminal record. Because consumption comes before the scope
    /// check, a request rejected for its scope has still used up its capability.
    /// </summary>
    internal static async Task HandleRunAsync(HttpContext context)
    {
        // A missing or mismatched identity throws here instead of producing a signed 403.
        var authenticated = RequireAuthenticated(context, ExecutorAuthenticatedRequestKind.Run);
        var logger = context.RequestServices.GetService<ILoggerFactory>()?.CreateLogger("NorvaNo.Executor.ExecutorEndpoints")
            ?? Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance.CreateLogger("NorvaNo.Executor.ExecutorEndpoints");
        ExecutionRunRequestV1? request;

        try
        {
            // A body that is the JSON literal null deserializes without error to a null request,
            // so it needs the separate check below.
            request = JsonSerializer.Deserialize<ExecutionRunRequestV1>(
                authenticated.Body,
                RequestJsonOptions);
        }
        catch (Exception exception)
            when (exception is JsonException or ArgumentException or InvalidOperationException or NotSupportedException)
        {
            LogPreVerificationRejection(context, logger, "InvalidRunRequestBody");
            await ReportValidationFailureAsync(context, ExecutionAuditReason.RequestRejected).ConfigureAwait(false);
            await RejectRunAsync(context, authenticated).ConfigureAwait(false);
            return;
        }

        if (request is null)
        {
            LogPreVerificationRejection(context, logger, "InvalidRunRequestBody");
            await ReportValidationFailureAsync(context, ExecutionAuditReason.RequestRejected).ConfigureAwait(false);
            await RejectRunAsync(context, authenticated).ConfigureAwait(false);
            return;
        }

        var channel = context.RequestServices.GetRequiredService<ExecutorChannelState>();
        // A successful call that still yields null claims counts as a verification failure.
        if (!channel.TryVerifyCapability(request.CapabilityEnvelope, out var verifiedClaims, out var verificationFailure, out var timeValidation) ||
            verifiedClaims is null)
        {
            // When the time check passed, only the failure is logged; otherwise both are joined,
            // e.g. failure "/" time status.
            LogPreVerificationRejection(
                context,
                logger,
                timeValidation == CapabilityTimeValidationStatus.Valid
                    ? verificationFailure.ToString()
                    : string.Concat(verificationFailure, "/", timeValidation));
            // Only an expired capability gets its own audit reason; every other verification
            // failure is reported as a rejected request.
            await ReportValidationFailureAsync(
                    context,
                    timeValidation == CapabilityTimeValidationStatus.Expired
                        ? ExecutionAuditReason.CapabilityExpired
                        : ExecutionAuditReason.RequestRejected)
                .ConfigureAwait(false);
            await RejectRunAsync(context, authenticated).ConfigureAwait(false);
            return;
        }

        using var scope = logger.BeginScope(new Dictionary<string, object>
        {
            ["CorrelationId"] = verifiedClaims.CorrelationId
        });
        // Lowercase hex form of the capability id, used only in log calls.
        var capabilityId = Convert.ToHexStringLower(verifiedClaims.CapabilityId);

        var preparation = ExecutorRequestAuthorizer.TryPrepare(
            verifiedClaims,
            request.Parameters,
            out var prepared);
        // A preparation that reports no failure but yields nothing is logged as invalid
        // parameters.
        if (preparation is not ExecutorAuthorizationFailure.None || prepared is null)
        {
            // Releases any partial preparation, because the using block below is never reached on
            // this path.
            prepared?.Dispose();
            ExecutorLog.PreparationRejected(
                logger,
                preparation == ExecutorAuthorizationFailure.None
                    ? ExecutorAuthorizationFailure.InvalidParameters
                    : preparation);
            await ReportValidationFailureAsync(context, ExecutionAuditReason.ParameterRejected, verifiedClaims).ConfigureAwait(false);
            await RejectRunAsync(context, authenticated).ConfigureAwait(false);
            return;
        }

        using (prepared)
        {
            var consumption = channel.TryConsumeCapability(verifiedClaims);
            if (consumption is not CapabilityConsumptionResult.Accepted)
            {
                ExecutorLog.CapabilityConsumptionRejected(logger, consumption, capabilityId);
                await ReportValidationFailureAsync(
                        context,
                        ExecutionAuditReason.CapabilityRejected,
                        verifiedClaims)
                    .ConfigureAwait(false);
                await RejectRunAsync(context, authenticated).ConfigureAwait(false);
                return;
            }

            var validation = ScopeValidator.Validate(
                verifiedClaims,
                prepared.ValidationContext,
                prepared.ResolutionRoots,
                prepared.AllowedDomains);
            if (validation is not ExecutorAuthorizationFailure.None)
            {
                ExecutorLog.ScopeValidationRejected(logger, validation);
                await ReportValidationFailureAsync(
                        context,
                        ExecutionAuditReason.PathOrUrlRejected,
                        verifiedClaims)
                    .ConfigureAwait(false);
                await RejectRunAsync(context, authenticated).ConfigureAwait(false);
                return;
            }

            using var authorized = prepared.TransferToAuthorized();
            var auditClient = context.RequestServices.GetRequiredService<IExecutorAuditClient>();
            // The accepted attempt is recorded before anything executes. A null result means the
            // audit could not record it, so the request gets a 503 and the pipeline never runs.
            var accepted = await auditClient
                .CommitAcceptedAttemptAsync(
                    verifiedClaims,
                    request.CapabilityEnvelope,
                    context.RequestAborted)
                .ConfigureAwait(false);
            if (accepted is null)
            {
                await RejectAuditUnavailableAsync(context, authenticated).ConfigureAwait(false);
                return;
            }
            ExecutorLog.AcceptedAttemptCommitted(logger, capabilityId);

            var now = channel.TimeProvider.GetUtcNow().ToUnixTimeMilliseconds();
            // Keeps 60 seconds before the terminal deadline for the terminal commit. For example,
            // with a deadline of 1,000,000 ms and now at 900,000 ms, execution may run until
            // 940,000 ms, a 40,000 ms budget. From 940,000 ms onward the budget is clamped to 1
            // ms, so the token cancels almost at once.
            var executionDeadline = accepted.TerminalDeadlineUnixMilliseconds - 60000L;
            var capabilityBudget = TimeSpan.FromMilliseconds(Math.Max(1L, executionDeadline - now));
            using var executionDeadlineCancellation = new CancellationTokenSource(capabilityBudget, channel.TimeProvider);
            // Host shutdown also cancels execution; with no lifetime service registered, only the
            // deadline applies.
            var applicationStopping = context.RequestServices
                .GetService<Microsoft.Extensions.Hosting.IHostApplicationLifetime>()?.ApplicationStopping
                ?? CancellationToken.None;
            using var ownedExecutionCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                executionDeadlineCancellation.Token,
                applicationStopping);
            var pipeline = context.RequestServices.GetRequiredService<ExecutionPipeline>();
            // The token is linked only to the deadline and shutdown, not to RequestAborted, so a
            // client disconnect does not cancel execution.
            var observed = await pipeline.ExecuteObservedAsync(
                    authorized,
                    ownedExecutionCancellation.Token)
                .ConfigureAwait(false);
            try
            {
                now = channel.TimeProvider.GetUtcNow().ToUnixTimeMilliseconds();
                // Delivery may use the whole remaining time up to the terminal deadline, including
                // the reserved 60 seconds. For example, now at 950,000 ms gives 50,000 ms.
                var terminalBudget = TimeSpan.FromMilliseconds(
                    Math.Max(1, accepted.TerminalDeadlineUnixMilliseconds - now));
                using var deliveryCancellation = new CancellationTokenSource(terminalBudget, channel.TimeProvider);
                var delivery = await auditClient
                    .CommitTerminalAsync(
                        verifiedClaims,
                        accepted,
                        observed.Outcome,
                        observed.Reason,
                        observed.Result.DurationMs,
                        deliveryCancellation.Token)
                    .ConfigureAwait(false);
                // If the terminal record is not delivered, the caller gets a 503 even though
                // execution already happened.
                if (!delivery)
                {
                    await RejectAuditUnavailableAsync(context, authenticated).ConfigureAwait(false);
                    return;
                }

                ExecutorLog.TerminalCommitted(
                    logger,
                    capabilityId,
                    observed.Outcome,
                    observed.Reason);
                // The result body is sent either way; only the status separates success (200) from
                // failure (422).
                await WriteSignedJsonAsync(
                        context,
                        authenticated,
                        observed.Result,
                        observed.Result.Success
                            ? StatusCodes.Status200OK
                            : StatusCodes.Status422UnprocessableEntity)
                    .ConfigureAwait(false);
            }
            finally
            {
                // Runs on every exit after execution, including the 503 path, so the
                // acknowledgement digest never outlives the request.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(accepted.AcknowledgementDigest);
            }
        }
    }

    /// <summary>
    /// Reports the identity of the bound Unix socket, or null fields when none is bound.
    /// </summary>
    internal static Task HandleHealthAsync(HttpContext context)
    {
        var authenticated = RequireAuthenticated(context, ExecutorAuthenticatedRequestKind.Health);
        var transport = context.RequestServices.GetRequiredService<ExecutorTransportState>()
            .GetBoundUnixSocket();
        // Both branches build the same anonymous shape so the conditional expression has one type
        // and the JSON keys stay the same.
        var socket = transport is { } identity
            ? new { device = (long?)identity.Device, inode = (long?)identity.Inode, mode = (int?)identity.Mode }
            : new { device = (long?)null, inode = (long?)null, mode = (int?)null };
        return WriteSignedJsonAsync(
            context,
            authenticated,
            new { @status = "healthy", @socket = socket },
            StatusCodes.Status200OK);
    }

    private static ExecutorAuthenticatedRequest RequireAuthenticated(
        HttpContext context,
        ExecutorAuthenticatedRequestKind expectedKind)
    {
        var authenticated = context.Features.Get<ExecutorAuthenticatedRequest>();
        if (authenticated is null || authenticated.Kind != expectedKind)
            throw new InvalidOperationException("The Executor endpoint was reached without its required channel identity.");
        return authenticated;
    }

    private static async Task WriteSignedJsonAsync<T>(
        HttpContext context,
        ExecutorAuthenticatedRequest request,
        T value,
        int statusCode)
    {
        // The signature covers these exact bytes, so the body is serialized once and the same
        // array is both signed and written.
        var body = JsonSerializer.SerializeToUtf8Bytes(value, ResponseJsonOptions);
        try
        {
            var channel = context.RequestServices.GetRequiredService<ExecutorChannelState>();
            // Signed headers are added before anything is written, because headers cannot change
            // once the response body has started.
            channel.AddSignedResponseHeaders(
                context.Response,
                request,
                statusCode,
                "application/json",
                body);
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength = body.LongLength;
            await context.Response.Body.WriteAsync(body, context.RequestAborted).ConfigureAwait(false);
        }
        finally
        {
            // The serialized body is wiped even if signing or writing throws.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(body);
        }
    }

    private static Task RejectRunAsync(HttpContext context, ExecutorAuthenticatedRequest authenticated)
    {
        return WriteSignedJsonAsync(
            context,
            authenticated,
            new { @error = "Execution request rejected." },
            StatusCodes.Status403Forbidden);
    }

    private static Task RejectAuditUnavailableAsync(HttpContext context, ExecutorAuthenticatedRequest authenticated)
    {
        return WriteSignedJsonAsync(
            context,
            authenticated,
            new { @error = "Authoritative execution audit is unavailable." },
            StatusCodes.Status503ServiceUnavailable);
    }

    /// <summary>
    /// With no audit client registered, the failure is not reported and the task completes at once.
    /// </summary>
    private static Task ReportValidationFailureAsync(
        HttpContext context,
        ExecutionAuditReason reason,
        CapabilityClaimsV1? claims = null)
    {
        var audit = context.RequestServices.GetService<IExecutorAuditClient>();
        return audit?.TryCommitValidationFailureAsync(reason, claims, context.RequestAborted)
            ?? Task.CompletedTask;
    }

    private static void LogPreVerificationRejection(
        HttpContext context,
        ILogger logger,
        string reason)
    {
        // The gate decides whether to log and how many earlier messages were suppressed. Without a
        // registered gate, pre-verification rejections are not logged at all.
        var gate = context.RequestServices.GetService<PreVerificationRejectionLogGate>();
        if (gate is not null && gate.ShouldLog(reason, out var suppressedBefore))
            ExecutorLog.PreVerificationRejected(logger, reason, suppressedBefore);
    }
}
