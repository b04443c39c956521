using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Identity;

namespace NorvaNo.GatewayServer.Authentication;

/// <summary>
/// The remote operator's cookie session (scheme ServerSession). The cookie carries the user id,
/// the role Admin, "amr"="mfa" after a TOTP check, and the user's security stamp: a password
/// reset or MFA change renews the stamp and so revokes every earlier cookie.
/// </summary>
public static class ServerSessionDefaults
{
    public const string CookieName = ".NorvaNo.Server";
    private const string SecurityStampClaim = "AspNet.Identity.SecurityStamp";

    public static async Task SignInAsync(HttpContext context, UserManager<IdentityUser> userManager, IdentityUser user, bool mfaVerified)
    {
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, user.Id),
            new(ClaimTypes.Name, user.UserName ?? string.Empty),
            new(ClaimTypes.Role, "Admin"),
            new(SecurityStampClaim, await userManager.GetSecurityStampAsync(user) ?? string.Empty),
        };
        if (mfaVerified)
        {
            claims.Add(new Claim("amr", "mfa"));
        }

        await context.SignInAsync(AuthSchemes.ServerSession, new ClaimsPrincipal(new ClaimsIdentity(claims, AuthSchemes.ServerSession)));
    }

    public static bool IsServerSession(ClaimsPrincipal user) =>
        user.Identities.Any(i => i.IsAuthenticated && i.AuthenticationType == AuthSchemes.ServerSession);

    /// <summary>Rejects a cookie whose user is gone or whose security stamp has changed.</summary>
    public static async Task ValidatePrincipalAsync(CookieValidatePrincipalContext context)
    {
        var userManager = context.HttpContext.RequestServices.GetRequiredService<UserManager<IdentityUser>>();
        var userId = context.Principal?.FindFirstValue(ClaimTypes.NameIdentifier);
        var user = userId is null ? null : await userManager.FindByIdAsync(userId);
        if (user is null ||
            !string.Equals(context.Principal!.FindFirstValue(SecurityStampClaim), await userManager.GetSecurityStampAsync(user), StringComparison.Ordinal))
        {
            context.RejectPrincipal();
            await context.HttpContext.SignOutAsync(AuthSchemes.ServerSession);
        }
    }
}
