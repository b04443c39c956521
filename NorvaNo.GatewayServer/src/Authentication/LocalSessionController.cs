using NorvaNo.GatewayServer.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.Authentication;

/// <summary>
/// Manages local-only server sessions for zero-config local development. Creates sessions via
/// POST /api/local/session using the admin key as an initial proof of local access. Sessions
/// are delivered as HttpOnly cookies so the browser never stores or exposes reusable credentials.
/// </summary>
[ApiController]
[LoopbackOnly]
[Route("api/local/session")]
public sealed class LocalSessionController : ControllerBase
{
    private LocalSessionTokenService _tokenService;
    private LocalSessionBootstrapTickets _bootstrapTickets;
    private IOptions<GatewayOptions> _options;
    private ILogger<LocalSessionController> _logger;

    public LocalSessionController(
        LocalSessionTokenService tokenService,
        LocalSessionBootstrapTickets bootstrapTickets,
        IOptions<GatewayOptions> options,
        ILogger<LocalSessionController> logger)
    {
        _tokenService = tokenService;
        _bootstrapTickets = bootstrapTickets;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// POST /api/local/session — creates a local-admin session. Requires the admin key in the
    /// X-Admin-Key header in addition to being on loopback.
    /// </summary>
    [HttpPost]
    [AllowAnonymous]
    public IActionResult CreateSession()
    {
        // The class-level [LoopbackOnly] attribute only triggers the public-port 404 while Server
        // Mode is active. This check is what turns away non-loopback callers on any other
        // listener.
        if (!LoopbackGuard.IsLoopbackRequest(HttpContext))
        {
            _logger.LogWarning("Local session creation rejected: non-loopback remote address {Remote}", HttpContext.Connection.RemoteIpAddress);
            return StatusCode(StatusCodes.Status403Forbidden, new { error = "This endpoint is only accessible from localhost." });
        }

        // A missing, empty or whitespace-only header gets 401 before the configured key is read.
        if (!Request.Headers.TryGetValue("X-Admin-Key", out var clientKey) || string.IsNullOrWhiteSpace(clientKey))
        {
            return Unauthorized(new { error = "X-Admin-Key header is required." });
        }

        var expectedKey = _options.Value.AdminKey;
        // A blank configured key gets 503 rather than 401, so the caller can tell that setup has
        // not run.
        if (string.IsNullOrWhiteSpace(expectedKey))
        {
            _logger.LogWarning("Local session creation failed: no admin key configured");
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new { error = "Admin key not configured. Run setup first." });
        }

        var clientBytes = System.Text.Encoding.UTF8.GetBytes(clientKey.ToString());
        var expectedBytes = System.Text.Encoding.UTF8.GetBytes(expectedKey);
        // FixedTimeEquals returns false at once on a length mismatch. Otherwise it reads every
        // byte, so timing does not reveal how many leading bytes matched.
        var keysMatch = System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            clientBytes, expectedBytes);

        if (!keysMatch)
        {
            _logger.LogWarning("Local session creation failed: invalid admin key proof");
            return Unauthorized(new { error = "Invalid admin key." });
        }

        var token = _tokenService.Issue();
        SetSessionCookie(token);

        return Ok(new { message = "Local session created.", expiresInSeconds = (int)_tokenService.Lifetime.TotalSeconds });
    }

    /// <summary>
    /// GET /api/local/session/check — validates that the current session cookie is a local
    /// session. Returns 200 if valid, 401 if not. Useful for UI state detection.
    /// </summary>
    [HttpGet("check")]
    [Authorize(Policy = "AdminOrLocalSession")]
    public IActionResult CheckSession()
    {
        // This runs only after the AdminOrLocalSession policy has passed. A non-loopback caller
        // holding a valid session still gets 403.
        if (!LoopbackGuard.IsLoopbackRequest(HttpContext))
            return StatusCode(StatusCodes.Status403Forbidden);

        return Ok(new { valid = true, timestamp = DateTimeOffset.UtcNow });
    }

    /// <summary>
    /// POST /api/local/session/bootstrap-ticket — issues a single-use launch ticket. The admin key
    /// is required because redeeming a ticket upgrades a browser to a local-admin session.
    /// </summary>
    [HttpPost("bootstrap-ticket")]
    [AllowAnonymous]
    public IActionResult CreateBootstrapTicket()
    {
        if (!LoopbackGuard.IsLoopbackRequest(HttpContext))
        {
            _logger.LogWarning("Bootstrap ticket rejected: non-loopback remote address {Remote}", HttpContext.Connection.RemoteIpAddress);
            return StatusCode(StatusCodes.Status403Forbidden, new { error = "This endpoint is only accessible from localhost." });
        }

        if (!Request.Headers.TryGetValue("X-Admin-Key", out var clientKey) || string.IsNullOrWhiteSpace(clientKey))
            return Unauthorized(new { error = "X-Admin-Key header is required." });

        var expectedKey = _options.Value.AdminKey;
        if (string.IsNullOrWhiteSpace(expectedKey))
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new { error = "Admin key not configured. Run setup first." });

        var clientBytes = System.Text.Encoding.UTF8.GetBytes(clientKey.ToString());
        var expectedBytes = System.Text.Encoding.UTF8.GetBytes(expectedKey);
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(clientBytes, expectedBytes))
        {
            _logger.LogWarning("Bootstrap ticket rejected: invalid admin key");
            return Unauthorized(new { error = "Invalid admin key." });
        }

        // The returned ticket carries no admin key. The launch URL that holds it is dead after one
        // redeem or after Lifetime.
        return Ok(new
        {
            ticket = _bootstrapTickets.Issue(),
            expiresInSeconds = (int)LocalSessionBootstrapTickets.Lifetime.TotalSeconds
        });
    }

    /// <summary>
    /// GET /api/local/session/bootstrap — redeems a single-use bootstrap ticket, sets the session
    /// cookie and redirects to a local path.
    /// </summary>
    [HttpGet("bootstrap")]
    [AllowAnonymous]
    public IActionResult Bootstrap([FromQuery] string ticket, [FromQuery] string redirect)
    {
        if (!LoopbackGuard.IsLoopbackRequest(HttpContext))
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { error = "This endpoint is only accessible from localhost." });
        }

        // A whitespace-only ticket gets 400 without touching the ticket store.
        if (string.IsNullOrWhiteSpace(ticket))
        {
            return BadRequest(new { error = "Ticket parameter is required for bootstrap." });
        }

        // TryConsume removes the ticket, so a reloaded or replayed launch URL gets 401 here.
        if (!_bootstrapTickets.TryConsume(ticket))
        {
            _logger.LogWarning("Bootstrap authentication failed: unknown, expired, or already-used ticket");
            return Unauthorized(new { error = "Invalid or expired bootstrap ticket." });
        }

        // Ticket is valid - create a local session and redirect
        var token = _tokenService.Issue();
        SetSessionCookie(token);

        // Only a path starting with a single '/' is kept. "//host" and "/\host" are refused
        // because browsers can read them as scheme-relative URLs to another host. Absolute URLs,
        // blank and missing values all fall back to "/".
        var safeRedirect = !string.IsNullOrWhiteSpace(redirect) && redirect.StartsWith('/')
            && !redirect.StartsWith("//") && !redirect.StartsWith("/\\")
            ? redirect
            : "/";
        return Redirect(safeRedirect);
    }

    /// <summary>
    /// GET /api/local/session/bootstrap-local — creates a local development session from the
    /// admin key in the X-Admin-Key header and sets the normal session cookie.
    /// </summary>
    [HttpGet("bootstrap-local")]
    [AllowAnonymous]
    public IActionResult BootstrapLocal()
    {
        // These are the same loopback, header and key checks as CreateSession and
        // CreateBootstrapTicket, repeated inline in each action.
        if (!LoopbackGuard.IsLoopbackRequest(HttpContext))
            return StatusCode(StatusCodes.Status403Forbidden, new { error = "This endpoint is only accessible from localhost." });

        if (!Request.Headers.TryGetValue("X-Admin-Key", out var clientKey) || string.IsNullOrWhiteSpace(clientKey))
            return Unauthorized(new { error = "X-Admin-Key header is required." });

        var expectedKey = _options.Value.AdminKey;
        if (string.IsNullOrWhiteSpace(expectedKey))
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new { error = "Admin key not configured." });

        var clientBytes = System.Text.Encoding.UTF8.GetBytes(clientKey.ToString());
        var expectedBytes = System.Text.Encoding.UTF8.GetBytes(expectedKey);
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(clientBytes, expectedBytes))
        {
            _logger.LogWarning("Bootstrap-local authentication failed: invalid admin key");
            return Unauthorized(new { error = "Invalid admin key." });
        }

        var token = _tokenService.Issue();
        SetSessionCookie(token);

        return Ok(new { message = "Local development session created.", expiresInSeconds = (int)_tokenService.Lifetime.TotalSeconds });
    }

    private void SetSessionCookie(string token)
    {
        // HttpOnly keeps script from reading the token, and Strict SameSite keeps it off
        // cross-site requests. Secure follows the request scheme, so the cookie still works over
        // plain-HTTP loopback. MaxAge matches the token lifetime, so the browser drops the cookie
        // once Validate would reject it.
        Response.Cookies.Append(LocalSessionOptions.CookieName, token, new CookieOptions
        {
            HttpOnly = true,
            Secure = Request.IsHttps,
            SameSite = SameSiteMode.Strict,
            MaxAge = _tokenService.Lifetime,
            Path = "/"
        });
    }
}
