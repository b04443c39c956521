using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using NorvaNo.GatewayServer.Configuration;

namespace NorvaNo.GatewayServer.Authentication;

/// <summary>
/// Scheme AdminAuth: the X-Admin-Key header against the admin key the gateway read from the
/// SecretStore. Grants the role Admin.
/// </summary>
public sealed class AdminAuthHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> optionsMonitor,
    ILoggerFactory logger,
    UrlEncoder encoder,
    IOptions<GatewayOptions> gatewayOptions)
    : AuthenticationHandler<AuthenticationSchemeOptions>(optionsMonitor, logger, encoder)
{
    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // A missing or blank header yields NoResult rather than Fail, so the request is left for
        // another scheme to authenticate.
        if (!Request.Headers.TryGetValue(AuthHeaders.AdminKey, out var presented) || string.IsNullOrWhiteSpace(presented))
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        var expected = gatewayOptions.Value.AdminKey;
        // A blank configured key fails every request, so an unset key never matches.
        // FixedTimeEquals takes the same time wherever the bytes differ, and it returns false when
        // the lengths differ.
        if (string.IsNullOrWhiteSpace(expected) ||
            !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(presented.ToString()), Encoding.UTF8.GetBytes(expected)))
        {
            return Task.FromResult(AuthenticateResult.Fail("Invalid admin key."));
        }

        // The ticket carries only the Admin role and the scheme; there is no name or identifier
        // claim.
        var identity = new ClaimsIdentity(
            [new Claim(ClaimTypes.Role, "Admin"), new Claim(ClaimTypes.AuthenticationMethod, AuthSchemes.Admin)],
            AuthSchemes.Admin);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), AuthSchemes.Admin)));
    }
}
