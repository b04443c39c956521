using Microsoft.Extensions.Hosting;

namespace NorvaNo.GatewayServer.OpenClaw.ControlPlane;

/// <summary>
/// BackgroundService that keeps the control-plane connection running for the
/// lifetime of the host process.
/// </summary>
public sealed class OpenClawControlPlaneConnectionService : BackgroundService
{
    private readonly OpenClawControlPlaneClient _client;

    public OpenClawControlPlaneConnectionService(OpenClawControlPlaneClient client)
    {
        _client = client;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Task.Run keeps any synchronous start-up work of RunAsync off the host start path; a
        // token already cancelled yields a cancelled task without running.
        return Task.Run(() => _client.RunAsync(stoppingToken), stoppingToken);
    }
}
