/*
 * Fetches config.schema from the gateway control plane on a pool thread and stores the schema
 * object, with its version, in OpenClawSchemaCache. The _running flag lets one fetch run at a
 * time: RequestRefresh claims it atomically, and the background task's finally block releases it
 * whatever the outcome.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.GatewayServer.OpenClaw.ControlPlane;

namespace NorvaNo.GatewayServer.OpenClaw;

/// <summary>
/// Fetches the schema the running OpenClaw gateway serves (<c>config.schema</c> on the control
/// plane) and keeps it in <see cref="OpenClawSchemaCache"/>, tagged with the gateway's version.
/// </summary>
public sealed class OpenClawSchemaRefresher : IOpenClawSchemaRefreshTrigger
{
    private readonly IOpenClawControlPlaneClient _controlPlane;
    private readonly ILogger<OpenClawSchemaRefresher> _logger;
    /// <summary>
    /// 0 when idle, 1 while a fetch is in flight.
    /// </summary>
    private int _running;

    public OpenClawSchemaRefresher(IOpenClawControlPlaneClient controlPlane, ILogger<OpenClawSchemaRefresher> logger)
    {
        _controlPlane = controlPlane;
        _logger = logger;
    }

    public void RequestRefresh()
    {
        // Exchange writes 1 and returns the previous value, so when two calls overlap the second
        // sees 1 and returns without starting a task.
        if (Interlocked.Exchange(ref _running, 1) == 1)
            return;
        _ = Task.Run(async () =>
        {
            try
            {
                var result = await _controlPlane.CallAsync("config.schema", new { }, CancellationToken.None).ConfigureAwait(false);
                if (!result.Success)
                {
                    _logger.LogInformation("OpenClaw schema refresh skipped: {Error}", result.ErrorMessage);
                    return;
                }

                // A payload without a schema object is dropped without a log entry. A version that
                // is not a string makes GetValue throw InvalidOperationException, which the filter
                // below catches and logs.
                if (JsonNode.Parse(result.Value.GetRawText()) is JsonObject { } payload && payload["schema"] is JsonObject schema)
                {
                    // DeepClone gives the cache a copy with no parent, detached from the parsed
                    // payload.
                    OpenClawSchemaCache.StoreGatewaySchema((JsonObject)schema.DeepClone(), payload["version"]?.GetValue<string>());
                    _logger.LogInformation("OpenClaw schema refreshed from the gateway (version {Version}).", payload["version"]);
                }
            }
            catch (Exception ex) when (ex is JsonException or IOException or InvalidOperationException)
            {
                _logger.LogWarning(ex, "OpenClaw schema refresh failed.");
            }
            finally
            {
                Volatile.Write(ref _running, 0);
            }
        });
    }
}
