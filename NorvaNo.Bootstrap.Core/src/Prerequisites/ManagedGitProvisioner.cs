/*
 * Provides the Git that agent installers' child processes use, choosing in order: a host Git that
 * answers --version, then a bundled Git already unpacked and recorded in git-install.json, then a
 * fresh unpack of the bundled archive. A fresh unpack is checked against the catalog's SHA-256,
 * extracted into a staging folder and moved into place. It is run once before its manifest is
 * written, so the manifest only names a Git that started. RepairAsync removes the unpacked tree,
 * manifest included, then runs the same selection.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using NorvaNo.Bootstrap.Core.ContainerEngine;

namespace NorvaNo.Bootstrap.Core.Prerequisites;

/// <summary>
/// One Git for every agent installer: the host's Git when it is on PATH, else the bundled
/// dugite-native archive, checked against its catalog's SHA-256 and unpacked into
/// <c>&lt;data&gt;/runtime/git</c>.
/// </summary>
public sealed class ManagedGitProvisioner
{
    private readonly string _dataDirectory;
    private readonly string _bundledArchivePath;
    private readonly Func<string?> _hostGitResolver;

    public ManagedGitProvisioner(string dataDirectory, string bundledArchivePath)
        : this(dataDirectory, bundledArchivePath, () => PrerequisiteDetector.FindBinary("git"))
    {
    }

    /// <summary>
    /// The host lookup is passed in; the public constructor uses
    /// PrerequisiteDetector.FindBinary("git").
    /// </summary>
    internal ManagedGitProvisioner(string dataDirectory, string bundledArchivePath, Func<string?> hostGitResolver)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(bundledArchivePath);
        _dataDirectory = dataDirectory;
        _bundledArchivePath = bundledArchivePath;
        _hostGitResolver = hostGitResolver;
    }

    public string ManagedRoot => Path.Combine(_dataDirectory, "runtime", "git");

    /// <summary>
    /// The manifest lives inside ManagedRoot, so deleting that folder also forgets the install.
    /// </summary>
    private string ManifestPath => Path.Combine(ManagedRoot, "git-install.json");

    public async Task<ManagedGitResult> EnsureAsync(Action<string>? progress, CancellationToken ct)
    {
        // A host Git that is found but fails --version is not an error; selection falls through to
        // the bundled Git.
        var hostGit = _hostGitResolver();
        if (hostGit is not null)
        {
            var hostVersion = await ObserveVersionAsync(hostGit, ct).ConfigureAwait(false);
            if (hostVersion is not null)
            {
                progress?.Invoke("Using the host Git at " + hostGit + ".");
                return ManagedGitResult.Ok(new ManagedGitEnvironment(ManagedGitEnvironmentSource.HostPath, hostGit, hostVersion));
            }
        }

        // Reuse needs both a manifest and a runnable binary at its recorded path. A missing or
        // malformed manifest makes ReadManifest return null, which leads to a fresh unpack.
        if (ReadManifest() is { } manifest && File.Exists(manifest.GitPath))
        {
            var version = await ObserveVersionAsync(manifest.GitPath, ct).ConfigureAwait(false);
            if (version is not null)
            {
                progress?.Invoke("Using the bundled Git already unpacked.");
                return ManagedGitResult.Ok(new ManagedGitEnvironment(ManagedGitEnvironmentSource.Bundled, manifest.GitPath, version, manifest.ExecPath));
            }
        }

        return await InstallBundledAsync(progress, ct).ConfigureAwait(false);
    }

    /// <summary>Discards the unpacked bundled Git, then prepares Git again.</summary>
    public Task<ManagedGitResult> RepairAsync(Action<string>? progress, CancellationToken ct)
    {
        // If a host Git is on PATH, EnsureAsync still returns that host Git after this delete.
        if (Directory.Exists(ManagedRoot))
        {
            progress?.Invoke("Removing the unpacked bundled Git for repair...");
            Directory.Delete(ManagedRoot, recursive: true);
        }

        return EnsureAsync(progress, ct);
    }

    private async Task<ManagedGitResult> InstallBundledAsync(Action<string>? progress, CancellationToken ct)
    {
        if (!File.Exists(_bundledArchivePath))
        {
            return ManagedGitResult.Fail("No Git on PATH and the bundled Git archive is missing: " + _bundledArchivePath);
        }

        var (catalog, catalogError) = ManagedGitCatalog.LoadBeside(_bundledArchivePath);
        if (catalog is null)
        {
            return ManagedGitResult.Fail(catalogError!);
        }

        progress?.Invoke("Checking the bundled Git archive...");
        string actual;
        await using (var archive = File.OpenRead(_bundledArchivePath))
        {
            // Convert.ToHexStringLower produces lowercase hex, and LoadBeside only accepts the
            // catalog value as 64 lowercase hex digits, so an ordinal comparison is enough.
            actual = Convert.ToHexStringLower(await SHA256.HashDataAsync(archive, ct).ConfigureAwait(false));
        }

        if (!string.Equals(actual, catalog.ArchiveSha256, StringComparison.Ordinal))
        {
            return ManagedGitResult.Fail("The bundled Git archive does not match its catalog checksum.");
        }

        progress?.Invoke("Unpacking the bundled Git " + catalog.GitVersion + "...");
        var staging = ManagedRoot + ".staging";
        // A staging folder left behind by an earlier interrupted run is cleared first.
        if (Directory.Exists(staging))
        {
            Directory.Delete(staging, recursive: true);
        }

        Directory.CreateDirectory(staging);
        await using (var archive = File.OpenRead(_bundledArchivePath))
        await using (var gzip = new GZipStream(archive, CompressionMode.Decompress))
        {
            // Extracting into staging leaves the current ManagedRoot untouched if the archive
            // fails to unpack.
            await TarFile.ExtractToDirectoryAsync(gzip, staging, overwriteFiles: true, ct).ConfigureAwait(false);
        }

        if (Directory.Exists(ManagedRoot))
        {
            Directory.Delete(ManagedRoot, recursive: true);
        }

        // Directory.Move needs the parent folder (<data>/runtime) to exist, which it may not on a
        // first install.
        Directory.CreateDirectory(Path.GetDirectoryName(ManagedRoot)!);
        Directory.Move(staging, ManagedRoot);

        // The archive layout differs by OS: cmd/git.exe and mingw64/libexec/git-core on Windows,
        // and bin/git and libexec/git-core elsewhere.
        var gitPath = Path.Combine(ManagedRoot, OperatingSystem.IsWindows() ? Path.Combine("cmd", "git.exe") : Path.Combine("bin", "git"));
        var execPath = Path.Combine(ManagedRoot, OperatingSystem.IsWindows() ? Path.Combine("mingw64", "libexec", "git-core") : Path.Combine("libexec", "git-core"));
        var observed = File.Exists(gitPath) ? await ObserveVersionAsync(gitPath, ct).ConfigureAwait(false) : null;
        // No manifest is written for a Git that does not run, so the next EnsureAsync unpacks
        // again.
        if (observed is null)
        {
            return ManagedGitResult.Fail("The bundled Git did not run after unpacking: " + gitPath);
        }

        var manifest = new ManagedGitManifest
        {
            Schema = ManagedGitManifest.SchemaUrl,
            GitVersion = catalog.GitVersion,
            ArchiveSha256 = catalog.ArchiveSha256,
            GitPath = gitPath,
            ExecPath = execPath,
            InstalledAt = DateTimeOffset.UtcNow.ToString("O"),
        };
        await File.WriteAllTextAsync(ManifestPath, JsonSerializer.Serialize(manifest, ManagedGitManifestJsonContext.Default.ManagedGitManifest), ct).ConfigureAwait(false);
        return ManagedGitResult.Ok(new ManagedGitEnvironment(ManagedGitEnvironmentSource.Bundled, gitPath, observed, execPath));
    }

    private ManagedGitManifest? ReadManifest()
    {
        try
        {
            // A manifest that lacks a required property throws JsonException during
            // deserialization and is treated as absent.
            return File.Exists(ManifestPath)
                ? JsonSerializer.Deserialize(File.ReadAllText(ManifestPath), ManagedGitManifestJsonContext.Default.ManagedGitManifest)
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static async Task<string?> ObserveVersionAsync(string gitPath, CancellationToken ct)
    {
        var (exitCode, stdout) = await ContainerEngineDetector.RunCommandAsync(gitPath, "--version", ct).ConfigureAwait(false);
        // The version is the whole trimmed stdout of git --version. A non-zero exit or empty
        // output marks the binary as unusable.
        return exitCode == 0 && !string.IsNullOrWhiteSpace(stdout) ? stdout.Trim() : null;
    }
}
