using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.Authentication;

/// <summary>
/// Authentication scheme options for the local session scheme.
/// </summary>
public sealed class LocalSessionOptions : AuthenticationSchemeOptions
{
    public const string CookieName = ".NorvaNo.Session";

    public TimeSpan SessionLifetime { get; set; } = TimeSpan.FromHours(8);
}

/// <summary>
/// Authenticates requests using a cryptographically signed session cookie issued by
/// LocalSessionController. When the signed session is valid and not expired, the request is
/// authenticated with the "LocalAdmin" role claim set, which qualifies for the
/// AdminOrLocalSession policy.
/// </summary>
public sealed class LocalSessionHandler : AuthenticationHandler<LocalSessionOptions>
{
    private LocalSessionTokenService _tokenService;

    public LocalSessionHandler(
        IOptionsMonitor<LocalSessionOptions> optionsMonitor,
        ILoggerFactory logger,
        UrlEncoder encoder,
        LocalSessionTokenService tokenService)
        : base(optionsMonitor, logger, encoder)
    {
        _tokenService = tokenService;
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // A missing cookie gives NoResult rather than Fail, so other schemes can still
        // authenticate the request.
        if (!Request.Cookies.TryGetValue(LocalSessionOptions.CookieName, out var cookieValue) ||
            string.IsNullOrWhiteSpace(cookieValue))
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        // A cookie that is present but fails validation is a hard Fail and is logged.
        if (!_tokenService.Validate(cookieValue))
        {
            Logger.LogWarning("Local session authentication failed: invalid or expired token");
            return Task.FromResult(AuthenticateResult.Fail("Invalid or expired local session."));
        }

        // Every valid session gets the same two fixed claims. No user identity is carried, so all
        // local sessions are interchangeable.
        var claims = new[]
        {
            new Claim(ClaimTypes.Role, "LocalAdmin"),
            new Claim(ClaimTypes.AuthenticationMethod, "LocalSession")
        };

        var identity = new ClaimsIdentity(claims, $"LocalSession");
        var principal = new ClaimsPrincipal(identity);
        var ticket = new AuthenticationTicket(principal, "LocalSession");

        return Task.FromResult(AuthenticateResult.Success(ticket));
    }
}
