/*
 * Tests secret handling in OpenClawMcpBridgeConfig and MacOsKeychainProtector. The bridge secret
 * is created once and then read back through the vault and the data folder. The secret-store key
 * file is owner-only. A failing secret store makes EnsureMcpBridgeSecret throw without sending any
 * set command. The keychain protector passes the key through the standard input of the security
 * program rather than its argument list.
 */
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.Security;

namespace NorvaNo.Tests.BootstrapCore.Environment;

[Collection(EnvironmentCollection.Name)]
public sealed class SecretPlumbingTests
{
    [Fact]
    public void The_bridge_secret_is_generated_once_under_a_vault_key_kept_in_the_data_folder()
    {
        using var sandbox = new BootstrapCoreSandbox();

        var first = OpenClawMcpBridgeConfig.EnsureMcpBridgeSecret(sandbox.DataDir);
        var second = OpenClawMcpBridgeConfig.EnsureMcpBridgeSecret(sandbox.DataDir);

        // Equal results from two calls show that the second call reads the stored secret instead
        // of generating a new one.
        Assert.Equal(first, second);
        Assert.Equal(first, sandbox.Vault(OpenClawMcpBridgeConfig.McpBridgeSecretId));
        Assert.Equal(first, OpenClawMcpBridgeConfig.ReadMcpBridgeSecret(sandbox.DataDir));
        var keyFile = Path.Combine(sandbox.DataDir, "keys", OpenClawMcpBridgeConfig.SecretStoreKeyFileName);
        Assert.Equal(OpenClawMcpBridgeConfig.EnsureSecretStoreKey(sandbox.DataDir), OpenClawMcpBridgeConfig.ReadSecretStoreKey(sandbox.DataDir));
        // The key file is restricted to owner read and write, that is mode 0600.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(keyFile));
    }

    [Fact]
    public void An_unreadable_store_is_never_overwritten_with_a_new_secret()
    {
        using var sandbox = new BootstrapCoreSandbox();
        var commands = new List<string>();

        // This overload takes the data folder, a function returning the store path, and a runner
        // that receives each store command and returns success plus output. Here every command
        // fails with "vault is locked".
        var error = Assert.Throws<InvalidOperationException>(() => OpenClawMcpBridgeConfig.EnsureMcpBridgeSecret(
            sandbox.DataDir,
            () => sandbox.SecretStorePath,
            (_, command) =>
            {
                commands.Add(command);
                return (false, "vault is locked");
            }));

        Assert.Contains("vault is locked", error.Message);
        // No command starting with "set " was sent, so the store behind the failed read was left
        // as it was.
        Assert.DoesNotContain(commands, c => c.StartsWith("set ", StringComparison.Ordinal));
    }

    [Fact]
    public void The_keychain_protector_hands_the_root_key_to_security_on_stdin_not_in_its_arguments()
    {
        using var sandbox = new BootstrapCoreSandbox();
        // A recording `security`: its arguments and its standard input, each to a file.
        var bin = Path.Combine(sandbox.Root, "bin");
        // The script writes its arguments to bin/args and copies its standard input to bin/stdin,
        // so both can be inspected after Protect returns.
        BootstrapCoreSandbox.WriteExecutable(Path.Combine(bin, "security"), $"#!/bin/sh\necho \"$@\" > '{bin}/args'\ncat > '{bin}/stdin'");
        var path = System.Environment.GetEnvironmentVariable("PATH");
        // Putting bin first on PATH makes this script the program found under the name security.
        // The finally block restores PATH even if Protect throws.
        System.Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        try
        {
            new MacOsKeychainProtector().Protect("root-key-123"u8.ToArray());
        }
        finally
        {
            System.Environment.SetEnvironmentVariable("PATH", path);
        }

        Assert.DoesNotContain("root-key-123", File.ReadAllText(Path.Combine(bin, "args")));
        // The key reaches security as a -w "…" line on standard input, so it appears there and not
        // among the process arguments.
        Assert.Contains("-w \"root-key-123\"", File.ReadAllText(Path.Combine(bin, "stdin")));
    }
}
