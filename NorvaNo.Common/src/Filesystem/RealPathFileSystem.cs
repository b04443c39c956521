/*
 * Carries the outcome of resolving a path against allowed roots: a snapshot of what was resolved,
 * a result that pairs a failure code and message with that snapshot, and a lease that keeps the
 * resolved handles open. Reads, writes and directory listings go through the lease's held handles
 * to the platform helpers. RevalidateIdentity compares the held handle's identity with the one
 * stored at resolution, then usually resolves the locator path again and compares the snapshots.
 * Disposing the result disposes its lease, which closes each distinct handle once.
 */
using Microsoft.Win32.SafeHandles;
using System.Security.Cryptography;
using System.Text;

namespace NorvaNo.Common.Filesystem;

public sealed record PathResolutionSnapshot(
    string LocatorPath,
    string ResolvedPath,
    string ResolvedRoot,
    string NearestExistingAncestor,
    string NearestExistingAncestorFingerprint,
    string Fingerprint,
    bool TargetExists,
    ResolvedEntryKind TargetKind,
    PathOperationIntent Intent);

public sealed class PathResolutionResult : IDisposable
{
    internal PathResolutionResult(
        PathResolutionFailure failure,
        string? error,
        PathResolutionSnapshot? snapshot = null,
        ResolvedPathLease? lease = null)
    {
        Failure = failure;
        Error = error;
        Snapshot = snapshot;
        Lease = lease;
    }

    public bool Success => Failure == PathResolutionFailure.None;

    public PathResolutionFailure Failure { get; }

    public string? Error { get; }

    public PathResolutionSnapshot? Snapshot { get; }

    public ResolvedPathLease? Lease { get; }

    /// <summary>
    /// True only for the OutsideAllowedRoot failure; success and every other failure give false.
    /// </summary>
    public bool IsGrantableOutsideRoot => Failure == PathResolutionFailure.OutsideAllowedRoot;

    /// <summary>
    /// A result that carries no lease has nothing to release.
    /// </summary>
    public void Dispose() => Lease?.Dispose();
}

public sealed class ResolvedPathLease : IDisposable
{
    private readonly IReadOnlyList<SafeFileHandle> _heldHandles;
    private readonly SafeFileHandle? _targetHandle;
    private readonly SafeFileHandle? _parentHandle;
    private readonly IReadOnlyList<string> _missingSegments;
    private readonly IReadOnlyList<PathRootConstraint> _roots;
    private readonly string _identityFingerprint;
    /// <summary>
    /// Holds 0 until the first Dispose call, which swaps it to 1 atomically, so concurrent or
    /// repeated calls release the handles only once.
    /// </summary>
    private int _disposed;

    internal ResolvedPathLease(
        PathResolutionSnapshot snapshot,
        IReadOnlyList<SafeFileHandle> heldHandles,
        SafeFileHandle? targetHandle,
        SafeFileHandle? parentHandle,
        IReadOnlyList<string> missingSegments,
        IReadOnlyList<PathRootConstraint> roots,
        string identityFingerprint)
    {
        Snapshot = snapshot;
        _heldHandles = heldHandles;
        _targetHandle = targetHandle;
        _parentHandle = parentHandle;
        _missingSegments = missingSegments;
        _roots = roots;
        _identityFingerprint = identityFingerprint;
    }

    public PathResolutionSnapshot Snapshot { get; }

    public async Task<string> ReadAllTextAsync(Encoding encoding, CancellationToken cancellationToken = default)
    {
        var bytes = await ReadAllBytesAsync(cancellationToken).ConfigureAwait(false);
        return encoding.GetString(bytes);
    }

    public Task<byte[]> ReadAllBytesAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // Both checks are needed: a lease can have no target handle, and a target handle alone
        // does not prove the entry is a regular file.
        if (_targetHandle == null || Snapshot.TargetKind != ResolvedEntryKind.RegularFile)
        {
            throw new InvalidOperationException("The lease does not reference a readable regular file.");
        }

        return RealPathPlatform.ReadAllBytesAsync(_targetHandle, cancellationToken);
    }

    public Task WriteAllTextAsync(
        string content,
        Encoding encoding,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // Unlike reads, there is no kind or null check here; a null target handle is passed on
        // together with the parent handle and the missing segments.
        return RealPathPlatform.WriteAllTextAsync(
            _targetHandle,
            _parentHandle,
            Snapshot.ResolvedPath,
            _missingSegments,
            content,
            encoding,
            cancellationToken);
    }

    public IReadOnlyList<string> ListDirectory()
    {
        ThrowIfDisposed();
        if (_targetHandle == null || Snapshot.TargetKind != ResolvedEntryKind.Directory)
        {
            throw new InvalidOperationException("The lease does not reference a directory.");
        }

        return RealPathPlatform.ListDirectory(_targetHandle, Snapshot.ResolvedPath);
    }

    public bool RevalidateIdentity()
    {
        ThrowIfDisposed();
        // The target handle's identity is used when present, otherwise the parent's; with neither,
        // or on any mismatch, the lease is reported as no longer valid.
        var handle = _targetHandle ?? _parentHandle;
        if (handle == null ||
            !string.Equals(
                RealPathPlatform.GetIdentityFingerprint(handle),
                _identityFingerprint,
                StringComparison.Ordinal))
        {
            return false;
        }

        // On Windows with CreateOrReplaceFile intent, a matching handle identity alone is accepted
        // and the path is not resolved again.
        if (OperatingSystem.IsWindows() &&
            Snapshot.Intent == PathOperationIntent.CreateOrReplaceFile)
        {
            return true;
        }

        // Otherwise the locator path is resolved again with the same roots and intent, and the
        // lease stays valid only if that succeeds with an ordinally equal fingerprint and resolved
        // path; the using disposes the new result's lease.
        using var replacement = RealPathResolver.ResolveConstrained(
            Snapshot.LocatorPath,
            _roots,
            Snapshot.Intent);
        return replacement.Success &&
               replacement.Snapshot != null &&
               string.Equals(
                   replacement.Snapshot.Fingerprint,
                   Snapshot.Fingerprint,
                   StringComparison.Ordinal) &&
               string.Equals(
                   replacement.Snapshot.ResolvedPath,
                   Snapshot.ResolvedPath,
                   StringComparison.Ordinal);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Compares by reference so a handle shared between the target, the parent and the held
        // list is closed once. For example, if the target handle also appears in the held list,
        // Add returns false there and it is skipped.
        var disposed = new HashSet<SafeFileHandle>(ReferenceEqualityComparer.Instance);
        if (_targetHandle != null && disposed.Add(_targetHandle))
        {
            _targetHandle.Dispose();
        }

        if (_parentHandle != null && disposed.Add(_parentHandle))
        {
            _parentHandle.Dispose();
        }

        foreach (var handle in _heldHandles)
        {
            if (disposed.Add(handle))
            {
                handle.Dispose();
            }
        }
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed != 0, this);
}

/// <summary>
/// ReparseTag defaults to 0, so callers that have no tag can leave it out.
/// </summary>
internal sealed record PlatformEntryInfo(
    ResolvedEntryKind Kind,
    string Identity,
    string DeviceIdentity,
    ulong LinkCount,
    uint ReparseTag = 0);

internal sealed record LinkTargetInfo(string Target, bool IsAbsolute);
