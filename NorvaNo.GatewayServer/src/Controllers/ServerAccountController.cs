/*
 * Creates the first operator account for a loopback request and refuses once any account exists.
 * After repeating the loopback check and validating input, it asks the identity store whether any
 * user exists. It then creates the user through UserManager with the trimmed username and the
 * given password, and writes an audit record and a log entry. Identity validation failures come
 * back as 400 with their descriptions joined.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorvaNo.GatewayServer.Audit;
using NorvaNo.GatewayServer.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorvaNo.GatewayServer.Controllers;

/// <summary>
/// First-run Server Mode bootstrap. Restricted to loopback (<see cref="LoopbackOnlyAttribute"/>)
/// and authorized by the local session recovery policy.
/// Once any operator account exists, these endpoints refuse (409).
/// </summary>
[ApiController]
[LoopbackOnly]
[Route("api/local/server-account")]
[Authorize(Policy = "LocalSessionRecovery")]
public sealed class ServerAccountController : ControllerBase
{
    private readonly UserManager<IdentityUser> _userManager;
    private readonly AuditSink _audit;
    private readonly ILogger<ServerAccountController> _logger;

    public ServerAccountController(UserManager<IdentityUser> userManager, AuditSink audit, ILogger<ServerAccountController> logger)
    {
        _userManager = userManager;
        _audit = audit;
        _logger = logger;
    }

    /// <summary>
    /// Username must be non-blank and Password non-empty; both checks run before the store is
    /// queried.
    /// </summary>
    public sealed record CreateAccountRequest(string Username, string Password);

    [HttpPost("create")]
    public async Task<IActionResult> Create([FromBody] CreateAccountRequest request, CancellationToken cancellationToken)
    {
        if (!LoopbackGuard.IsLoopbackRequest(HttpContext))
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "This endpoint is only accessible from localhost." });
        }

        if (string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrEmpty(request.Password))
        {
            return BadRequest(new { message = "Username and password are required." });
        }

        // Any existing user, whatever its name, gives 409, so this endpoint only works against an
        // empty user store.
        var alreadyExists = await _userManager.Users.AnyAsync(cancellationToken).ConfigureAwait(false);
        if (alreadyExists)
        {
            return Conflict(new { message = "An operator account already exists. Use password change or loopback recovery instead." });
        }

        // Only the username is trimmed, so "  admin " is stored as "admin"; the password is passed
        // unchanged, spaces included.
        var user = new IdentityUser { UserName = request.Username.Trim() };
        // CreateAsync runs the configured user and password validators; on any failure 400 is
        // returned and no audit record is written.
        var create = await _userManager.CreateAsync(user, request.Password).ConfigureAwait(false);
        if (!create.Succeeded)
        {
            return BadRequest(new { message = string.Join(" ", create.Errors.Select(e => e.Description)) });
        }

        // Arguments are positional: event type, a 32-hex-digit correlation id, then the details
        // text.
        await _audit.AppendAsync(
                "server.auth.operator.created",
                Guid.NewGuid().ToString("N"),
                $"Server Mode operator account '{user.UserName}' created from the dashboard (loopback local session).",
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        _logger.LogInformation("Server Mode operator account '{Username}' created via the loopback dashboard flow.", user.UserName);

        // The response echoes the trimmed username as stored, not the raw input.
        return Ok(new { status = "ok", username = user.UserName });
    }
}
