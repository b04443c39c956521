/*
 * Lets the operator enrol, confirm and remove TOTP two-factor authentication on the first account
 * in the Identity store, with the controller-level policy gating every action. Enrol returns the
 * stored authenticator key, creating one only if none exists, both grouped for typing and as an
 * otpauth URI. Two-factor stays off until verify accepts a code for that key. Disable needs both
 * the password and a current code, then clears the flag and replaces the key. Where the flag
 * changes, or a new key is created, a caller on a ServerSession cookie gets it reissued through
 * ServerSessionDefaults.
 */
using System.Security.Claims;
using System.Text;
using NorvaNo.GatewayServer.Audit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace NorvaNo.GatewayServer.Authentication;

/// <summary>
/// Operator TOTP MFA enrolment, verification and removal.
/// </summary>
[ApiController]
[Route("api/auth/mfa")]
[Authorize(Policy = "AdminOrLocalSession")]
public sealed class ServerMfaController : ControllerBase
{
    /// <summary>
    /// Used both as the label prefix and as the issuer parameter of the otpauth URI.
    /// </summary>
    private const string TotpIssuer = "NorvaNo";

    private readonly UserManager<IdentityUser> userManager;
    private readonly AuditSink audit;

    public ServerMfaController(UserManager<IdentityUser> userManager, AuditSink audit)
    {
        this.userManager = userManager;
        this.audit = audit;
    }

    [HttpGet("status")]
    public async Task<IActionResult> Status(CancellationToken cancellationToken)
    {
        // An empty store reports UserExists false and TwoFactorEnabled false rather than an error.
        IdentityUser? user = await this.userManager.Users.FirstOrDefaultAsync(cancellationToken);
        return this.Ok(new
        {
            UserExists = user is not null,
            TwoFactorEnabled = user is not null && user.TwoFactorEnabled
        });
    }

    [HttpPost("enroll")]
    public async Task<IActionResult> Enroll(CancellationToken cancellationToken)
    {
        IdentityUser? user = await this.userManager.Users.FirstOrDefaultAsync(cancellationToken);
        if (user is null)
        {
            return this.Conflict(new { Error = "No operator account is configured." });
        }

        // Refusing while two-factor is enabled keeps an active key from being returned again.
        if (user.TwoFactorEnabled)
        {
            return this.Conflict(new { Error = "MFA is already enabled. Disable it before re-enrolling." });
        }

        // An existing key is reused, so calling enroll twice before verify returns the same key. A
        // new key is generated only when none is stored.
        string? key = await this.userManager.GetAuthenticatorKeyAsync(user);
        if (string.IsNullOrEmpty(key))
        {
            await this.userManager.ResetAuthenticatorKeyAsync(user);
            key = await this.userManager.GetAuthenticatorKeyAsync(user);

            // Resetting the key changes the user's security stamp, so a ServerSession cookie is
            // reissued here, keeping its mfa flag.
            if (ServerSessionDefaults.IsServerSession(this.User))
            {
                await ServerSessionDefaults.SignInAsync(
                    this.HttpContext,
                    this.userManager,
                    user,
                    this.User.HasClaim(c => c.Type == "amr" && c.Value == "mfa"));
            }
        }

        if (string.IsNullOrEmpty(key))
        {
            return this.StatusCode(StatusCodes.Status500InternalServerError, new { Error = "Could not generate an authenticator key." });
        }

        return this.Ok(new
        {
            Key = FormatKey(key),
            OtpUri = BuildOtpauthUri(user.UserName ?? "operator", key)
        });
    }

    [HttpPost("verify")]
    public async Task<IActionResult> Verify([FromBody] VerifyRequest request, CancellationToken cancellationToken)
    {
        IdentityUser? user = await this.userManager.Users.FirstOrDefaultAsync(cancellationToken);
        if (user is null)
        {
            return this.Conflict(new { Error = "No operator account is configured." });
        }

        // Applies the same space and hyphen stripping as login.
        string? code = NormalizeCode(request.Code);
        if (string.IsNullOrEmpty(code))
        {
            return this.BadRequest(new { Error = "Authenticator code is required." });
        }

        // Runs whether or not two-factor is already enabled; a repeat success sets the flag again
        // and writes another audit entry.
        bool ok = await this.userManager.VerifyTwoFactorTokenAsync(
            user,
            this.userManager.Options.Tokens.AuthenticatorTokenProvider,
            code!);
        if (!ok)
        {
            return this.BadRequest(new { Error = "Invalid authenticator code." });
        }

        await this.userManager.SetTwoFactorEnabledAsync(user, true);
        await this.audit.AppendAsync(
            "server.auth.mfa.enabled",
            Guid.NewGuid().ToString("N"),
            $"TOTP MFA enabled for operator '{user.UserName}'.",
            cancellationToken: cancellationToken);

        // The caller has just proved a code, so the reissued session is marked mfa-verified.
        if (ServerSessionDefaults.IsServerSession(this.User))
        {
            await ServerSessionDefaults.SignInAsync(this.HttpContext, this.userManager, user, mfaVerified: true);
        }

        return this.Ok(new { MfaEnabled = true });
    }

    [HttpPost("disable")]
    public async Task<IActionResult> Disable([FromBody] DisableRequest request, CancellationToken cancellationToken)
    {
        IdentityUser? user = await this.userManager.Users.FirstOrDefaultAsync(cancellationToken);
        if (user is null)
        {
            return this.Conflict(new { Error = "No operator account is configured." });
        }

        if (!user.TwoFactorEnabled)
        {
            return this.Conflict(new { Error = "MFA is not enabled." });
        }

        // The failed-sign-in count is not touched here, unlike Login's wrong-password path.
        if (string.IsNullOrEmpty(request.Password)
            || !await this.userManager.CheckPasswordAsync(user, request.Password))
        {
            return this.BadRequest(new { Error = "Invalid password." });
        }

        string? code = NormalizeCode(request.Code);
        if (string.IsNullOrEmpty(code)
            || !await this.userManager.VerifyTwoFactorTokenAsync(
                user,
                this.userManager.Options.Tokens.AuthenticatorTokenProvider,
                code!))
        {
            return this.BadRequest(new { Error = "Invalid authenticator code." });
        }

        // The flag is cleared first, then the key is replaced, so the old authenticator entry
        // stops matching and a later enrolment returns a different key.
        await this.userManager.SetTwoFactorEnabledAsync(user, false);
        await this.userManager.ResetAuthenticatorKeyAsync(user);
        await this.audit.AppendAsync(
            "server.auth.mfa.disabled",
            Guid.NewGuid().ToString("N"),
            $"TOTP MFA disabled for operator '{user.UserName}' (password + code verified).",
            cancellationToken: cancellationToken);

        if (ServerSessionDefaults.IsServerSession(this.User))
        {
            // The account no longer has TOTP, so the reissued session carries mfaVerified false.
            await ServerSessionDefaults.SignInAsync(this.HttpContext, this.userManager, user, mfaVerified: false);
        }

        return this.Ok(new { MfaEnabled = false });
    }

    /// <summary>
    /// Splits the key into groups of four separated by spaces, for example "ABCDEFGHIJ" becomes
    /// "ABCD EFGH IJ". The last group may be shorter.
    /// </summary>
    private static string FormatKey(string key)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < key.Length; i += 4)
        {
            if (sb.Length > 0)
            {
                sb.Append(' ');
            }

            sb.Append(key, i, Math.Min(4, key.Length - i));
        }

        return sb.ToString();
    }

    private static string BuildOtpauthUri(string username, string key) =>
        $"otpauth://totp/{Uri.EscapeDataString(TotpIssuer)}:{Uri.EscapeDataString(username)}?" +
        $"secret={key}&issuer={Uri.EscapeDataString(TotpIssuer)}&digits=6";

    private static string? NormalizeCode(string? code) =>
        code?.Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal);

    public sealed record VerifyRequest(string? Code);

    public sealed record DisableRequest(string? Password, string? Code);
}
