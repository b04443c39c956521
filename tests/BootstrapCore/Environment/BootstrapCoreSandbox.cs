using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Tests.BootstrapCore.Environment;

/// <summary>
/// A temporary HOME, data folder and install tree for the process-wide tests: NORVANO_DATA_DIR
/// points at the data folder, the install-directory hint at an install tree holding a SecretStore that
/// keeps values in files (the SecretStore's get/set/delete command line: exit 2 for a missing id,
/// exit 3 without the vault key) and the built MCP bridge. Restores everything on dispose.
/// </summary>
internal sealed class BootstrapCoreSandbox : IDisposable
{
    private readonly string? _previousDataDir = System.Environment.GetEnvironmentVariable("NORVANO_DATA_DIR");
    private readonly string? _previousKey = System.Environment.GetEnvironmentVariable("NORVANO_SECRETSTORE_KEY");
    private readonly string? _previousHome = System.Environment.GetEnvironmentVariable("HOME");

    public string Root { get; } = Directory.CreateTempSubdirectory("norvano-core-").FullName;
    public string DataDir => Path.Combine(Root, "data");
    public string InstallDir => Path.Combine(Root, "install");
    public string SecretStorePath => Path.Combine(InstallDir, "secretstore", "NorvaNo.SecretStore");
    public string BridgePath => Path.Combine(InstallDir, "mcpbridge", "NorvaNo.McpBridge");
    public string Home => Path.Combine(Root, "home");

    public BootstrapCoreSandbox()
    {
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(Home);
        // Code that falls back to ~/.openclaw or ~/.hermes lands in the sandbox, never the real home.
        System.Environment.SetEnvironmentVariable("HOME", Home);
        System.Environment.SetEnvironmentVariable("NORVANO_DATA_DIR", DataDir);
        System.Environment.SetEnvironmentVariable("NORVANO_SECRETSTORE_KEY", null);

        WriteExecutable(SecretStorePath, """
            #!/bin/sh
            [ -n "$NORVANO_SECRETSTORE_KEY" ] || { echo "vault key missing" >&2; exit 3; }
            vault="$NORVANO_DATA_DIR/test-vault"; mkdir -p "$vault"
            f="$vault/$(printf %s "$2" | tr '/' '_')"
            case "$1" in
              get) [ -f "$f" ] || { echo "Secret '$2' not found." >&2; exit 2; }; cat "$f"; exit 0 ;;
              set) cat > "$f"; exit 0 ;;
              delete) rm -f "$f"; exit 0 ;;
            esac
            exit 2
            """);
        Directory.CreateDirectory(Path.GetDirectoryName(BridgePath)!);
        File.CreateSymbolicLink(BridgePath, Path.Combine(TestPaths.RepositoryRoot(), "artifacts/install/mcpbridge/NorvaNo.McpBridge"));
        OpenClawMcpBridgeConfig.InstallDirectoryHint = InstallDir;
    }

    /// <summary>A value the SecretStore holds, or null.</summary>
    public string? Vault(string id)
    {
        var path = Path.Combine(DataDir, "test-vault", id.Replace('/', '_'));
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    internal static void WriteExecutable(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text.Replace("\r\n", "\n") + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public void Dispose()
    {
        OpenClawMcpBridgeConfig.InstallDirectoryHint = null;
        System.Environment.SetEnvironmentVariable("NORVANO_DATA_DIR", _previousDataDir);
        System.Environment.SetEnvironmentVariable("NORVANO_SECRETSTORE_KEY", _previousKey);
        System.Environment.SetEnvironmentVariable("HOME", _previousHome);
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
