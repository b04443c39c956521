using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace NorvaNo.Common.Filesystem;

/// <summary>
/// The native layer under RealPathResolver and ResolvedPathLease. On Linux every entry is opened
/// relative to a held directory descriptor with openat and O_NOFOLLOW, inspected with statx on the
/// descriptor itself, and read, written or listed only through descriptors. Other platforms are
/// refused with PlatformNotSupportedException, which the resolver reports as unsupported.
/// Failed calls throw Win32Exception carrying errno (2 missing, 13 denied, 40 loop).
/// </summary>
internal static class RealPathPlatform
{
    private const int AtFdCwd = -100;
    private const int AtSymlinkNoFollow = 0x100;
    private const int AtEmptyPath = 0x1000;
    private const uint StatxBasicStats = 0x7ff;
    private const int FDupFdCloExec = 1030;
    private const int EExist = 17;

    private const int ORdOnly = 0;
    private const int OWrOnly = 1;
    private const int OCreat = 0x40;
    private const int OExcl = 0x80;
    private const int OCloExec = 0x80000;
    private const int OPath = 0x200000;

    // O_DIRECTORY and O_NOFOLLOW differ between x86/x64 and Arm.
    private static readonly bool IsArm = RuntimeInformation.ProcessArchitecture
        is Architecture.Arm or Architecture.Arm64;
    private static int ODirectory => IsArm ? 0x4000 : 0x10000;
    private static int ONoFollow => IsArm ? 0x8000 : 0x20000;

    public static SafeFileHandle OpenFileSystemRoot(string root)
    {
        if (!OperatingSystem.IsLinux())
        {
            throw new PlatformNotSupportedException("Handle-based path resolution is implemented for Linux.");
        }
        return Wrap(NativeMethods.OpenAt(AtFdCwd, root, OPath | ODirectory | OCloExec, 0));
    }

    /// <summary>
    /// Opens a lookup handle for one name. A link is opened as the link itself, never followed.
    /// </summary>
    public static SafeFileHandle OpenChildNoFollow(SafeFileHandle directory, string name)
        => Wrap(NativeMethods.OpenAt(directory, name, OPath | ONoFollow | OCloExec, 0));

    /// <summary>Linux has no share modes, so this is the plain no-follow open.</summary>
    public static SafeFileHandle OpenChildNoFollowExclusive(SafeFileHandle directory, string name)
        => OpenChildNoFollow(directory, name);

    /// <summary>
    /// Opens the access the operation needs: read for a file read, directory read for a listing,
    /// write for a replacement. O_NOFOLLOW makes a link swapped in since the lookup fail (ELOOP).
    /// </summary>
    public static SafeFileHandle OpenChildForOperation(
        SafeFileHandle directory,
        string name,
        PathOperationIntent intent,
        bool targetIsDirectory)
    {
        var flags = targetIsDirectory
            ? ORdOnly | ODirectory
            : intent switch
            {
                PathOperationIntent.ExistingFileRead => ORdOnly,
                PathOperationIntent.CreateOrReplaceFile => OWrOnly,
                _ => OPath,
            };
        return Wrap(NativeMethods.OpenAt(directory, name, flags | ONoFollow | OCloExec, 0));
    }

    public static SafeFileHandle OpenDirectorySelfForList(SafeFileHandle directory)
        => Wrap(NativeMethods.OpenAt(directory, ".", ORdOnly | ODirectory | OCloExec, 0));

    public static SafeFileHandle Duplicate(SafeFileHandle handle)
        => Wrap(NativeMethods.Fcntl(handle, FDupFdCloExec, 0));

    public static PlatformEntryInfo Inspect(SafeFileHandle handle)
    {
        var buffer = new byte[256];
        if (NativeMethods.Statx(handle, string.Empty, AtEmptyPath | AtSymlinkNoFollow, StatxBasicStats, buffer) != 0)
        {
            throw LastError();
        }
        // struct statx: stx_nlink @16, stx_mode @28, stx_ino @32, stx_dev_major @136, stx_dev_minor @140.
        var linkCount = BitConverter.ToUInt32(buffer, 16);
        var mode = BitConverter.ToUInt16(buffer, 28);
        var inode = BitConverter.ToUInt64(buffer, 32);
        var device = $"{BitConverter.ToUInt32(buffer, 136)}:{BitConverter.ToUInt32(buffer, 140)}";
        var kind = (mode & 0xF000) switch
        {
            0x8000 => ResolvedEntryKind.RegularFile,
            0x4000 => ResolvedEntryKind.Directory,
            0xA000 => ResolvedEntryKind.SymbolicLink,
            _ => ResolvedEntryKind.Other,
        };
        return new PlatformEntryInfo(kind, $"{device}:{inode}", device, linkCount);
    }

    /// <summary>
    /// Reads the target stored in the link the handle holds (readlinkat with an empty name).
    /// </summary>
    public static LinkTargetInfo ReadLink(
        SafeFileHandle link,
        SafeFileHandle parentDirectory,
        string name,
        uint reparseTag)
    {
        for (var size = 256; ; size *= 2)
        {
            var buffer = new byte[size];
            var length = NativeMethods.ReadLinkAt(link, string.Empty, buffer, (nint)buffer.Length);
            if (length < 0)
            {
                throw LastError();
            }
            if (length < buffer.Length)
            {
                var target = Encoding.UTF8.GetString(buffer, 0, (int)length);
                return new LinkTargetInfo(target, Path.IsPathRooted(target));
            }
        }
    }

    /// <summary>The path the kernel reports for the descriptor (/proc/self/fd/N).</summary>
    public static string GetFinalPath(SafeFileHandle handle)
    {
        if (!OperatingSystem.IsLinux())
        {
            throw new PlatformNotSupportedException("Handle-based path resolution is implemented for Linux.");
        }
        return new FileInfo($"/proc/self/fd/{handle.DangerousGetHandle()}").LinkTarget
            ?? throw new IOException("The descriptor's path is unavailable.");
    }

    /// <summary>Device and inode of the entry the handle holds; the same as Inspect's Identity.</summary>
    public static string GetIdentityFingerprint(SafeFileHandle handle) => Inspect(handle).Identity;

    public static async Task<byte[]> ReadAllBytesAsync(SafeFileHandle handle, CancellationToken cancellationToken)
    {
        using var content = new MemoryStream();
        var chunk = new byte[81920];
        long offset = 0;
        int read;
        while ((read = await RandomAccess.ReadAsync(handle, chunk, offset, cancellationToken).ConfigureAwait(false)) > 0)
        {
            content.Write(chunk, 0, read);
            offset += read;
        }
        return content.ToArray();
    }

    /// <summary>
    /// Replaces the content of an existing target in place. For a missing target, the missing
    /// directories and then the file (O_CREAT|O_EXCL) are created relative to the held parent.
    /// </summary>
    public static async Task WriteAllTextAsync(
        SafeFileHandle? target,
        SafeFileHandle? parent,
        string resolvedPath,
        IReadOnlyList<string> missingSegments,
        string content,
        Encoding encoding,
        CancellationToken cancellationToken)
    {
        var bytes = encoding.GetBytes(content);
        if (target is not null)
        {
            RandomAccess.SetLength(target, 0);
            await RandomAccess.WriteAsync(target, bytes, 0, cancellationToken).ConfigureAwait(false);
            return;
        }
        if (parent is null || missingSegments is null || missingSegments.Count == 0)
        {
            throw new InvalidOperationException("The lease does not reference a writable file.");
        }

        var opened = new List<SafeFileHandle>();
        try
        {
            var directory = parent;
            foreach (var segment in missingSegments.Take(missingSegments.Count - 1))
            {
                if (NativeMethods.MkDirAt(directory, segment, Convert.ToInt32("777", 8)) != 0
                    && Marshal.GetLastPInvokeError() != EExist)
                {
                    throw LastError();
                }
                directory = Wrap(NativeMethods.OpenAt(directory, segment, OPath | ODirectory | ONoFollow | OCloExec, 0));
                opened.Add(directory);
            }
            var file = Wrap(NativeMethods.OpenAt(
                directory,
                missingSegments[^1],
                OWrOnly | OCreat | OExcl | ONoFollow | OCloExec,
                Convert.ToInt32("666", 8)));
            opened.Add(file);
            await RandomAccess.WriteAsync(file, bytes, 0, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            foreach (var handle in opened)
            {
                handle.Dispose();
            }
        }
    }

    /// <summary>
    /// Lists the names in the held directory, ordinal order, without "." and "..". The directory
    /// is reopened through "." so the listing has its own position and never goes by path.
    /// </summary>
    public static IReadOnlyList<string> ListDirectory(SafeFileHandle directory, string resolvedPath)
    {
        var descriptor = NativeMethods.OpenAt(directory, ".", ORdOnly | ODirectory | OCloExec, 0);
        if (descriptor < 0)
        {
            throw LastError();
        }
        var stream = NativeMethods.FdOpenDir(descriptor);
        if (stream == 0)
        {
            var error = LastError();
            NativeMethods.Close(descriptor);
            throw error;
        }
        try
        {
            var names = new List<string>();
            while (true)
            {
                Marshal.SetLastSystemError(0);
                var entry = NativeMethods.ReadDir(stream);
                if (entry == 0)
                {
                    var error = Marshal.GetLastSystemError();
                    if (error != 0)
                    {
                        throw new Win32Exception(error);
                    }
                    break;
                }
                // struct dirent (64-bit): d_ino 8, d_off 8, d_reclen 2, d_type 1, then d_name.
                var name = Marshal.PtrToStringUTF8(entry + 19)!;
                if (name is not ("." or ".."))
                {
                    names.Add(name);
                }
            }
            names.Sort(StringComparer.Ordinal);
            return names;
        }
        finally
        {
            NativeMethods.CloseDir(stream);
        }
    }

    private static SafeFileHandle Wrap(int descriptor)
        => descriptor < 0 ? throw LastError() : new SafeFileHandle(descriptor, ownsHandle: true);

    private static Win32Exception LastError() => new(Marshal.GetLastPInvokeError());

    private static class NativeMethods
    {
        [DllImport("libc", EntryPoint = "openat", SetLastError = true)]
        internal static extern int OpenAt(int directory, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags, int mode);

        [DllImport("libc", EntryPoint = "openat", SetLastError = true)]
        internal static extern int OpenAt(SafeFileHandle directory, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags, int mode);

        [DllImport("libc", EntryPoint = "fcntl", SetLastError = true)]
        internal static extern int Fcntl(SafeFileHandle handle, int command, int argument);

        [DllImport("libc", EntryPoint = "statx", SetLastError = true)]
        internal static extern int Statx(SafeFileHandle directory, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags, uint mask, byte[] buffer);

        [DllImport("libc", EntryPoint = "readlinkat", SetLastError = true)]
        internal static extern nint ReadLinkAt(SafeFileHandle directory, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, byte[] buffer, nint size);

        [DllImport("libc", EntryPoint = "mkdirat", SetLastError = true)]
        internal static extern int MkDirAt(SafeFileHandle directory, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int mode);

        [DllImport("libc", EntryPoint = "fdopendir", SetLastError = true)]
        internal static extern nint FdOpenDir(int descriptor);

        [DllImport("libc", EntryPoint = "readdir")]
        internal static extern nint ReadDir(nint stream);

        [DllImport("libc", EntryPoint = "closedir")]
        internal static extern int CloseDir(nint stream);

        [DllImport("libc", EntryPoint = "close")]
        internal static extern int Close(int descriptor);
    }
}
