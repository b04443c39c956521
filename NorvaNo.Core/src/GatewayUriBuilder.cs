namespace NorvaNo.Core;

/// <summary>The Gateway's loopback addresses: base, dashboard pages and health.</summary>
public static class GatewayUriBuilder
{
    public static Uri BuildBaseUri(int port = 5100) => new($"http://localhost:{port}/");

    /// <summary>The dashboard root, or one of its pages when a path such as <c>/admin/approvals</c> is given.</summary>
    public static Uri BuildDashboardUri(int port = 5100, string? path = null)
        => string.IsNullOrWhiteSpace(path) ? BuildBaseUri(port) : new Uri(BuildBaseUri(port), path);

    /// <summary>The Gateway's loopback health check.</summary>
    public static Uri BuildHealthUri(int port = 5100) => new(BuildBaseUri(port), "/healthz");
}
