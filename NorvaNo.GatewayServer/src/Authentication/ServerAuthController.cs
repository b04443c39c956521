/*
 * Handles cookie sign-in for the operator UI. Login checks the name and password, enforces lockout
 * and, when the account has two-factor enabled, a TOTP code before issuing a ServerSession cookie
 * through ServerSessionDefaults. Each sign-in success, each failed attempt with a username and
 * password, each lockout and each password change is appended to the audit sink with a fresh GUID
 * and the caller's remote address. Logout clears the cookie, and session re-authenticates the
 * cookie and reloads the user by id. The password endpoint acts on the first user the store
 * returns, then reissues the caller's cookie with its mfa flag kept.
 */
using System.Security.Cryptography;
using System.Security.Claims;
using NorvaNo.GatewayServer.Audit;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;

namespace NorvaNo.GatewayServer.Authentication;

/// <summary>
/// Cookie sign-in for the operator UI.
/// </summary>
[ApiController]
[Route("api/auth")]
public sealed class ServerAuthController : ControllerBase
{
    /// <summary>
    /// User name for the throwaway IdentityUser handed to the password hasher when no real account
    /// matches.
    /// </summary>
    private const string TimingEqualizerUserName = "norvano-timing-equalizer";
    /// <summary>
    /// Hash of a random 32-byte secret, built on first need and kept in a static field shared
    /// across requests for the life of the process.
    /// </summary>
    private static string? _dummyPasswordHash;

    private readonly UserManager<IdentityUser> userManager;
    private readonly AuditSink audit;
    private readonly ILogger<ServerAuthController> logger;

    public ServerAuthController(
        UserManager<IdentityUser> userManager,
        AuditSink audit,
        ILogger<ServerAuthController> logger)
    {
        this.userManager = userManager;
        this.audit = audit;
        this.logger = logger;
    }

    [HttpPost("login")]
    [AllowAnonymous]
    [EnableRateLimiting("server-auth")]
    public async Task<IActionResult> Login([FromBody] LoginRequest request, CancellationToken cancellationToken)
    {
        // Trimming makes ' admin ' and 'admin' look up the same account. The password is left as
        // sent, so surrounding spaces stay part of it.
        string? username = request.Username?.Trim();
        // Empty input gets the same 401 as wrong credentials, with no user lookup and no audit
        // entry.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(request.Password))
        {
            return Unauthorized(new { Error = "Invalid username or password." });
        }

        IdentityUser? user = await this.userManager.FindByNameAsync(username!);
        if (user is null)
        {
            // Equalize timing with the existing-user path so an attacker
            // can't enumerate operator names by measuring sign-in latency.
            this.VerifyDummyPasswordHash(request.Password);
            await this.AuditLoginFailedAsync(username!, "unknown user", cancellationToken);
            return Unauthorized(new { Error = "Invalid username or password." });
        }

        // Lockout is checked before the password, so a locked account gets 423 even with the right
        // password, and its failure count is not raised further.
        if (await this.userManager.IsLockedOutAsync(user))
        {
            await this.AuditLoginFailedAsync(username!, "account locked", cancellationToken);
            return StatusCode(StatusCodes.Status423Locked, new { Error = "Account is temporarily locked. Try again later." });
        }

        if (!await this.userManager.CheckPasswordAsync(user, request.Password))
        {
            await this.RegisterAccessFailureAsync(user, username!, "wrong password", cancellationToken);
            return Unauthorized(new { Error = "Invalid username or password." });
        }

        bool mfaVerified = false;
        // With a correct password but no code, the response is 200 with mfaRequired and no cookie.
        // No state is kept, so the client must resend the username and password together with
        // TotpCode.
        if (user.TwoFactorEnabled)
        {
            string? totpCode = NormalizeTotpCode(request.TotpCode);
            if (string.IsNullOrEmpty(totpCode))
            {
                return Ok(new { Status = "mfaRequired" });
            }

            // Uses the authenticator token provider from the Identity options, which is the same
            // provider ServerMfaController checks codes against.
            bool totpOk = await this.userManager.VerifyTwoFactorTokenAsync(
                user,
                this.userManager.Options.Tokens.AuthenticatorTokenProvider,
                totpCode!);
            if (!totpOk)
            {
                await this.RegisterAccessFailureAsync(user, username!, "invalid authenticator code", cancellationToken);
                return Unauthorized(new { Error = "Invalid authenticator code." });
            }

            mfaVerified = true;
        }

        // The failure count is reset only after every factor passes. A correct password still
        // waiting for its TOTP code leaves earlier failures counting toward lockout.
        await this.userManager.ResetAccessFailedCountAsync(user);
        // The mfaVerified flag goes into the session; ChangePassword and MFA enrolment later read
        // an amr claim with the value mfa when they reissue it.
        await ServerSessionDefaults.SignInAsync(this.HttpContext, this.userManager, user, mfaVerified);
        await this.audit.AppendAsync(
            "server.auth.login.succeeded",
            Guid.NewGuid().ToString("N"),
            $"Remote operator '{username}' signed in from {this.RemoteIp()}{(mfaVerified ? " (password + TOTP)" : " (password)")}.",
            cancellationToken: cancellationToken);

        return Ok(new
        {
            Status = "ok",
            User = user.UserName,
            MfaEnabled = user.TwoFactorEnabled
        });
    }

    /// <summary>
    /// Runs one hash verification against the random-secret hash and ignores the result, so the
    /// unknown-user path also pays for a hashing step.
    /// </summary>
    private void VerifyDummyPasswordHash(string password)
    {
        var dummy = new IdentityUser(TimingEqualizerUserName);
        // The ??= builds the hash only once, so the first unknown-user request pays for two hash
        // operations.
        _dummyPasswordHash ??= this.userManager.PasswordHasher.HashPassword(dummy, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        this.userManager.PasswordHasher.VerifyHashedPassword(dummy, _dummyPasswordHash, password);
    }

    [HttpPost("logout")]
    [Authorize(AuthenticationSchemes = "ServerSession")]
    public async Task<IActionResult> Logout()
    {
        await this.HttpContext.SignOutAsync("ServerSession");
        return this.NoContent();
    }

    [HttpGet("session")]
    [AllowAnonymous]
    public async Task<IActionResult> Session()
    {
        // Authenticates against the ServerSession scheme explicitly rather than the default
        // scheme, and returns a bare 401 instead of an authorization challenge.
        AuthenticateResult authResult = await this.HttpContext.AuthenticateAsync("ServerSession");
        if (!authResult.Succeeded || authResult.Principal is null)
        {
            return this.Unauthorized();
        }

        string? userId = authResult.Principal.FindFirstValue(ClaimTypes.NameIdentifier);
        // A cookie can outlive its account; a missing id claim or a deleted user both yield 401.
        IdentityUser? user = userId is null ? null : await this.userManager.FindByIdAsync(userId);
        if (user is null)
        {
            return this.Unauthorized();
        }

        return this.Ok(new
        {
            Authenticated = true,
            User = user.UserName,
            MfaEnabled = user.TwoFactorEnabled
        });
    }

    [HttpPost("password")]
    [Authorize(Policy = "AdminOrLocalSession")]
    public async Task<IActionResult> ChangePassword([FromBody] ChangePasswordRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(request.CurrentPassword) || string.IsNullOrEmpty(request.NewPassword))
        {
            return this.BadRequest(new { Error = "Current and new password are required." });
        }

        // Takes the first user the store returns, whatever the caller's identity, so this presumes
        // a single operator account.
        IdentityUser? user = await this.userManager.Users.FirstOrDefaultAsync(cancellationToken);
        if (user is null)
        {
            return this.Conflict(new { Error = "No operator account is configured." });
        }

        // ChangePasswordAsync checks the current password and the configured password validators.
        // All error descriptions are joined into one message.
        IdentityResult result = await this.userManager.ChangePasswordAsync(user, request.CurrentPassword, request.NewPassword);
        if (!result.Succeeded)
        {
            return this.BadRequest(new { Error = string.Join(" ", result.Errors.Select(e => e.Description)) });
        }

        await this.audit.AppendAsync(
            "server.auth.password.changed",
            Guid.NewGuid().ToString("N"),
            $"Operator '{user.UserName}' changed their password (request from {this.RemoteIp()}).",
            cancellationToken: cancellationToken);

        // Only a caller on a ServerSession cookie gets it reissued, keeping the mfa flag from its
        // existing amr claim. Other sessions the policy admits are left as they are.
        if (ServerSessionDefaults.IsServerSession(this.User))
        {
            await ServerSessionDefaults.SignInAsync(
                this.HttpContext,
                this.userManager,
                user,
                this.User.HasClaim(c => c.Type == "amr" && c.Value == "mfa"));
        }

        return this.Ok(new { Status = "ok" });
    }

    /// <summary>
    /// Raises the failure count and then checks lockout. Login rejects locked accounts before
    /// reaching here, so the lockout audit entry is written once, on the failure that triggers it.
    /// </summary>
    private async Task RegisterAccessFailureAsync(IdentityUser user, string username, string reason, CancellationToken cancellationToken)
    {
        await this.userManager.AccessFailedAsync(user);
        await this.AuditLoginFailedAsync(username, reason, cancellationToken);

        if (await this.userManager.IsLockedOutAsync(user))
        {
            this.logger.LogWarning("Operator account locked out after repeated failed sign-in attempts.");
            await this.audit.AppendAsync(
                "server.auth.lockout",
                Guid.NewGuid().ToString("N"),
                $"Operator account '{username}' locked out after repeated failed sign-in attempts " +
                $"(last attempt from {this.RemoteIp()}).",
                cancellationToken: cancellationToken);
        }
    }

    private Task AuditLoginFailedAsync(string username, string reason, CancellationToken cancellationToken) =>
        this.audit.AppendAsync(
            "server.auth.login.failed",
            Guid.NewGuid().ToString("N"),
            $"Remote sign-in failed for '{username}' from {this.RemoteIp()}: {reason}.",
            cancellationToken: cancellationToken);

    /// <summary>
    /// Falls back to "unknown" when the connection reports no remote address.
    /// </summary>
    private string RemoteIp() => this.HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";

    /// <summary>
    /// Turns "123 456" and "123-456" into "123456"; null stays null and other characters pass
    /// through.
    /// </summary>
    private static string? NormalizeTotpCode(string? code) =>
        code?.Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal);

    /// <summary>
    /// Every field is nullable, so a missing field reaches the checks in Login instead of failing
    /// model binding.
    /// </summary>
    public sealed record LoginRequest(string? Username, string? Password, string? TotpCode);

    public sealed record ChangePasswordRequest(string? CurrentPassword, string? NewPassword);
}
