/*
 * Exercises RealPathResolver on a real temporary tree. Each Resolve returns a result with a
 * snapshot, a failure kind and, on success, a lease that reads, writes or lists only as its intent
 * allows. The tests plant symlinks, hard links and directory swaps around the root and a folder
 * outside it. They check that escapes are refused with a specific failure kind. They also check
 * that a lease keeps acting on the entries it resolved after their paths change.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using NorvaNo.Common.Filesystem;

namespace NorvaNo.Tests.Common;

/// <summary>RealPathResolver and its leases on real files, through RealPathPlatform.</summary>
public sealed class RealPathTests : IDisposable
{
    /// <summary>
    /// UTF-8 without a byte order mark, so written files hold exactly the given text.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false);
    private readonly string _root = Directory.CreateTempSubdirectory("norvano-root-").FullName;
    private readonly string _outside = Directory.CreateTempSubdirectory("norvano-outside-").FullName;

    public void Dispose()
    {
        Directory.Delete(_root, recursive: true);
        Directory.Delete(_outside, recursive: true);
    }

    /// <summary>
    /// Relative paths resolve against the single allowed root.
    /// </summary>
    private PathResolutionResult Resolve(string path, PathOperationIntent intent)
        => RealPathResolver.Resolve(path, [_root], intent);

    [Fact]
    public async Task Lease_ReadsWritesAndListsInsideRoot()
    {
        File.WriteAllText(Path.Combine(_root, "a.txt"), "hello");

        using (var read = Resolve("a.txt", PathOperationIntent.ExistingFileRead))
        {
            Assert.Equal(Path.Combine(_root, "a.txt"), read.Snapshot!.ResolvedPath);
            Assert.Equal("hello", await read.Lease!.ReadAllTextAsync(Utf8));
        }
        // The missing folders new and deep are created for the write, as the final file check
        // confirms.
        using (var write = Resolve(Path.Combine(_root, "new", "deep", "b.txt"), PathOperationIntent.CreateOrReplaceFile))
        {
            await write.Lease!.WriteAllTextAsync("written", Utf8);
        }
        using var list = Resolve(_root, PathOperationIntent.ExistingDirectoryList);

        // Listing gives entry names only, including the folder created by the earlier write.
        Assert.Equal(["a.txt", "new"], list.Lease!.ListDirectory());
        Assert.Equal("written", File.ReadAllText(Path.Combine(_root, "new", "deep", "b.txt")));
    }

    [Fact]
    public void SymlinkEscapingRoot_IsRefused()
    {
        File.WriteAllText(Path.Combine(_outside, "secret.txt"), "secret");
        File.CreateSymbolicLink(Path.Combine(_root, "escape"), _outside);

        using var result = Resolve(Path.Combine(_root, "escape", "secret.txt"), PathOperationIntent.ExistingFileRead);

        // The link target lies outside the root, and the resolver reports this as
        // ChangedDuringResolution rather than OutsideAllowedRoot; no lease is handed out.
        Assert.Equal(PathResolutionFailure.ChangedDuringResolution, result.Failure);
        Assert.Null(result.Lease);
    }

    [Theory]
    [InlineData("missing.txt", PathOperationIntent.ExistingFileRead, PathResolutionFailure.MissingTarget)]
    [InlineData("dir", PathOperationIntent.ExistingFileRead, PathResolutionFailure.TypeMismatch)]
    [InlineData("file.txt", PathOperationIntent.ExistingDirectoryList, PathResolutionFailure.TypeMismatch)]
    [InlineData("dir", PathOperationIntent.CreateOrReplaceFile, PathResolutionFailure.TypeMismatch)]
    [InlineData("file.txt/x", PathOperationIntent.CreateOrReplaceFile, PathResolutionFailure.TypeMismatch)]
    [InlineData("loop-a", PathOperationIntent.ExistingFileRead, PathResolutionFailure.LinkLoop)]
    [InlineData("broken", PathOperationIntent.ExistingFileRead, PathResolutionFailure.BrokenLink)]
    [InlineData("hardlinked.txt", PathOperationIntent.ExistingFileRead, PathResolutionFailure.UnsupportedPathType)]
    [InlineData("relative-escape/secret.txt", PathOperationIntent.ExistingFileRead, PathResolutionFailure.ChangedDuringResolution)]
    [InlineData("dir/../../OUTSIDE/secret.txt", PathOperationIntent.ExistingFileRead, PathResolutionFailure.OutsideAllowedRoot)]
    [InlineData("absolute-inside/file.txt", PathOperationIntent.ExistingFileRead, PathResolutionFailure.None)]
    [InlineData("relative-inside", PathOperationIntent.ExistingDirectoryList, PathResolutionFailure.None)]
    public void Resolve_ReportsEachFailureKind(string relative, PathOperationIntent intent, PathResolutionFailure expected)
    {
        // The fixture is rebuilt for each case. The external ln command gives hardlinked.txt a
        // second name outside the root. loop-a and loop-b point at each other. broken points at
        // nothing. relative-escape climbs out through ../. absolute-inside points at the root
        // itself. relative-inside points at dir.
        var outsideName = Path.GetFileName(_outside);
        File.WriteAllText(Path.Combine(_outside, "secret.txt"), "secret");
        Directory.CreateDirectory(Path.Combine(_root, "dir"));
        File.WriteAllText(Path.Combine(_root, "file.txt"), "x");
        File.WriteAllText(Path.Combine(_root, "hardlinked.txt"), "x");
        Process.Start("ln", [Path.Combine(_root, "hardlinked.txt"), Path.Combine(_outside, "second-name.txt")])!.WaitForExit();
        File.CreateSymbolicLink(Path.Combine(_root, "loop-a"), "loop-b");
        File.CreateSymbolicLink(Path.Combine(_root, "loop-b"), "loop-a");
        File.CreateSymbolicLink(Path.Combine(_root, "broken"), "nowhere");
        File.CreateSymbolicLink(Path.Combine(_root, "relative-escape"), $"../{outsideName}");
        File.CreateSymbolicLink(Path.Combine(_root, "absolute-inside"), _root);
        File.CreateSymbolicLink(Path.Combine(_root, "relative-inside"), "dir");

        // OUTSIDE becomes the outside folder's name, so "dir/../../OUTSIDE" leaves the root by ..
        // segments alone; that is reported as OutsideAllowedRoot, unlike the symlink escape.
        using var result = Resolve(relative.Replace("OUTSIDE", outsideName), intent);

        Assert.Equal(expected, result.Failure);
        // A lease is present exactly when the failure is None.
        Assert.Equal(expected == PathResolutionFailure.None, result.Lease is not null);
    }

    [Fact]
    public void Resolve_RefusesNoRootsAndAmbiguousRelativePaths()
    {
        // An empty root list fails with NoRoots; a relative path given two roots is InvalidPath
        // because it could belong to either root.
        Assert.Equal(PathResolutionFailure.NoRoots,
            RealPathResolver.Resolve(_root, [], PathOperationIntent.ExistingDirectoryList).Failure);
        Assert.Equal(PathResolutionFailure.InvalidPath,
            RealPathResolver.Resolve("a.txt", [_root, _outside], PathOperationIntent.CreateOrReplaceFile).Failure);
    }

    [Fact]
    public void ConstrainedRoot_WithChangedFingerprint_FailsWholeCall()
    {
        File.WriteAllText(Path.Combine(_root, "a.txt"), "x");
        // Resolving the root with DirectoryRoot, no roots and no lease yields a snapshot whose
        // fingerprint the constraints below compare against.
        using var rootSnapshot = RealPathResolver.Resolve(_root, [], PathOperationIntent.DirectoryRoot, acquireLease: false);
        var fingerprint = rootSnapshot.Snapshot!.Fingerprint;

        using var matching = RealPathResolver.ResolveConstrained(
            "a.txt", [new PathRootConstraint(_root, fingerprint)], PathOperationIntent.ExistingFileRead);
        using var changed = RealPathResolver.ResolveConstrained(
            "a.txt", [new PathRootConstraint(_root, new string('0', fingerprint.Length))], PathOperationIntent.ExistingFileRead);

        Assert.True(matching.Success);
        Assert.Equal(PathResolutionFailure.ChangedDuringResolution, changed.Failure);
    }

    [Fact]
    public async Task Lease_StaysOnHeldEntriesWhenPathsAreSwapped()
    {
        Directory.CreateDirectory(Path.Combine(_root, "sub"));
        File.WriteAllText(Path.Combine(_root, "sub", "original.txt"), "original");
        using var list = Resolve(Path.Combine(_root, "sub"), PathOperationIntent.ExistingDirectoryList);
        using var read = Resolve(Path.Combine(_root, "sub", "original.txt"), PathOperationIntent.ExistingFileRead);
        // Right after resolution, the file at the path is still the leased one.
        Assert.True(read.Lease!.RevalidateIdentity());

        // The directory is moved away, and a new one with the same path and a same-named file
        // takes its place.
        Directory.Move(Path.Combine(_root, "sub"), Path.Combine(_root, "moved"));
        Directory.CreateDirectory(Path.Combine(_root, "sub"));
        File.WriteAllText(Path.Combine(_root, "sub", "original.txt"), "replacement");
        File.WriteAllText(Path.Combine(_root, "sub", "extra.txt"), "extra");

        // The leases still point at the moved directory and file. The list shows only the original
        // entry, and the read returns the original text. RevalidateIdentity now fails because the
        // path names a different file.
        Assert.Equal(["original.txt"], list.Lease!.ListDirectory());
        Assert.Equal("original", await read.Lease.ReadAllTextAsync(Utf8));
        Assert.False(read.Lease.RevalidateIdentity());
    }

    [Fact]
    public async Task Write_ReplacesExistingContentExactly()
    {
        File.WriteAllText(Path.Combine(_root, "a.txt"), "a much longer original content");

        using (var write = Resolve("a.txt", PathOperationIntent.CreateOrReplaceFile))
        {
            // Writing "short" over 30 characters must truncate the file, leaving no tail of the
            // old content.
            await write.Lease!.WriteAllTextAsync("short", Utf8);
        }

        Assert.Equal("short", File.ReadAllText(Path.Combine(_root, "a.txt")));
    }

    [Fact]
    public async Task Write_ToMissingTarget_DoesNotFollowLinkPlantedAfterResolution()
    {
        var victim = Path.Combine(_outside, "victim.txt");
        File.WriteAllText(victim, "untouched");
        using var write = Resolve("new.txt", PathOperationIntent.CreateOrReplaceFile);

        // The symlink is planted after resolution, at the very name the lease is to create.
        File.CreateSymbolicLink(Path.Combine(_root, "new.txt"), victim);

        // The write fails with a Win32Exception instead of following the link, and the linked file
        // keeps its content.
        await Assert.ThrowsAsync<Win32Exception>(() => write.Lease!.WriteAllTextAsync("payload", Utf8));
        Assert.Equal("untouched", File.ReadAllText(victim));
    }

    [Fact]
    public async Task Lease_RefusesOperationsItWasNotResolvedFor()
    {
        Directory.CreateDirectory(Path.Combine(_root, "dir"));
        File.WriteAllText(Path.Combine(_root, "a.txt"), "x");
        using var directory = Resolve("dir", PathOperationIntent.ExistingDirectoryList);
        using var file = Resolve("a.txt", PathOperationIntent.ExistingFileRead);

        // A lease serves only its intent: a directory lease refuses reads and a file lease refuses
        // listing, each with InvalidOperationException. Once disposed, a lease throws
        // ObjectDisposedException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => directory.Lease!.ReadAllBytesAsync());
        Assert.Throws<InvalidOperationException>(() => file.Lease!.ListDirectory());
        file.Lease!.Dispose();
        await Assert.ThrowsAsync<ObjectDisposedException>(() => file.Lease.ReadAllBytesAsync());
    }
}
