/*
 * Runs AdminKeySecretStore against the real SecretStore program inside an IntegrationSandbox.
 * EnsureAsync creates a key on the first call and returns the same key on the second. After
 * SetAsync, both EnsureAsync and a direct SecretStore read return the rotated value.
 */
using NorvaNo.Bootstrap.Core.Integrations;

namespace NorvaNo.Tests.BootstrapCore.Integrations;

public sealed class AdminKeySecretStoreTests
{
    [Fact]
    public async Task The_admin_key_is_made_once_kept_and_rotated_through_the_SecretStore_program()
    {
        using var sandbox = new IntegrationSandbox();

        var (created, key, error) = await AdminKeySecretStore.EnsureAsync(sandbox.DataDir);
        var (again, sameKey, _) = await AdminKeySecretStore.EnsureAsync(sandbox.DataDir);
        var (rotated, rotateError) = await AdminKeySecretStore.SetAsync(sandbox.DataDir, "rotated-admin-key");
        var (_, afterRotation, _) = await AdminKeySecretStore.EnsureAsync(sandbox.DataDir);

        // The error text serves as the assertion message, so a failed creation reports its cause.
        Assert.True(created, error);
        Assert.False(string.IsNullOrWhiteSpace(key));
        Assert.True(again);
        Assert.Equal(key, sameKey);
        Assert.True(rotated, rotateError);
        Assert.Equal("rotated-admin-key", afterRotation);
        Assert.Equal("rotated-admin-key", IntegrationSandbox.SecretStoreGet(AdminKeySecretStore.SecretStoreId));
    }
}
