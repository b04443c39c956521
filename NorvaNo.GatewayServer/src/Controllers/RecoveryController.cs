/*
 * Offers two recovery actions on the operator account: replacing its password and turning off
 * two-factor login. Each action repeats the loopback check itself. It then takes the first user in
 * the identity store, makes the change through UserManager and appends an audit record. Neither
 * action creates an account; when no user exists both return 409.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorvaNo.GatewayServer.Audit;
using NorvaNo.GatewayServer.Authentication;
using NorvaNo.GatewayServer.Persistence;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorvaNo.GatewayServer.Controllers;

/// <summary>
/// Break-glass credential recovery. Restricted to loopback at the network layer
/// (<see cref="LoopbackOnlyAttribute"/>) and authorized by a one-time local session
/// policy. Recovery disables MFA and resets the password only; it never creates
/// or modifies accounts.
/// </summary>
[ApiController]
[LoopbackOnly]
[Route("api/local/recovery")]
[Authorize(Policy = "LocalSessionRecovery")]
public sealed class RecoveryController : ControllerBase
{
    private readonly UserManager<IdentityUser> _userManager;
    private readonly AuditSink _audit;
    private readonly ILogger<RecoveryController> _logger;

    public RecoveryController(UserManager<IdentityUser> userManager, AuditSink audit, ILogger<RecoveryController> logger)
    {
        _userManager = userManager;
        _audit = audit;
        _logger = logger;
    }

    /// <summary>
    /// An empty or missing NewPassword is rejected with 400 before the store is touched.
    /// </summary>
    public sealed record ResetPasswordRequest(string NewPassword);

    [HttpPost("reset-password")]
    public async Task<IActionResult> ResetPassword([FromBody] ResetPasswordRequest request, CancellationToken cancellationToken)
    {
        // Defense-in-depth beyond the authorization policy: reject non-loopback
        // connections even when a local session cookie is presented.
        if (!LoopbackGuard.IsLoopbackRequest(HttpContext))
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "This endpoint is only accessible from localhost." });
        }

        if (string.IsNullOrEmpty(request.NewPassword))
        {
            return BadRequest(new { message = "New password is required." });
        }

        // Takes the first user with no ordering, so with several users which one is changed is not
        // fixed by this code.
        var user = await _userManager.Users.FirstOrDefaultAsync(cancellationToken);
        if (user is null)
        {
            return Conflict(new { message = "No operator account is configured." });
        }

        // The old password is removed before the new one is added; if removal fails, 500 is
        // returned with the identity error descriptions joined by spaces, and no new password is
        // set.
        var removed = await _userManager.RemovePasswordAsync(user);
        if (!removed.Succeeded)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, new { message = string.Join(" ", removed.Errors.Select(e => e.Description)) });
        }

        // Password rules are applied only here, after removal; if the new password is rejected the
        // account is left without a password and 400 is returned, so the caller has to retry with
        // a valid one.
        var added = await _userManager.AddPasswordAsync(user, request.NewPassword);
        if (!added.Succeeded)
        {
            _logger.LogError("Recovery password reset removed the old password but the new one was rejected; retry with a valid password.");
            return BadRequest(new { message = string.Join(" ", added.Errors.Select(e => e.Description)) });
        }

        // A null lockout end lifts any current lockout, and zeroing the failed-access count keeps
        // earlier failures from counting toward a new one; neither result is checked.
        await _userManager.SetLockoutEndDateAsync(user, null);
        await _userManager.ResetAccessFailedCountAsync(user);

        // Each call gets a fresh GUID in "N" format, 32 hex digits with no hyphens, as its
        // correlation id.
        await _audit.AppendAsync(
            eventType: "server.auth.recovery.reset",
            correlationId: Guid.NewGuid().ToString("N"),
            details: "Operator '" + user.UserName + "' password was RESET via loopback recovery (local session); lockout cleared; all remote sessions revoked.",
            cancellationToken: cancellationToken);

        return Ok(new { status = "ok" });
    }

    /// <summary>
    /// Takes no body; the loopback check and the LocalSessionRecovery policy are its only gates.
    /// </summary>
    [HttpPost("clear-mfa")]
    public async Task<IActionResult> ClearMfa(CancellationToken cancellationToken)
    {
        if (!LoopbackGuard.IsLoopbackRequest(HttpContext))
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "This endpoint is only accessible from localhost." });
        }

        var user = await _userManager.Users.FirstOrDefaultAsync(cancellationToken);
        if (user is null)
        {
            return Conflict(new { message = "No operator account is configured." });
        }

        // Two-factor is switched off and the authenticator key is replaced, so codes from a
        // previously enrolled authenticator no longer match; neither IdentityResult is checked, so
        // the action reports ok either way.
        await _userManager.SetTwoFactorEnabledAsync(user, false);
        await _userManager.ResetAuthenticatorKeyAsync(user);

        // Logged under the same event type as the password reset; only the details text tells the
        // two apart.
        await _audit.AppendAsync(
            eventType: "server.auth.recovery.reset",
            correlationId: Guid.NewGuid().ToString("N"),
            details: "Operator '" + user.UserName + "' MFA was CLEARED via loopback recovery (local session); all remote sessions revoked.",
            cancellationToken: cancellationToken);

        return Ok(new { status = "ok", mfaRequired = false });
    }
}
