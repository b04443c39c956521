/*
 * Runs the installed gateway binary as a child process for tests and hands out HTTP clients bound
 * to it. The constructor fixes everything a restart must reuse: a private runtime directory for
 * the executor socket, the epoch, the derived channel keys, the data folder and the port. Start
 * stores the admin key through RunSecretStore once, writes the encoded bootstrap to the child's
 * stdin and polls /healthz. Stop kills the child and clears Process, so Start may run again
 * against the same data. Dispose stops the child, releases the keys and deletes both directories.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using NorvaNo.Common.Filesystem;
using NorvaNo.ExecutorChannel;

namespace NorvaNo.Tests.Gateway;

/// <summary>
/// Starts the built gateway (artifacts/install/gateway/NorvaNo.GatewayServer) as GatewayLauncher
/// does: a Gateway-role bootstrap encoded with ChannelBootstrapCodec on stdin, a temporary data
/// folder and HOME (NORVANO_DATA_DIR, HOME), the admin key stored in the real SecretStore. Stop and Start
/// again keep the data folder.
/// </summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class GatewayHost : IDisposable
{
    /// <summary>
    /// Sixteen hex characters from 8 random bytes give each host its own runtime directory under
    /// /tmp.
    /// </summary>
    private readonly string _runtimeDirectory = "/tmp/lz-gw-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
    private readonly UnixFileIdentity _runtimeIdentity;
    private bool _adminKeyStored;

    public GatewayHost()
    {
        // Created exclusively with owner-only read, write and execute; the identity read here
        // travels in the bootstrap's socket endpoint descriptor.
        _runtimeIdentity = UnixFileIdentityReader.CreateDirectoryExclusive(_runtimeDirectory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Epoch = RandomNumberGenerator.GetBytes(16);
        // The same Keys and Epoch are what the tests use to sign supervisor health requests and
        // verify the gateway's replies, so they must match what the bootstrap hands over.
        Keys = ChannelKeyDerivation.DeriveKeys(RandomNumberGenerator.GetBytes(32), Epoch);
        // Chosen once in the constructor, so a restarted gateway listens on the same port.
        Port = FreePort();
    }

    /// <summary>
    /// Serves as both NORVANO_DATA_DIR and HOME for the child, and survives Stop and Start.
    /// </summary>
    public string DataDirectory { get; } = Directory.CreateTempSubdirectory("norvano-gateway-data-").FullName;
    public string AdminKey { get; } = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    public byte[] Epoch { get; }
    public OwnedChannelKeys Keys { get; }
    public int Port { get; }
    public Process? Process { get; private set; }
    public Uri BaseAddress => new($"http://127.0.0.1:{Port}");

    /// <summary>Starts the gateway and waits until /healthz answers.</summary>
    public void Start(params string[] extraArgs)
    {
        // The flag makes the store step happen once per host, so a restart does not set the key
        // again.
        if (!_adminKeyStored)
        {
            // The supervisor ensures the admin key in the SecretStore before it starts the gateway.
            var (stored, output) = RunSecretStore(SecretStoreExe(), "set proxy/admin-key " + AdminKey);
            if (!stored) throw new InvalidOperationException("The SecretStore refused the admin key: " + output);
            _adminKeyStored = true;
        }

        // Only the keys for the purposes the Gateway role requires are passed in, picked from the
        // full derived set.
        using var bootstrap = new ChannelBootstrapDocument(
            ChannelRole.Gateway,
            new ChannelEndpointDescriptor(ChannelTransportKind.UnixDomainSocket, Path.Combine(_runtimeDirectory, "executor.sock"), _runtimeIdentity),
            SupervisorProcessIdentity.Current(),
            Epoch,
            ChannelBootstrapDocument.RequiredPurposes(ChannelRole.Gateway).Select(purpose => KeyValuePair.Create(purpose, Keys.GetKey(purpose))),
            Port);
        var startInfo = new ProcessStartInfo(Path.Combine(TestPaths.RepositoryRoot(), "artifacts/install/gateway/NorvaNo.GatewayServer"))
        {
            RedirectStandardInput = true,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        foreach (var arg in extraArgs) startInfo.ArgumentList.Add(arg);
        startInfo.Environment["NORVANO_DATA_DIR"] = DataDirectory;
        startInfo.Environment["HOME"] = DataDirectory;
        Process = Process.Start(startInfo)!;
        // The bootstrap goes as raw bytes to the base stream and is flushed so the gateway can
        // read the whole document; stdin is left open.
        Process.StandardInput.BaseStream.Write(ChannelBootstrapCodec.Encode(bootstrap));
        Process.StandardInput.BaseStream.Flush();
        // Both output pipes are drained in the background, so a child that writes a lot does not
        // block on a full pipe.
        Process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        Process.StandardError.BaseStream.CopyToAsync(Stream.Null);
        using var probe = new HttpClient { BaseAddress = BaseAddress };
        // Up to 300 probes 100 ms apart, about 30 seconds; the loop also ends early if the child
        // exits, and both cases reach the exception below.
        for (var waited = 0; waited < 300 && !Process.HasExited; waited++)
        {
            try
            {
                // Connection failures while the server is still binding surface as
                // HttpRequestException and are swallowed so the probe retries.
                if (probe.GetAsync("/healthz").GetAwaiter().GetResult().IsSuccessStatusCode) return;
            }
            catch (HttpRequestException)
            {
            }

            Thread.Sleep(100);
        }

        throw new InvalidOperationException("The gateway did not become healthy.");
    }

    public void Stop()
    {
        // A second call returns at once because Process is already null.
        if (Process is null) return;
        if (!Process.HasExited) Process.Kill();
        Process.WaitForExit();
        Process.Dispose();
        Process = null;
    }

    /// <summary>A client with its own cookie jar, on the loopback port unless another base is given.</summary>
    public HttpClient Client(Uri? baseAddress = null, bool allowRedirects = true) =>
        new(new HttpClientHandler
        {
            CookieContainer = new CookieContainer(),
            AllowAutoRedirect = allowRedirects,
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
        }) { BaseAddress = baseAddress ?? BaseAddress };

    public void Dispose()
    {
        // Stop runs first so the child no longer uses the folders when they are deleted.
        Stop();
        Keys.Dispose();
        Directory.Delete(_runtimeDirectory, recursive: true);
        Directory.Delete(DataDirectory, recursive: true);
    }

    /// <summary>
    /// Runs the real SecretStore against this host's data folder, as
    /// OpenClawMcpBridgeConfig.RunSecretStoreCommand does for the data folder of its own process.
    /// </summary>
    public (bool ok, string output) RunSecretStore(string? exePath, string arguments)
    {
        // Splits into at most three parts: the first two become arguments and the rest, spaces
        // included, is the value. For example "set proxy/admin-key K" passes set and
        // proxy/admin-key as arguments and writes K to stdin. Fewer than two words make parts[1]
        // throw.
        var parts = arguments.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        var startInfo = new ProcessStartInfo(exePath!)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        startInfo.ArgumentList.Add(parts[0]);
        startInfo.ArgumentList.Add(parts[1]);
        // The store key variable and NORVANO_DATA_DIR point the store at this host's data folder.
        startInfo.Environment[NorvaNo.Bootstrap.Core.Environment.OpenClawMcpBridgeConfig.SecretStoreKeyEnvVar] =
            NorvaNo.Bootstrap.Core.Environment.OpenClawMcpBridgeConfig.EnsureSecretStoreKey(DataDirectory);
        startInfo.Environment["NORVANO_DATA_DIR"] = DataDirectory;
        using var process = Process.Start(startInfo)!;
        if (parts[0] == "set") process.StandardInput.Write(parts.Length > 2 ? parts[2] : string.Empty);
        // Stdin is closed for every command, set or not, so the child sees end of input.
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Standard error is redirected but not read; only the exit code and the trimmed standard
        // output come back.
        return (process.ExitCode == 0, output.Trim());
    }

    public static string SecretStoreExe() => Path.Combine(TestPaths.RepositoryRoot(), "artifacts/install/secretstore/NorvaNo.SecretStore");

    public static int FreePort()
    {
        // Port 0 lets the OS choose a free loopback port; the listener is released on return so
        // the gateway can bind it.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
