using System.Formats.Tar;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace NorvaNo.Bootstrap.Core.Prerequisites;

/// <summary>
/// Provisions NorvaNo's private Node.js runtime: the official nodejs.org build for this OS and
/// architecture, checked against the release's SHASUMS256.txt, unpacked under
/// <see cref="ManagedNodeEnvironment.GetManagedNodeRoot"/> and recorded in its node-install/v1
/// manifest.
/// </summary>
public sealed class ManagedNodeProvisioner
{
    /// <summary>OpenClaw needs Node 24.</summary>
    public const string NodeVersion = "24.11.1";

    private const string DistBaseUrl = "https://nodejs.org/dist";

    /// <summary>
    /// One client is shared by all instances. Its timeout surfaces as TaskCanceledException, not as
    /// caller cancellation.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    private readonly string? _dataDir;

    public ManagedNodeProvisioner(string? dataDir = null)
    {
        _dataDir = dataDir;
    }

    public async Task<ManagedNodeResult> EnsureAsync(Action<string>? log, CancellationToken ct)
    {
        // Returns early with no network access when a managed install is already recorded.
        var existing = ManagedNodeEnvironment.GetManagedBinDir(_dataDir);
        if (existing is not null)
        {
            log?.Invoke("Managed Node.js runtime already present.");
            return new ManagedNodeResult(true, null, existing);
        }

        // Any OS that is neither Windows nor macOS is treated as Linux.
        var (os, extension) = OperatingSystem.IsWindows() ? ("win", ".zip")
            : OperatingSystem.IsMacOS() ? ("darwin", ".tar.gz")
            : ("linux", ".tar.gz");
        // Only x64 and arm64 have builds. Other architectures fail before any download.
        var arch = RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            var other => null,
        };
        if (arch is null)
        {
            return new ManagedNodeResult(false, "No managed Node.js build for " + RuntimeInformation.OSArchitecture + ".");
        }

        // Example: Linux x64 gives node-v24.11.1-linux-x64, with the file name adding .tar.gz.
        var baseName = $"node-v{NodeVersion}-{os}-{arch}";
        var fileName = baseName + extension;
        var root = ManagedNodeEnvironment.GetManagedNodeRoot(_dataDir);
        Directory.CreateDirectory(root);
        // Temporary archive name. The finally block deletes it on success, failure and
        // cancellation.
        var download = Path.Combine(root, fileName + ".download");
        try
        {
            log?.Invoke($"Downloading Node.js {NodeVersion} ({os}-{arch})...");
            var sums = await Http.GetStringAsync($"{DistBaseUrl}/v{NodeVersion}/SHASUMS256.txt", ct).ConfigureAwait(false);
            var expected = sums.Split('\n')
                .Select(line => line.Split("  ", 2, StringSplitOptions.TrimEntries))
                .FirstOrDefault(parts => parts.Length == 2 && parts[1] == fileName)?[0];
            if (expected is null)
            {
                return new ManagedNodeResult(false, fileName + " is not listed in the release's SHASUMS256.txt.");
            }

            // ResponseHeadersRead streams the body to disk instead of buffering the whole archive.
            // The block closes the file before it is reopened for hashing.
            using (var response = await Http.GetAsync($"{DistBaseUrl}/v{NodeVersion}/{fileName}", HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                await using var destination = File.Create(download);
                await source.CopyToAsync(destination, ct).ConfigureAwait(false);
            }

            string actual;
            await using (var archive = File.OpenRead(download))
            {
                actual = Convert.ToHexStringLower(await SHA256.HashDataAsync(archive, ct).ConfigureAwait(false));
            }

            // Case-insensitive, since the published hash may differ in case from the lowercase hex
            // computed here.
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            {
                return new ManagedNodeResult(false, "The Node.js download does not match its published SHA-256.");
            }

            log?.Invoke("Unpacking Node.js...");
            var installDir = Path.Combine(root, baseName);
            // Removes a previous unpack of the same build so old and new files do not mix.
            // Extraction targets root, and binDir below assumes the archive's top folder is
            // baseName.
            if (Directory.Exists(installDir))
            {
                Directory.Delete(installDir, recursive: true);
            }

            if (extension == ".zip")
            {
                ZipFile.ExtractToDirectory(download, root, overwriteFiles: true);
            }
            else
            {
                await using var archive = File.OpenRead(download);
                await using var gzip = new GZipStream(archive, CompressionMode.Decompress);
                await TarFile.ExtractToDirectoryAsync(gzip, root, overwriteFiles: true, ct).ConfigureAwait(false);
            }

            // The Windows zip has node.exe at its top level. Unix archives keep it under bin.
            var binDir = OperatingSystem.IsWindows() ? installDir : Path.Combine(installDir, "bin");
            var manifest = new ManagedNodeManifest
            {
                Schema = ManagedNodeManifest.SchemaUrl,
                Method = ManagedNodeManifest.MethodManagedTarball,
                NodeVersion = NodeVersion,
                BinDir = binDir,
                NodePath = Path.Combine(binDir, OperatingSystem.IsWindows() ? "node.exe" : "node"),
                OsArch = os + "-" + arch,
                InstalledAt = DateTimeOffset.UtcNow.ToString("O"),
            };
            await File.WriteAllTextAsync(
                Path.Combine(root, ManagedNodeEnvironment.ManifestFileName),
                JsonSerializer.Serialize(manifest, ManagedNodeManifestJsonContext.Default.ManagedNodeManifest),
                ct).ConfigureAwait(false);
            log?.Invoke($"Managed Node.js {NodeVersion} ready.");
            return new ManagedNodeResult(true, null, binDir);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Caller cancellation propagates. A client timeout has ct uncancelled, so it falls to
            // the next filter and becomes a failed result.
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException or TaskCanceledException)
        {
            // Only these exception types become a failed result. Any other propagates.
            return new ManagedNodeResult(false, "Managed Node.js provisioning failed: " + ex.Message);
        }
        finally
        {
            // File.Delete ignores a missing file. Only IOException is swallowed.
            try { File.Delete(download); } catch (IOException) { }
        }
    }
}
