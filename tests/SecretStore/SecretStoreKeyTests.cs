using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Tests.SecretStore;

public sealed class SecretStoreKeyTests : IDisposable
{
    private readonly SecretStoreProcess _store = new();

    public void Dispose() => _store.Dispose();

    [Fact]
    public void The_supervisor_key_is_the_same_across_runs_and_opens_the_vault()
    {
        _store.Key = OpenClawMcpBridgeConfig.EnsureSecretStoreKey(_store.DataDir);
        Assert.Equal(0, _store.Run("admin", "set", "proxy/admin-key").ExitCode);

        _store.Key = OpenClawMcpBridgeConfig.EnsureSecretStoreKey(_store.DataDir);

        var (exitCode, value, _) = _store.Run(null, "get", "proxy/admin-key");
        Assert.Equal((0, "admin"), (exitCode, value));
    }
}
