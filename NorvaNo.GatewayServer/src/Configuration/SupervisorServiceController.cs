using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.GatewayServer.Audit;
using NorvaNo.GatewayServer.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.Configuration;

/// <summary>
/// Manages the background-supervisor service registration, plus a Start/Stop of the running host.
/// </summary>
/// <remarks>
/// <para>
/// A change is an asynchronous two-step: a local caller records a pending request under the data directory, and a
/// separate maintenance host performs the change and reports the result back through <see cref="ReportApplyResult"/>.
/// Callers poll the resulting status rather than blocking.
/// </para>
/// <para>
/// Any authenticated operator may READ the state; only a LOCAL session (loopback request AND LocalAdmin/Admin role)
/// may request a change.
/// </para>
/// </remarks>
[ApiController]
[Route("api/admin/supervisor-service")]
[Authorize(Policy = "AdminOrLocalSession")]
public sealed class SupervisorServiceController : ControllerBase
{
    private readonly IOptions<GatewayOptions> _options;
    private readonly AuditSink _audit;
    private readonly ILogger<SupervisorServiceController> _logger;

    public SupervisorServiceController(
        IOptions<GatewayOptions> options,
        AuditSink audit,
        ILogger<SupervisorServiceController> logger)
    {
        _options = options;
        _audit = audit;
        _logger = logger;
    }

    /// <summary>Report the supervisor's registration state, the change in flight, and its project runtime.</summary>
    [HttpGet]
    public async Task<IActionResult> Get(CancellationToken cancellationToken)
    {
        var status = await BuildStatusAsync(cancellationToken).ConfigureAwait(false);
        return Ok(status);
    }

    /// <summary>Request an install/uninstall (register/unregister) or Start/Stop (stop/start) of the background supervisor service.</summary>
    /// <remarks>
    /// Writes a pending change for the maintenance host and returns immediately with the current state; the host
    /// performs the change and reports back. Requires a local session.
    /// </remarks>
    [HttpPost]
    public async Task<IActionResult> Change([FromBody] ChangeRequest request, CancellationToken cancellationToken)
    {
        // The action is parsed before the authority check, so an unknown action gets 400 even from
        // a remote caller, and only a well-formed request can reach the 403.
        if (!Enum.TryParse<SupervisorServiceAction>(request.Action, ignoreCase: true, out var action))
        {
            return BadRequest(new { error = "action must be \"Register\", \"Unregister\", \"Stop\", or \"Start\"." });
        }

        // Both conditions must hold: a loopback request with an Admin role still fails without the
        // LocalAdmin or Admin role, and a LocalAdmin token arriving remotely fails on the loopback
        // test.
        if (!HasLocalAuthority())
        {
            return StatusCode(StatusCodes.Status403Forbidden, new
            {
                error = "The background service can only be managed from this machine (local session). "
                        + "Remote sessions may view its state but never change it.",
            });
        }

        var dataDir = _options.Value.DataDirectory;
        // A fresh request id per call. Writing a new pending change replaces whatever was queued
        // before, so only the latest request is awaiting the host.
        var pending = new PendingSupervisorServiceChange(Guid.NewGuid().ToString("N"), action, DateTimeOffset.UtcNow);
        SupervisorServiceFiles.WritePending(dataDir, pending);

        // The audit entry records only that a change was requested; the outcome is audited
        // separately when the maintenance host reports back.
        await _audit.AppendAsync(
            "server.service.change.requested",
            pending.RequestId,
            $"Background service {action} requested by a {DescribeCaller()} session; " +
            "awaiting the host-side apply.",
            cancellationToken: cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Supervisor service {Action} queued as request {RequestId}.", action, pending.RequestId);

        // The returned state still shows the old registration plus the new pending entry; callers
        // poll Get to see the result.
        var current = await BuildStatusAsync(cancellationToken).ConfigureAwait(false);
        return Ok(current);
    }

    /// <summary>Called by the maintenance host (loopback) to report the outcome of an applied request.</summary>
    [HttpPost("apply-result")]
    [LoopbackOnly]
    [Authorize(Policy = "AdminRequired")]
    public async Task<IActionResult> ReportApplyResult(
        [FromBody] ApplyResultRequest request,
        CancellationToken cancellationToken)
    {
        // The attribute is backed by an explicit in-method check, so the endpoint still refuses
        // non-loopback callers if the attribute's filter is not applied.
        if (!LoopbackGuard.IsLoopbackRequest(HttpContext))
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { error = "This endpoint is only accessible from localhost." });
        }

        // ObservedRegistered is nullable on the wire so a missing field is rejected here rather
        // than silently read as false.
        if (string.IsNullOrWhiteSpace(request.RequestId)
            || !Enum.TryParse<SupervisorServiceAction>(request.Action, ignoreCase: true, out var action)
            || string.IsNullOrWhiteSpace(request.Status)
            || request.ObservedRegistered is null)
        {
            return BadRequest(new { error = "requestId, action, status, and observedRegistered are required." });
        }

        var dataDir = _options.Value.DataDirectory;
        // The completion time is stamped by this server, not taken from the host's report.
        var result = new SupervisorServiceApplyResult(
            request.RequestId.Trim(),
            action,
            request.Status.Trim(),
            request.Detail,
            request.ObservedRegistered.Value,
            request.Mechanism,
            DateTimeOffset.UtcNow);
        // The result is written before the pending entry is deleted, so a reader between the two
        // steps sees both rather than neither.
        SupervisorServiceFiles.WriteResult(dataDir, result);
        // The pending entry is cleared only when it is the request being reported; a newer
        // queued request stays for the host to apply.
        var pendingNow = SupervisorServiceFiles.TryReadPending(dataDir);
        if (pendingNow is not null && string.Equals(pendingNow.RequestId, result.RequestId, StringComparison.Ordinal))
        {
            SupervisorServiceFiles.DeletePending(dataDir);
        }

        await _audit.AppendAsync(
            "server.service.change.applied",
            result.RequestId,
            $"Background service {action} applied: {result.Status}" +
            (string.IsNullOrWhiteSpace(result.Detail) ? "" : $" ({result.Detail})") +
            $". Observed registration: {(result.ObservedRegistered ? "registered" : "not registered")}.",
            cancellationToken: cancellationToken).ConfigureAwait(false);

        var current = await BuildStatusAsync(cancellationToken).ConfigureAwait(false);
        return Ok(current);
    }

    // -------------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------------

    private async Task<object> BuildStatusAsync(CancellationToken cancellationToken)
    {
        var dataDir = _options.Value.DataDirectory;

        // Source of truth for the OS registration is the OS itself; the marker only enriches the display
        // (linger state, mechanism) and is reconciled when the two disagree.
        bool registered;
        try
        {
            // Querying the OS can fail or be unsupported; the catch below degrades to the marker
            // instead of failing the whole status read.
            registered = await SupervisorServiceRegistration.QueryRegisteredAsync(cancellationToken).ConfigureAwait(false);
            // Reconciling may rewrite the marker, which is why it is read again after this block
            // rather than reused.
            SupervisorServiceRegistration.ReconcileMarker(dataDir, registered);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Supervisor service query failed; falling back to the marker.");
            var marker = SupervisorServiceFiles.TryReadMarker(dataDir);
            // A missing or unreadable marker counts as not registered.
            registered = marker is { Registered: true };
        }

        // Read after reconciliation so mechanism and linger reflect the corrected marker.
        var markerNow = SupervisorServiceFiles.TryReadMarker(dataDir);
        var pending = SupervisorServiceFiles.TryReadPending(dataDir);
        var result = SupervisorServiceFiles.TryReadResult(dataDir);
        var runtime = SupervisorRuntimeFile.TryRead(dataDir);
        // The waiting flags below are only reported while the supervisor is alive; the
        // null-forgiving access relies on a live supervisor implying a non-null runtime record.
        var supervisorAlive = SupervisorRuntimeFile.IsSupervisorAlive(runtime);

        // Whether the caller is a local session also tells the UI whether it may act. A remote caller still gets
        // the full picture (it IS authenticated) so the UI can show rather than hide.
        return new
        {
            platform = OperatingSystem.IsWindows() ? "windows"
                       : OperatingSystem.IsMacOS() ? "macos"
                       : "linux",
            registered,
            mechanism = markerNow?.Mechanism,
            lingerEnabled = markerNow?.LingerEnabled,
            registeredUtc = markerNow?.RegisteredUtc,

            supervisorRunning = supervisorAlive,
            waitingForDesktopSession = supervisorAlive && runtime!.WaitingForDesktopSession,
            waitingForSecretStore = supervisorAlive && runtime!.WaitingForSecretStore,

            pending = pending is null
                ? null
                : new
                {
                    requestId = pending.RequestId,
                    action = pending.Action.ToString(),
                    requestedUtc = pending.RequestedUtc,
                },
            lastResult = result is null
                ? null
                : new
                {
                    requestId = result.RequestId,
                    action = result.Action.ToString(),
                    status = result.Status,
                    detail = result.Detail,
                    observedRegistered = result.ObservedRegistered,
                    mechanism = result.Mechanism,
                    completedUtc = result.CompletedUtc,
                },

            callerIsLocal = HasLocalAuthority(),
        };
    }

    private bool HasLocalAuthority()
    {
        // A role alone is not enough; an Admin key used from another machine can read state but
        // never change it.
        return LoopbackGuard.IsLoopbackRequest(HttpContext)
               && (User.IsInRole("LocalAdmin") || User.IsInRole("Admin"));
    }

    private string DescribeCaller()
    {
        // LocalAdmin is checked first, so a principal holding both roles is described as local.
        return User.IsInRole("LocalAdmin")
            ? "local"
            : User.IsInRole("Admin")
                ? "admin-key"
                : "remote operator";
    }

    /// <summary>Body of <c>POST /api/admin/supervisor-service</c> — Action is Register, Unregister, Stop, or Start.</summary>
    public sealed record ChangeRequest(string Action);

    /// <summary>Body the maintenance host posts to report an applied request. Loopback + Admin role only.</summary>
    public sealed record ApplyResultRequest(
        string RequestId,
        string Action,
        string Status,
        string? Detail,
        bool? ObservedRegistered,
        string? Mechanism);
}
