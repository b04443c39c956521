/*
 * Runs SQLitePCL's provider setup at most once per process; the atomic exchange lets only the
 * first caller reach Init.
 */
namespace NorvaNo.GatewayServer.Persistence;

public static class SqliteProviderBootstrap
{
    private static int _initialized;

    public static void EnsureInitialized()
    {
        if (Interlocked.Exchange(ref _initialized, 1) == 1)
        {
            return;
        }

        SQLitePCL.Batteries_V2.Init();
    }
}
