namespace NorvaNo.GatewayServer.Chat;

/// <summary>Hourly removal of uploads that never got attached to a message.</summary>
public sealed class ChatFileCleanupService(IServiceScopeFactory scopeFactory, ILogger<ChatFileCleanupService> logger) : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromHours(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // do/while runs the first pass at startup, then once an hour. Cancelling stoppingToken
        // ends the wait and the loop.
        using var timer = new PeriodicTimer(Interval);
        do
        {
            try
            {
                // Each pass gets a fresh scope, so the scoped storage service lives only for that
                // pass.
                using var scope = scopeFactory.CreateScope();
                await scope.ServiceProvider.GetRequiredService<ChatFileStorageService>().CleanOrphanedFilesAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed pass is logged and the next tick still runs. Cancellation is not caught
                // here.
                logger.LogWarning(ex, "Orphaned upload cleanup failed.");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
    }
}
