using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using NorvaNo.GatewayServer.Configuration;

namespace NorvaNo.GatewayServer.Authentication;

/// <summary>
/// Marks an ASP.NET Core controller, controller action, minimal endpoint, or endpoint group as
/// loopback-only through endpoint metadata.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class LoopbackOnlyAttribute : Attribute
{
}

/// <summary>
/// Centralizes the public listener's denial of loopback-only surfaces. Once public Server Mode
/// is active, requests on the public port to endpoints marked with [LoopbackOnly] or under a
/// loopback-only prefix get a 404.
/// </summary>
public static class LoopbackOnlySurfaces
{
    /// <summary>
    /// URL prefixes that are loopback-only regardless of endpoint metadata. The loopback guard
    /// remains an independent backstop.
    /// </summary>
    private static readonly PathString[] LoopbackOnlyPrefixes =
    {
        new("/internal"),
        new("/api/local/session"),
        new("/healthz")
    };

    public static bool IsLoopbackOnlyRequest(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // GetEndpoint is null until routing has selected an endpoint. In that case only the prefix
        // list applies.
        var endpoint = context.GetEndpoint();
        if (endpoint?.Metadata.GetMetadata<LoopbackOnlyAttribute>() is not null)
            return true;

        // Cover paths whose endpoints may not carry the attribute metadata.
        foreach (var prefix in LoopbackOnlyPrefixes)
        {
            // StartsWithSegments matches whole segments, ignoring case by default.
            // "/api/local/session/check" matches; "/healthzcheck" does not.
            if (context.Request.Path.StartsWithSegments(prefix))
                return true;
        }

        return false;
    }

    public static IApplicationBuilder UsePublicBindingSurfaceGuard(this IApplicationBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);
        // The state object is resolved once, but ServerModeActive and PublicPort are read on each
        // request.
        var state = app.ApplicationServices.GetRequiredService<NetworkModeState>();

        return app.Use(async (context, next) =>
        {
            // Only requests arriving on the public port while Server Mode is active are filtered.
            // Every other request passes straight to next().
            var overPublicBinding =
                state.ServerModeActive && context.Connection.LocalPort == state.PublicPort;

            if (overPublicBinding)
            {
                if (IsLoopbackOnlyRequest(context))
                {
                    // 404 is the same answer an unknown route gets, so the public port does not
                    // show that these routes exist.
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    return;
                }

                // HSTS on every response so the browser pins HTTPS after the first Server Mode
                // visit (max-age 30d, no includeSubDomains — the user's host may serve other
                // sites). Browsers ignore Strict-Transport-Security over plain HTTP, so it is
                // sent only over HTTPS.
                if (context.Request.IsHttps)
                    context.Response.Headers.StrictTransportSecurity = "max-age=2592000";
            }

            await next();
        });
    }
}
