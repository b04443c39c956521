/*
 * Tests how ManagedGitProvisioner.EnsureAsync picks a git for installers. A git already on PATH is
 * used as is. Otherwise a bundled tar.gz is unpacked under ManagedRoot, but only when its SHA-256
 * matches the catalog file beside it. Each test works in its own temporary root, which Dispose
 * removes.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using NorvaNo.Bootstrap.Core.Prerequisites;

namespace NorvaNo.Tests.BootstrapCore.Prerequisites;

public sealed class ManagedGitProvisionerTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("norvano-git-").FullName;

    public void Dispose()
    {
        // Cleanup is best effort: an IOException leaves the temporary folder behind rather than
        // failing the test.
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task The_host_git_on_path_is_handed_to_installers()
    {
        // The archive path does not exist, so this test relies on a git being found on this
        // machine's PATH.
        var result = await new ManagedGitProvisioner(Path.Combine(_root, "data"), Path.Combine(_root, "missing.tar.gz"))
            .EnsureAsync(null, CancellationToken.None);

        Assert.True(result.Succeeded, result.Error);
        Assert.Equal(ManagedGitEnvironmentSource.HostPath, result.Environment!.Source);
        Assert.StartsWith("git version", result.Environment.ObservedVersion);
        // ApplyTo prepends the git's directory to PATH. With git at /usr/bin/git, "/nowhere"
        // becomes "/usr/bin" plus the separator (":" on Unix) plus "/nowhere".
        var env = result.Environment.ApplyTo(new Dictionary<string, string> { ["PATH"] = "/nowhere" });
        Assert.Equal(Path.GetDirectoryName(result.Environment.GitPath) + Path.PathSeparator + "/nowhere", env["PATH"]);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Without_host_git_the_bundled_archive_is_unpacked_only_when_it_matches_its_catalog(bool matches)
    {
        var archive = BuildBundledArchive();
        // The catalog records either the real hash of the archive or 64 zeros, which gives one
        // matching and one non-matching catalog.
        var sha = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(archive)));
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(archive)!, ManagedGitCatalog.FileName),
            $$"""{"schema":"{{ManagedGitCatalog.SchemaUrl}}","git_version":"2.47.1","archive_sha256":"{{(matches ? sha : new string('0', 64))}}"}""");
        // The third argument is a lookup that returns null, so the provisioner finds no host git
        // and turns to the archive.
        var provisioner = new ManagedGitProvisioner(Path.Combine(_root, "data"), archive, () => null);

        var result = await provisioner.EnsureAsync(null, CancellationToken.None);

        Assert.Equal(matches, result.Succeeded);
        if (matches)
        {
            Assert.Equal(ManagedGitEnvironmentSource.Bundled, result.Environment!.Source);
            Assert.Equal("git version 2.47.1", result.Environment.ObservedVersion);
            Assert.StartsWith(provisioner.ManagedRoot, result.Environment.GitPath);
        }
        else
        {
            Assert.Contains("checksum", result.Error);
            // On a checksum mismatch nothing is unpacked, and the managed folder is not even
            // created.
            Assert.False(Directory.Exists(provisioner.ManagedRoot));
        }
    }

    private string BuildBundledArchive()
    {
        var tree = Path.Combine(_root, "tree");
        Directory.CreateDirectory(Path.Combine(tree, "bin"));
        Directory.CreateDirectory(Path.Combine(tree, "libexec", "git-core"));
        var git = Path.Combine(tree, "bin", "git");
        // The bundled git is a shell script printing the version the catalog names, so the
        // observed version can be checked; SetUnixFileMode makes the script executable.
        File.WriteAllText(git, "#!/bin/sh\necho 'git version 2.47.1'\n");
        File.SetUnixFileMode(git, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var archive = Path.Combine(_root, "managed-git", "dugite-native.tar.gz");
        Directory.CreateDirectory(Path.GetDirectoryName(archive)!);
        using var file = File.Create(archive);
        using var gzip = new GZipStream(file, CompressionLevel.Fastest);
        // Without the base directory, bin/ and libexec/ sit at the top of the archive. The using
        // declarations close the gzip and file streams as the method returns, so the archive is
        // complete before the provisioner reads it.
        TarFile.CreateFromDirectory(tree, gzip, includeBaseDirectory: false);
        return archive;
    }
}
