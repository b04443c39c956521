namespace NorvaNo.GatewayServer.Chat;

/// <summary>Keeps the chat's OpenClaw connection up (and reconnecting) while the gateway runs.</summary>
public sealed class OpenClawChatConnectionService(OpenClawChatConnection connection) : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
        => Task.Run(() => connection.RunAsync(stoppingToken), stoppingToken);
}
