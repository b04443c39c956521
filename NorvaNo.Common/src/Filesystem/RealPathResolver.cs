/*
 * Resolves a requested path to its real location by opening it one component at a time through
 * handles, expanding links explicitly and keeping the result inside an approved root. ResolveCore
 * normalizes the path and walks every configured root. It picks the longest root that contains the
 * path and walks the rest from a duplicate of that root's handle, with WalkComponents doing the
 * per-component work. Complete then re-walks the result to build a fingerprinted snapshot and can
 * hand the held handles to a lease. WalkState owns every opened handle until Dispose or the Detach
 * methods. Failures travel as ResolutionException and are turned into PathResolutionFailure codes
 * with fixed messages at the end of ResolveCore.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace NorvaNo.Common.Filesystem;

/// <summary>
/// Holds no state between calls: every resolution opens its own handles and either closes them or
/// moves them into a lease before returning.
/// </summary>
public static class RealPathResolver
{
    /// <summary>
    /// Cap on symbolic links followed within one WalkComponents call; the 41st link throws LinkLoop
    /// even when no link repeats.
    /// </summary>
    private const int MaxLinkTransitions = 40;
    /// <summary>
    /// Bounds both the number of components taken from the queue and the queue length itself, since
    /// each link expansion pushes more components and could otherwise grow the work without end.
    /// </summary>
    private const int MaxWalkComponents = 4096;

    /// <summary>
    /// Wraps each plain root string in a PathRootConstraint before resolving. A null roots list is
    /// treated as empty, which fails with NoRoots for every intent except DirectoryRoot and
    /// WorkspaceConfiguration.
    /// </summary>
    public static PathResolutionResult Resolve(
        string path,
        IReadOnlyList<string> roots,
        PathOperationIntent intent,
        bool acquireLease = true)
    {
        var constrained = (roots ?? Array.Empty<string>())
            .Select(static root => new PathRootConstraint(root))
            .ToArray();
        return ResolveCore(path, constrained, intent, acquireLease);
    }

    /// <summary>
    /// Same as Resolve, but the constraints can carry an expected fingerprint that ResolveCore
    /// compares against each root's current snapshot.
    /// </summary>
    public static PathResolutionResult ResolveConstrained(
        string path,
        IReadOnlyList<PathRootConstraint> roots,
        PathOperationIntent intent,
        bool acquireLease = true)
        => ResolveCore(path, roots ?? Array.Empty<PathRootConstraint>(), intent, acquireLease);

    /// <summary>
    /// Returns a result instead of throwing for every exception type caught at the end; any other
    /// exception propagates to the caller. The order of work is: normalize the request, resolve and
    /// verify the roots, choose the matching root, walk from it, then snapshot and optionally
    /// lease.
    /// </summary>
    private static PathResolutionResult ResolveCore(
        string path,
        IReadOnlyList<PathRootConstraint> roots,
        PathOperationIntent intent,
        bool acquireLease)
    {
        // A workspace root being configured is resolved as a root itself.
        if (intent == PathOperationIntent.WorkspaceConfiguration)
        {
            // From here on, configuring a workspace root behaves exactly like DirectoryRoot: no
            // roots are needed and the path must be absolute.
            intent = PathOperationIntent.DirectoryRoot;
        }

        try
        {
            // Only root-level intents may run with an empty root list; every other intent needs at
            // least one root to bound the walk.
            if (intent != PathOperationIntent.DirectoryRoot && roots.Count == 0)
            {
                return Failure(PathResolutionFailure.NoRoots, "No approved filesystem roots are configured.");
            }

            // This flag is passed as NormalizeLocator's allowPhysicalVolumeAlias argument. A
            // volume GUID path is therefore accepted for the request only when the intent is not
            // root-level and roots exist.
            var canResolveRelativeToRoots = intent != PathOperationIntent.DirectoryRoot
                && roots.Count > 0;
            var locator = NormalizeLocator(
                path,
                roots.Select(static root => root.Path).ToArray(),
                intent,
                canResolveRelativeToRoots);
            // Remembered so that a volume GUID path matching no root is refused at the end instead
            // of being walked as an ordinary outside path.
            var isWindowsVolumeAlias = OperatingSystem.IsWindows()
                && IsWindowsVolumeGuidPath(locator);

            if (intent == PathOperationIntent.DirectoryRoot)
            {
                // A root-level request is walked from the filesystem root with no boundary, and
                // its own resolved path serves as the snapshot's root.
                using var direct = WalkAbsolute(locator, intent);
                ValidateTargetKind(direct, intent);
                return Complete(locator, direct, direct.ResolvedPath, roots, intent, acquireLease);
            }

            // Each entry owns the handles of its root walk. The finally block below disposes them
            // after the result is built, because only the matched walk's handles are ever detached
            // into a lease.
            var resolvedRoots = new List<ResolvedRoot>(roots.Count);
            try
            {
                foreach (var configuredRoot in roots)
                {
                    // Configured roots are normalized as DirectoryRoot with no roots, so each must
                    // be absolute, and volume GUID aliases are refused for them.
                    var normalizedRoot = NormalizeLocator(
                        configuredRoot.Path,
                        Array.Empty<string>(),
                        PathOperationIntent.DirectoryRoot,
                        allowPhysicalVolumeAlias: false);
                    var walk = WalkAbsolute(normalizedRoot, PathOperationIntent.DirectoryRoot);
                    // Ownership flag: it turns true only once resolvedRoots holds the walk. An
                    // exception or the early fingerprint return before that point disposes the
                    // walk in the finally block.
                    var retainWalk = false;
                    try
                    {
                        ValidateTargetKind(walk, PathOperationIntent.DirectoryRoot);
                        var snapshot = CreateSnapshot(
                            normalizedRoot,
                            walk,
                            walk.ResolvedPath,
                            PathOperationIntent.DirectoryRoot);
                        var expectedFingerprint = configuredRoot.ExpectedFingerprint;
                        // A root whose fingerprint no longer matches fails the whole resolution
                        // rather than being skipped. FixedTimeEquals also returns false when the
                        // two byte arrays differ in length.
                        if (expectedFingerprint is not null
                            && !CryptographicOperations.FixedTimeEquals(
                                System.Text.Encoding.ASCII.GetBytes(snapshot.Fingerprint),
                                System.Text.Encoding.ASCII.GetBytes(expectedFingerprint)))
                        {
                            return Failure(
                                PathResolutionFailure.ChangedDuringResolution,
                                "An approved filesystem root changed identity.");
                        }
                        resolvedRoots.Add(
                            new ResolvedRoot(normalizedRoot, snapshot.Fingerprint, walk));
                        retainWalk = true;
                    }
                    finally
                    {
                        if (!retainWalk)
                        {
                            walk.Dispose();
                        }
                    }
                }

                // The longest matching alias wins, and ties are broken ordinally by resolved path
                // and then fingerprint, so the choice does not depend on configuration order.
                // Example: with roots /srv and /srv/data, the locator /srv/data/x matches both,
                // and /srv/data wins with boundary length 9 against 4, leaving relative path "x".
                var match = resolvedRoots
                    .Select(root => MatchRoot(root, locator))
                    .OfType<ResolvedRootMatch>()
                    .OrderByDescending(match => match.BoundaryLength)
                    .ThenBy(match => match.Root.Walk.ResolvedPath, StringComparer.Ordinal)
                    .ThenBy(match => match.Root.Fingerprint, StringComparer.Ordinal)
                    .FirstOrDefault();
                if (match is null)
                {
                    if (isWindowsVolumeAlias)
                    {
                        return Failure(
                            PathResolutionFailure.UnsupportedPathType,
                            "An unbound Windows device path is unsupported.");
                    }
                    // A path outside every root is still walked and kind-checked, so the caller
                    // gets a snapshot without a root or lease alongside OutsideAllowedRoot. A walk
                    // error here returns that error's own failure instead.
                    using var outside = WalkAbsolute(locator, intent);
                    ValidateTargetKind(outside, intent);
                    var snapshot = CreateSnapshot(locator, outside, null, intent);
                    return new PathResolutionResult(
                        PathResolutionFailure.OutsideAllowedRoot,
                        "The requested path is outside the approved filesystem roots.",
                        snapshot,
                        lease: null);
                }
                // The remainder is walked from a duplicate of the root's already-open handle, so
                // directories above the root are not looked up by name again.
                var matchedWalk = WalkFromRoot(match.Root, match.RelativePath, intent);
                try
                {
                    ValidateTargetKind(matchedWalk, intent);
                    return Complete(locator, matchedWalk, match.Root.Walk.ResolvedPath, roots, intent, acquireLease);
                }
                finally
                {
                    // After Complete has detached handles into a lease, this disposes nothing
                    // further. When no lease was requested, it closes every handle from the
                    // matched walk.
                    matchedWalk?.Dispose();
                }
            }
            finally
            {
                // Runs on success, early return and exception alike, so no root handle outlives
                // the call.
                foreach (var retained in resolvedRoots)
                {
                    retained.Dispose();
                }
            }
        }
        catch (ResolutionException exception)
        {
            // The catches that follow map platform exceptions to fixed messages, and their order
            // matters. Filtered Win32Exception cases come before the unfiltered one,
            // PlatformNotSupportedException comes before its base NotSupportedException, and
            // PathTooLongException comes before its base IOException.
            return Failure(exception.Failure, exception.SafeMessage);
        }
        catch (UnauthorizedAccessException) { return Failure(PathResolutionFailure.AccessDenied, "Filesystem resolution was denied."); }
        catch (System.Security.SecurityException) { return Failure(PathResolutionFailure.AccessDenied, "Filesystem resolution was denied."); }
        catch (EntryPointNotFoundException) { return Failure(PathResolutionFailure.UnsupportedPathType, "Secure filesystem primitives are unavailable."); }
        catch (DllNotFoundException) { return Failure(PathResolutionFailure.UnsupportedPathType, "Secure filesystem primitives are unavailable."); }
        catch (System.ComponentModel.Win32Exception exception) when (IsAccessDenied(exception.NativeErrorCode))
        { return Failure(PathResolutionFailure.AccessDenied, "Filesystem resolution was denied."); }
        catch (System.ComponentModel.Win32Exception exception) when (IsLoop(exception.NativeErrorCode))
        { return Failure(PathResolutionFailure.LinkLoop, "A filesystem link is looping."); }
        catch (System.ComponentModel.Win32Exception)
        { return Failure(PathResolutionFailure.Indeterminate, "Filesystem resolution could not be proven safe."); }
        catch (ArgumentException) { return Failure(PathResolutionFailure.InvalidPath, "The requested path is invalid."); }
        catch (PlatformNotSupportedException)
        { return Failure(PathResolutionFailure.UnsupportedPathType, "Secure filesystem resolution is unsupported."); }
        catch (NotSupportedException)
        { return Failure(PathResolutionFailure.UnsupportedPathType, "The requested path type is unsupported."); }
        catch (PathTooLongException) { return Failure(PathResolutionFailure.InvalidPath, "The requested path is invalid."); }
        catch (IOException)
        { return Failure(PathResolutionFailure.Indeterminate, "Filesystem resolution could not be proven safe."); }
    }

    /// <summary>
    /// Builds the snapshot first; without a lease request only the snapshot is returned and the
    /// caller's disposal of the walk closes its handles. With a lease request, ownership of every
    /// held handle moves from the walk into ResolvedPathLease.
    /// </summary>
    private static PathResolutionResult Complete(
        string locator,
        WalkState walk,
        string resolvedRoot,
        IReadOnlyList<PathRootConstraint> roots,
        PathOperationIntent intent,
        bool acquireLease)
    {
        var snapshot = CreateSnapshot(locator, walk, resolvedRoot, intent);
        if (!acquireLease)
        {
            return new PathResolutionResult(PathResolutionFailure.None, string.Empty, snapshot, lease: null);
        }

        // Uses the target handle, or the parent directory when the target is a missing file to be
        // created. A walk with neither handle fails as Indeterminate.
        var identity = RealPathPlatform.GetIdentityFingerprint(
            walk.OperationIdentityHandle
            ?? throw new ResolutionException(
                PathResolutionFailure.Indeterminate,
                "Filesystem resolution did not establish an operation handle."));
        // Copied to arrays so that later changes to the caller's root list or the walk's state
        // cannot change what the lease holds.
        var boundRoots = roots.ToArray();
        var missingSegments = walk.MissingSegments?.ToArray();
        // After these three calls the walk's Dispose has nothing left to close, so the handles are
        // released only by the lease or by the catch below.
        var retainedHandles = walk.DetachHandles();
        var target = walk.DetachTargetHandle();
        var parent = walk.DetachParentHandle();
        try
        {
            var lease = new ResolvedPathLease(
                snapshot,
                retainedHandles,
                target,
                parent,
                missingSegments,
                boundRoots,
                identity);
            return new PathResolutionResult(PathResolutionFailure.None, string.Empty, snapshot, lease);
        }
        catch
        {
            // The target and parent may also appear in the retained list, so the
            // reference-equality set in DisposeDetachedHandles keeps any handle from being
            // disposed twice.
            DisposeDetachedHandles(retainedHandles, target, parent);
            throw;
        }
    }

    /// <summary>
    /// Confirms the first walk by walking its resolved path again from the filesystem root. Any
    /// difference in path, existence, kind, target identity or ancestor identity throws
    /// ChangedDuringResolution. The nearest existing ancestor is then re-walked as a directory, and
    /// both walks are hashed into uppercase hexadecimal SHA-256 fingerprints.
    /// </summary>
    private static PathResolutionSnapshot CreateSnapshot(
        string locator,
        WalkState walk,
        string? resolvedRoot,
        PathOperationIntent intent)
    {
        // Links were already expanded into the resolved path, so a link or entry swapped in
        // between the two walks shows up as a changed path or identity.
        using var finalWalk = WalkAbsolute(walk.ResolvedPath, intent);
        ValidateTargetKind(finalWalk, intent);
        if (!string.Equals(finalWalk.ResolvedPath, walk.ResolvedPath, StringComparison.Ordinal)
            || finalWalk.TargetExists != walk.TargetExists
            || finalWalk.TargetKind != walk.TargetKind
            || !string.Equals(finalWalk.TargetIdentity, walk.TargetIdentity, StringComparison.Ordinal)
            || !string.Equals(finalWalk.NearestExistingAncestorIdentity, walk.NearestExistingAncestorIdentity, StringComparison.Ordinal))
        {
            throw new ResolutionException(
                PathResolutionFailure.ChangedDuringResolution,
                "The filesystem target changed during resolution.");
        }
        // Built from the confirming walk's identity list, which records every handle held during
        // that walk in order. A change to any directory on the route therefore changes the
        // fingerprint.
        var material = FingerprintMaterial(
            intent,
            finalWalk.ResolvedPath,
            finalWalk.IdentityFingerprints);
        using var ancestorWalk = WalkAbsolute(
            walk.NearestExistingAncestor,
            PathOperationIntent.DirectoryRoot);
        if (!string.Equals(
            ancestorWalk.TargetIdentity,
            walk.NearestExistingAncestorIdentity,
            StringComparison.Ordinal))
        {
            throw new ResolutionException(
                PathResolutionFailure.ChangedDuringResolution,
                "A filesystem ancestor changed during resolution.");
        }
        var ancestorMaterial = FingerprintMaterial(
            PathOperationIntent.DirectoryRoot,
            ancestorWalk.ResolvedPath,
            ancestorWalk.IdentityFingerprints);
        var ancestorFingerprint = Convert.ToHexString(
            SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(ancestorMaterial)));
        return new PathResolutionSnapshot(
            locator,
            walk.ResolvedPath,
            resolvedRoot,
            walk.NearestExistingAncestor,
            ancestorFingerprint,
            Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(material))),
            walk.TargetExists,
            walk.TargetKind,
            intent);
    }

    /// <summary>
    /// Writes each value as its UTF-8 byte count, a colon, then the value, so value boundaries stay
    /// unambiguous even when values contain colons. Example: intent DirectoryRoot, path /srv and
    /// identity a:b give "13:DirectoryRoot4:/srv3:a:b".
    /// </summary>
    private static string FingerprintMaterial(
        PathOperationIntent intent,
        string resolvedPath,
        IEnumerable<string> identities)
    {
        var values = new[] { intent.ToString(), resolvedPath }.Concat(identities);
        var builder = new System.Text.StringBuilder();
        foreach (var value in values)
        {
            builder.Append(System.Text.Encoding.UTF8.GetByteCount(value))
                .Append(':')
                .Append(value);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Walks without a boundary, so absolute links may lead anywhere and ".." at the filesystem
    /// root is ignored. The caller owns the returned state and must dispose it.
    /// </summary>
    private static WalkState WalkAbsolute(string locator, PathOperationIntent intent)
    {
        var root = Path.GetPathRoot(locator) ?? throw new ResolutionException(
            PathResolutionFailure.InvalidPath,
            "The requested path is invalid.");
        // The walk's first handle; from here on every component is opened relative to an
        // already-open directory handle.
        var rootHandle = RealPathPlatform.OpenFileSystemRoot(root);
        WalkState? state = null;
        try
        {
            var rootInfo = RealPathPlatform.Inspect(rootHandle);
            if (rootInfo.Kind != ResolvedEntryKind.Directory)
            {
                throw new ResolutionException(
                    PathResolutionFailure.TypeMismatch,
                    "A filesystem root is unavailable.");
            }
            state = WalkState.Create(
                rootHandle,
                CanonicalHandlePath(rootHandle, root),
                rootInfo);
            // Drops the root prefix, then queues the remaining names as not coming from a link.
            var pending = SplitComponents(locator[root.Length..], fromLink: false);
            WalkComponents(state, pending, intent, boundary: null);
            UpgradeRootOperationHandleWhenNeeded(state, intent);
            return state;
        }
        catch
        {
            // Before Create succeeds, the root handle belongs to no state and is closed directly.
            // Afterwards, disposing the state closes it along with everything opened since.
            if (state is null)
            {
                rootHandle.Dispose();
            }
            else
            {
                state.Dispose();
            }
            throw;
        }
    }

    /// <summary>
    /// Starts from a duplicate of the root walk's target handle, so the root walk keeps its own
    /// handle, and checks that the duplicate still has the root's identity. A second duplicate,
    /// kept as the boundary's authority, lets absolute links restart at the root. That second
    /// handle is held by the state, so disposal releases it too.
    /// </summary>
    private static WalkState WalkFromRoot(
        ResolvedRoot root,
        string relativePath,
        PathOperationIntent intent)
    {
        var rootHandle = RealPathPlatform.Duplicate(
            root.Walk.TargetHandle ?? throw new ResolutionException(
                PathResolutionFailure.Indeterminate,
                "The approved filesystem root has no stable handle."));
        WalkState? state = null;
        try
        {
            var rootInfo = RealPathPlatform.Inspect(rootHandle);
            if (!string.Equals(rootInfo.Identity, root.Walk.TargetIdentity, StringComparison.Ordinal))
            {
                throw new ResolutionException(
                    PathResolutionFailure.ChangedDuringResolution,
                    "An approved filesystem root changed identity.");
            }
            // The base path is the root's resolved path, not its configured spelling, so all later
            // path strings are built on the real location.
            state = WalkState.Create(rootHandle, root.Walk.ResolvedPath, rootInfo);
            var authorityHandle = RealPathPlatform.Duplicate(rootHandle);
            state.AddHeld(authorityHandle, rootInfo);
            var boundary = new WalkBoundary(
                authorityHandle,
                root.Locator,
                root.Walk.ResolvedPath,
                rootInfo.Identity,
                rootInfo.DeviceIdentity);
            WalkComponents(state, SplitComponents(relativePath, false), intent, boundary);
            UpgradeRootOperationHandleWhenNeeded(state, intent);
            return state;
        }
        catch
        {
            if (state is null)
            {
                rootHandle.Dispose();
            }
            else
            {
                state.Dispose();
            }
            throw;
        }
    }

    /// <summary>
    /// Processes a queue of names: each name is opened without following links relative to the
    /// current directory handle. Links are expanded by putting their target's names at the front of
    /// the queue, and ".." pops the directory stack. The loop ends when the queue is empty or, for
    /// file creation, at the first missing name.
    /// </summary>
    private static void WalkComponents(
        WalkState state,
        LinkedList<PendingComponent> pending,
        PathOperationIntent intent,
        WalkBoundary? boundary)
    {
        // Link identities seen in this walk; meeting the same link a second time is treated as a
        // loop even below the transition cap.
        var linkIdentities = new HashSet<string>(StringComparer.Ordinal);
        var linkTransitions = 0;
        var walkComponents = 0;
        while (pending.First is not null)
        {
            if (++walkComponents > MaxWalkComponents || pending.Count > MaxWalkComponents)
            {
                throw new ResolutionException(
                    PathResolutionFailure.LinkLoop,
                    "The filesystem path requires too many resolution steps.");
            }
            var current = pending.First.Value;
            pending.RemoveFirst();

            // "." leaves the current directory unchanged.
            if (current.Name is "" or ".")
            {
                continue;
            }
            if (current.Name == "..")
            {
                // ".." never reopens a parent by name; it pops the directory stack. Under a
                // boundary, popping the base frame throws, so neither the request nor a link can
                // climb above the root. Example: root /srv/data and a relative link target ../etc
                // fail here. Without a boundary, ".." at the base is ignored.
                if (!state.TryPopDirectory() && boundary is not null)
                {
                    throw new ResolutionException(
                        PathResolutionFailure.ChangedDuringResolution,
                        "A filesystem link crosses an approved boundary.");
                }
                continue;
            }

            SafeFileHandle opened;
            try
            {
                // On Windows the final component of a create request is opened with the exclusive
                // no-follow variant; every other open is the plain no-follow open.
                opened = OperatingSystem.IsWindows()
                    && intent == PathOperationIntent.CreateOrReplaceFile
                    && pending.Count == 0
                        ? RealPathPlatform.OpenChildNoFollowExclusive(state.CurrentDirectory, current.Name)
                        : RealPathPlatform.OpenChildNoFollow(state.CurrentDirectory, current.Name);
            }
            catch (System.ComponentModel.Win32Exception exception) when (IsMissing(exception.NativeErrorCode))
            {
                // A missing name that came from a link's target is always a broken link, even for
                // create.
                if (current.FromLink)
                {
                    throw new ResolutionException(
                        PathResolutionFailure.BrokenLink,
                        "A filesystem link is broken.");
                }
                // Creation may stop at a missing name only when no later name comes from a link
                // and none is "." or "..". The recorded suffix is then made of plain names alone.
                if (intent != PathOperationIntent.CreateOrReplaceFile
                    || pending.Any(item => item.FromLink || item.Name is ".." or "."))
                {
                    throw new ResolutionException(
                        PathResolutionFailure.MissingTarget,
                        "A required filesystem target does not exist.");
                }
                // Example: creating /srv/data/new/file.txt where "new" is missing records ["new",
                // "file.txt"], and the resolved path becomes /srv/data/new/file.txt with
                // TargetExists false.
                var segments = new List<string> { current.Name };
                segments.AddRange(pending.Select(static item => item.Name));
                state.SetMissing(segments);
                return;
            }

            PlatformEntryInfo info;
            try
            {
                info = RealPathPlatform.Inspect(opened);
            }
            catch
            {
                opened.Dispose();
                throw;
            }
            // Held before any kind check, so each rejection below still closes the handle when the
            // state is disposed. Holding it also appends its identity to the fingerprint list.
            state.AddHeld(opened, info);
            if (info.Kind == ResolvedEntryKind.Other)
            {
                throw new ResolutionException(
                    PathResolutionFailure.UnsupportedPathType,
                    "The path contains an unsupported filesystem object.");
            }

            if (info.Kind == ResolvedEntryKind.SymbolicLink)
            {
                linkTransitions++;
                if (linkTransitions > MaxLinkTransitions || !linkIdentities.Add(info.Identity))
                {
                    throw new ResolutionException(
                        PathResolutionFailure.LinkLoop,
                        "A filesystem link is looping.");
                }
                // The link is read through its open handle, with the parent handle, name and
                // reparse tag from Inspect also supplied.
                var link = RealPathPlatform.ReadLink(
                    opened,
                    state.CurrentDirectory,
                    current.Name,
                    info.ReparseTag);
                ValidateLinkTarget(link.Target);
                if (string.IsNullOrEmpty(link.Target))
                {
                    throw new ResolutionException(
                        PathResolutionFailure.BrokenLink,
                        "A filesystem link is broken.");
                }

                // The link itself is never pushed as a directory, so names from a relative target
                // resolve against the link's parent, and their ".." pops from there.
                if (link.IsAbsolute)
                {
                    ResetForAbsoluteLink(state, pending, link.Target, boundary);
                }
                else
                {
                    Prepend(pending, SplitComponents(link.Target, fromLink: true));
                }
                continue;
            }
            // Under a boundary, every non-link entry must be on the same device as the root, which
            // stops the walk from entering another mounted filesystem.
            if (boundary is not null
                && !string.Equals(
                    info.DeviceIdentity,
                    boundary.DeviceIdentity,
                    StringComparison.Ordinal))
            {
                throw new ResolutionException(
                    PathResolutionFailure.ChangedDuringResolution,
                    "The path crosses an unapproved filesystem boundary.");
            }

            // Any component that still has names after it must be a directory, and it becomes the
            // new current directory.
            if (pending.Count > 0)
            {
                if (info.Kind != ResolvedEntryKind.Directory)
                {
                    throw new ResolutionException(
                        PathResolutionFailure.TypeMismatch,
                        "An intermediate path component is not a directory.");
                }
                state.PushDirectory(opened, current.Name);
                continue;
            }
            // A regular file with more than one hard link is refused for reading and creating.
            if (info.Kind == ResolvedEntryKind.RegularFile
                && intent is PathOperationIntent.ExistingFileRead or PathOperationIntent.CreateOrReplaceFile
                && info.LinkCount > 1)
            {
                throw new ResolutionException(
                    PathResolutionFailure.UnsupportedPathType,
                    "Multiply linked file targets are unsupported.");
            }

            var targetIsDirectory = info.Kind == ResolvedEntryKind.Directory;
            // Reading, listing and creating get a separate handle opened for the operation, while
            // other intents keep the no-follow handle. On Windows, create keeps the exclusive
            // handle already opened above.
            var wantsOperationHandle = intent is PathOperationIntent.ExistingFileRead
                or PathOperationIntent.ExistingDirectoryList
                or PathOperationIntent.CreateOrReplaceFile;
            var targetIsExclusiveReplacement = OperatingSystem.IsWindows()
                && intent == PathOperationIntent.CreateOrReplaceFile;
            var operation = wantsOperationHandle
                && !targetIsExclusiveReplacement
                ? RealPathPlatform.OpenChildForOperation(
                    state.CurrentDirectory,
                    current.Name,
                    intent,
                    targetIsDirectory)
                : opened;
            // The operation handle is opened by name a second time, so its identity, kind and link
            // count are compared with the no-follow handle to catch a swap between the two opens.
            // Only then is the no-follow handle released; its identity stays in the fingerprint
            // list.
            if (!ReferenceEquals(operation, opened))
            {
                PlatformEntryInfo operationInfo;
                try
                {
                    operationInfo = RealPathPlatform.Inspect(operation);
                }
                catch
                {
                    operation.Dispose();
                    throw;
                }
                state.AddHeld(operation, operationInfo);
                if (!string.Equals(
                        operationInfo.Identity,
                        info.Identity,
                        StringComparison.Ordinal)
                    || operationInfo.Kind != info.Kind
                    || (operationInfo.Kind == ResolvedEntryKind.RegularFile
                        && intent is PathOperationIntent.ExistingFileRead or PathOperationIntent.CreateOrReplaceFile
                        && operationInfo.LinkCount > 1))
                {
                    throw new ResolutionException(
                        PathResolutionFailure.ChangedDuringResolution,
                        "The filesystem target changed during resolution.");
                }
                state.ReleaseHeld(opened);
            }
            state.SetTarget(
                operation,
                info,
                current.Name);
        }
    }

    /// <summary>
    /// Applies only to listing, and only when the walk ended on a directory without a final named
    /// component, for example the root itself or a path ending in "..". In that case the current
    /// directory is opened again for listing and must keep the same identity.
    /// </summary>
    private static void UpgradeRootOperationHandleWhenNeeded(
        WalkState state,
        PathOperationIntent intent)
    {
        if (intent != PathOperationIntent.ExistingDirectoryList
            || state.TargetKind != ResolvedEntryKind.Directory
            || state.HasOperationTarget)
        {
            return;
        }

        var self = RealPathPlatform.OpenDirectorySelfForList(state.CurrentDirectory);
        PlatformEntryInfo info;
        try
        {
            info = RealPathPlatform.Inspect(self);
        }
        catch
        {
            self.Dispose();
            throw;
        }
        if (!string.Equals(info.Identity, state.TargetIdentity, StringComparison.Ordinal)
            || info.Kind != ResolvedEntryKind.Directory)
        {
            self.Dispose();
            throw new ResolutionException(
                PathResolutionFailure.ChangedDuringResolution,
                "The filesystem target changed during resolution.");
        }
        // The new handle becomes the target and is held by the state, so lease transfer or
        // disposal covers it.
        state.ReplaceTargetOperation(self, info);
    }

    /// <summary>
    /// Restarts the directory stack for an absolute link target and queues the target's remaining
    /// names. Handles from before the restart stay held until the state is disposed.
    /// </summary>
    private static void ResetForAbsoluteLink(
        WalkState state,
        LinkedList<PendingComponent> pending,
        string absoluteTarget,
        WalkBoundary? boundary)
    {
        // On Windows, absolute targets go through the same device-path and alias checks as
        // requests, with volume GUID aliases refused. Targets starting with the volume GUID prefix
        // skip these checks.
        if (OperatingSystem.IsWindows()
            && !absoluteTarget.StartsWith(@"\\?\Volume{", StringComparison.OrdinalIgnoreCase))
        {
            RejectUnsafeWindowsPath(absoluteTarget, allowPhysicalVolumeAlias: false);
        }
        // Under a boundary, the target must lie at or under the root's resolved path or its
        // configured path. The ordinal prefix is tried first, then a case-variant prefix confirmed
        // by directory identity. Example: root /srv/data and link target /srv/data/lib/x continue
        // with "lib/x" from the root.
        if (boundary is not null)
        {
            var normalizedTarget = Path.GetFullPath(absoluteTarget);
            var descriptorRelative = GetOrdinalRelative(boundary.ResolvedPath, normalizedTarget)
                ?? GetOrdinalRelative(boundary.LocatorPath, normalizedTarget);
            if (descriptorRelative is null)
            {
                descriptorRelative = GetCaseVariantRelativeByIdentity(boundary, normalizedTarget);
            }
            if (descriptorRelative is null)
            {
                throw new ResolutionException(
                    PathResolutionFailure.ChangedDuringResolution,
                    "A filesystem link crosses an approved boundary.");
            }
            // A fresh duplicate of the boundary handle becomes the new base, and it must still
            // carry the root's identity.
            var duplicate = RealPathPlatform.Duplicate(boundary.Handle);
            PlatformEntryInfo info;
            try
            {
                info = RealPathPlatform.Inspect(duplicate);
            }
            catch
            {
                duplicate.Dispose();
                throw;
            }
            if (!string.Equals(info.Identity, boundary.Identity, StringComparison.Ordinal))
            {
                duplicate.Dispose();
                throw new ResolutionException(
                    PathResolutionFailure.ChangedDuringResolution,
                    "An approved filesystem root changed identity.");
            }
            state.ResetDirectory(duplicate, boundary.ResolvedPath, info);
            Prepend(pending, SplitComponents(descriptorRelative, fromLink: true));
            return;
        }

        // With no boundary, the walk continues from the filesystem root of the link's target.
        var normalized = Path.GetFullPath(absoluteTarget);
        var root = Path.GetPathRoot(normalized) ?? throw new ResolutionException(
            PathResolutionFailure.BrokenLink,
            "A filesystem link is broken.");
        var rootHandle = RealPathPlatform.OpenFileSystemRoot(root);
        PlatformEntryInfo rootInfo;
        try
        {
            rootInfo = RealPathPlatform.Inspect(rootHandle);
            if (rootInfo.Kind != ResolvedEntryKind.Directory)
            {
                throw new ResolutionException(
                    PathResolutionFailure.BrokenLink,
                    "A filesystem link is broken.");
            }
        }
        catch
        {
            rootHandle.Dispose();
            throw;
        }
        state.ResetDirectory(
            rootHandle,
            CanonicalHandlePath(rootHandle, root),
            rootInfo);
        Prepend(pending, SplitComponents(normalized[root.Length..], fromLink: true));
    }

    /// <summary>
    /// Splits on both separator characters and drops empty parts while keeping "." and "..".
    /// Example: "a//b/../c/" gives [a, b, .., c].
    /// </summary>
    private static LinkedList<PendingComponent> SplitComponents(string path, bool fromLink)
    {
        var values = path.Split(
            new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
            StringSplitOptions.RemoveEmptyEntries);
        var result = new LinkedList<PendingComponent>();
        foreach (var value in values)
        {
            result.AddLast(new PendingComponent(value, fromLink));
        }
        return result;
    }

    /// <summary>
    /// Adds the prefix from its last node to its first at the head, so the prefix keeps its order.
    /// Example: destination [c] with prefix [a, b] becomes [a, b, c].
    /// </summary>
    private static void Prepend(LinkedList<PendingComponent> destination, LinkedList<PendingComponent> prefix)
    {
        for (var node = prefix.Last; node is not null; node = node.Previous)
        {
            destination.AddFirst(node.Value);
        }
    }

    /// <summary>
    /// Read needs an existing regular file, and list, working-directory and root intents need an
    /// existing directory. Create accepts a missing target or an existing regular file. Any other
    /// intent is not checked.
    /// </summary>
    private static void ValidateTargetKind(WalkState walk, PathOperationIntent intent)
    {
        switch (intent)
        {
            case PathOperationIntent.ExistingFileRead
                when !walk.TargetExists || walk.TargetKind != ResolvedEntryKind.RegularFile:
                throw new ResolutionException(
                    PathResolutionFailure.TypeMismatch,
                    "A regular file is required.");
            case PathOperationIntent.ExistingDirectoryList
                or PathOperationIntent.ExistingDirectoryCwd
                or PathOperationIntent.DirectoryRoot
                when !walk.TargetExists || walk.TargetKind != ResolvedEntryKind.Directory:
                throw new ResolutionException(
                    PathResolutionFailure.TypeMismatch,
                    "A directory is required.");
            case PathOperationIntent.CreateOrReplaceFile
                when walk.TargetExists && walk.TargetKind != ResolvedEntryKind.RegularFile:
                throw new ResolutionException(
                    PathResolutionFailure.TypeMismatch,
                    "A regular file target is required.");
        }
    }

    /// <summary>
    /// Checks run in this order: blank input, control characters, Windows aliases, separator
    /// unification, then the rooted-but-not-fully-qualified case. A relative path is allowed only
    /// for non-root intents with exactly one root. GetFullPath then collapses "." and ".." as text,
    /// before any root matching, so /srv/data/../etc is matched as /srv/etc.
    /// </summary>
    private static string NormalizeLocator(
        string path,
        IReadOnlyList<string> roots,
        PathOperationIntent intent,
        bool allowPhysicalVolumeAlias = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (path.Any(char.IsControl))
        {
            // NUL (0x00) must never appear in filesystem paths: it invalidates
            // the called native functions (CreateFileW treats it as path
            // termination on Windows; P/Invoke marshaling a .NET string
            // containing an interior NUL terminates it natively on all
            // platforms). Control characters are rejected here for all callers.
            throw new ResolutionException(
                PathResolutionFailure.InvalidPath,
                "The requested path is invalid.");
        }
        if (OperatingSystem.IsWindows())
        {
            RejectUnsafeWindowsPath(path, allowPhysicalVolumeAlias);
        }
        var normalized = path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        // Refuses paths that name a root without being complete, such as a drive-relative or
        // root-relative form on Windows.
        if (Path.IsPathRooted(normalized) && !Path.IsPathFullyQualified(normalized))
        {
            throw new ResolutionException(
                PathResolutionFailure.InvalidPath,
                "The requested path is not fully qualified.");
        }
        if (!Path.IsPathRooted(normalized))
        {
            if (intent == PathOperationIntent.DirectoryRoot || roots.Count != 1)
            {
                throw new ResolutionException(
                    PathResolutionFailure.InvalidPath,
                    "The requested path must be absolute.");
            }
            // Example: with the single root /srv/data, the path logs/a.txt becomes
            // /srv/data/logs/a.txt.
            normalized = Path.Combine(roots[0], normalized);
        }
        return Path.GetFullPath(normalized);
    }

    /// <summary>
    /// Refuses an empty target, any control character, and a target that is rooted but not fully
    /// qualified. Plain relative targets pass.
    /// </summary>
    private static void ValidateLinkTarget(string target)
    {
        if (string.IsNullOrEmpty(target)
            || target.Any(static character => character == '\0' || char.IsControl(character)))
        {
            throw new ResolutionException(
                PathResolutionFailure.UnsupportedPathType,
                "A filesystem link target is unsupported.");
        }
        if (Path.IsPathRooted(target) && !Path.IsPathFullyQualified(target))
        {
            throw new ResolutionException(
                PathResolutionFailure.UnsupportedPathType,
                "A filesystem link target is ambiguous.");
        }
    }

    /// <summary>
    /// Refuses device-style prefixes, any colon other than a leading drive designator, names ending
    /// in a space or dot, and reserved device stems. A volume GUID root passes the prefix check
    /// only when the caller allows it.
    /// </summary>
    private static void RejectUnsafeWindowsPath(
        string path,
        bool allowPhysicalVolumeAlias = false)
    {
        if ((path.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase)
                && (!allowPhysicalVolumeAlias || !IsWindowsVolumeGuidPath(path)))
            || path.StartsWith(@"\\.\", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(@"\??\", StringComparison.OrdinalIgnoreCase))
        {
            throw new ResolutionException(
                PathResolutionFailure.UnsupportedPathType,
                "Windows device paths are unsupported.");
        }

        // Permit a colon only as a leading drive designator.
        var driveDesignatorLength = path.Length >= 2
            && char.IsLetter(path[0])
            && path[1] == ':'
            ? 2
            : 0;
        // Example: C:\data\file.txt:hidden has a colon after the drive designator and is rejected.
        if (path.AsSpan(driveDesignatorLength).Contains(':'))
        {
            throw new ResolutionException(
                PathResolutionFailure.UnsupportedPathType,
                "Alternate data streams are unsupported.");
        }

        foreach (var segment in path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment is not ("." or ".."))
            {
                // Reject trailing space/dot: Windows name normalization strips
                // them ("tools." opens "tools"), so they are path aliases.
                if (segment.EndsWith(' ') || segment.EndsWith('.'))
                {
                    throw new ResolutionException(
                        PathResolutionFailure.UnsupportedPathType,
                        "Ambiguous path aliases are unsupported.");
                }
            }
            // The stem is the text before the first dot, so nul.txt and COM1.log are refused. COM0
            // passes because only digits 1 to 9 are matched.
            var stem = segment.Split('.')[0];
            if (stem.Equals("CON", StringComparison.OrdinalIgnoreCase)
                || stem.Equals("PRN", StringComparison.OrdinalIgnoreCase)
                || stem.Equals("AUX", StringComparison.OrdinalIgnoreCase)
                || stem.Equals("NUL", StringComparison.OrdinalIgnoreCase)
                || (stem.Length == 4
                    && (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                        || stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
                    && stem[3] is >= '1' and <= '9'))
            {
                throw new ResolutionException(
                    PathResolutionFailure.UnsupportedPathType,
                    "Windows device names are unsupported.");
            }
        }
    }

    /// <summary>
    /// Accepts the prefix followed by a 36-character GUID, a closing brace, and then either the end
    /// of the string or a separator; anything after that separator is not examined.
    /// </summary>
    private static bool IsWindowsVolumeGuidPath(string path)
    {
        const string prefix = @"\\?\Volume{";
        if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        var guidStart = prefix.Length;
        var guidEnd = guidStart + 36;
        // A volume GUID alias shall identify a root, not a descendant relative
        // to a different containing root. Bare and trailing-slash forms are
        // both root identities.
        var hasBrace = path.Length > guidEnd && path[guidEnd] == '}';
        return hasBrace
            && Guid.TryParse(path.AsSpan(guidStart, 36), out _)
            && (path.Length == guidEnd + 1
                || path[guidEnd + 1] is '/' or '\\');
    }

    /// <summary>
    /// Tries the root's configured spelling and its resolved path, first as an exact ordinal
    /// prefix. Failing that, it accepts a case-insensitive prefix ending at a separator, but only
    /// after walking that prefix confirms it is the same directory as the root. The longer matching
    /// alias is kept, and any walk error means no match.
    /// </summary>
    private static ResolvedRootMatch? MatchRoot(ResolvedRoot root, string locator)
    {
        ResolvedRootMatch? bestMatch = null;
        var aliases = new[] { root.Locator, root.Walk.ResolvedPath }
            .Distinct(StringComparer.Ordinal);
        foreach (var alias in aliases)
        {
            var relative = GetOrdinalRelative(alias, locator);
            if (relative is null
                && locator.Length >= alias.Length
                && locator.StartsWith(alias, StringComparison.OrdinalIgnoreCase)
                && (locator.Length == alias.Length
                    || locator[alias.Length] == Path.DirectorySeparatorChar))
            {
                try
                {
                    using var candidate = WalkAbsolute(
                        locator[..alias.Length],
                        PathOperationIntent.DirectoryRoot);
                    if (candidate.TargetKind == ResolvedEntryKind.Directory
                        && string.Equals(
                            candidate.TargetIdentity,
                            root.Walk.TargetIdentity,
                            StringComparison.Ordinal))
                    {
                        relative = locator.Length == alias.Length
                            ? string.Empty
                            : locator[(alias.Length + 1)..];
                    }
                }
                catch
                {
                    // This root does not contain the requested path.
                }
            }
            if (relative is not null
                && (bestMatch is null || alias.Length > bestMatch.BoundaryLength))
            {
                bestMatch = new ResolvedRootMatch(root, relative, alias.Length);
            }
        }
        return bestMatch;
    }

    /// <summary>
    /// BoundaryLength is the length of the alias that matched, used to rank roots by specificity.
    /// </summary>
    private sealed record ResolvedRootMatch(
        ResolvedRoot Root,
        string RelativePath,
        int BoundaryLength);

    /// <summary>
    /// Owns its root walk; disposing the match record's root closes that walk's handles.
    /// </summary>
    private sealed class ResolvedRoot(
        string locator,
        string fingerprint,
        WalkState walk) : IDisposable
    {
        public string Locator { get; } = locator;
        public string Fingerprint { get; } = fingerprint;
        public WalkState Walk { get; } = walk;
        public void Dispose() => Walk.Dispose();
    }

    /// <summary>
    /// Closes each handle once, even when the target or parent is also in the list.
    /// </summary>
    private static void DisposeDetachedHandles(
        IReadOnlyList<SafeFileHandle> handles,
        SafeFileHandle? target,
        SafeFileHandle? parent)
    {
        var disposed = new HashSet<SafeFileHandle>(ReferenceEqualityComparer.Instance);
        foreach (var handle in handles)
        {
            if (disposed.Add(handle))
            {
                handle.Dispose();
            }
        }
        if (target is not null && disposed.Add(target))
        {
            target.Dispose();
        }
        if (parent is not null && disposed.Add(parent))
        {
            parent.Dispose();
        }
    }

    /// <summary>
    /// Handles target paths that differ from the root only in letter case: the case-insensitive
    /// prefix counts only if walking it reaches the boundary's directory identity. Walk failures
    /// are ignored and the next alias is tried.
    /// </summary>
    private static string? GetCaseVariantRelativeByIdentity(
        WalkBoundary boundary,
        string target)
    {
        foreach (var alias in new[] { boundary.ResolvedPath, boundary.LocatorPath })
        {
            if (target.Length < alias.Length
                || !target.StartsWith(alias, StringComparison.OrdinalIgnoreCase)
                || (target.Length > alias.Length
                    && target[alias.Length] != Path.DirectorySeparatorChar))
            {
                continue;
            }

            try
            {
                using var candidate = WalkAbsolute(
                    target[..alias.Length],
                    PathOperationIntent.DirectoryRoot);
                if (string.Equals(
                    candidate.TargetIdentity,
                    boundary.Identity,
                    StringComparison.Ordinal))
                {
                    return target.Length == alias.Length
                        ? string.Empty
                        : target[(alias.Length + 1)..];
                }
            }
            catch
            {
            }
        }
        return null;
    }

    /// <summary>
    /// Requires a whole path component match. Example: root /srv/data/ is trimmed to /srv/data, so
    /// /srv/data/x/y gives "x/y", /srv/data gives an empty string, and /srv/database gives null
    /// because the prefix ends in a separator.
    /// </summary>
    private static string? GetOrdinalRelative(string root, string path)
    {
        var normalizedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var normalizedPath = Path.GetFullPath(path);
        if (string.Equals(normalizedRoot, normalizedPath, StringComparison.Ordinal))
        {
            return string.Empty;
        }

        var rootPrefix = Path.EndsInDirectorySeparator(normalizedRoot)
            ? normalizedRoot
            : $"{normalizedRoot}{Path.DirectorySeparatorChar}";
        return normalizedPath.StartsWith(rootPrefix, StringComparison.Ordinal)
            ? normalizedPath[rootPrefix.Length..]
            : null;
    }

    /// <summary>
    /// On Linux the path is built from the walked names; on other systems it is read back from the
    /// open handle.
    /// </summary>
    private static string CanonicalHandlePath(SafeFileHandle handle, string descriptorRelativePath)
        => OperatingSystem.IsLinux()
            ? Path.GetFullPath(descriptorRelativePath)
            : RealPathPlatform.GetFinalPath(handle);

    private sealed record DirectoryFrame(SafeFileHandle Handle, string ResolvedPath);
    private sealed record WalkBoundary(
        SafeFileHandle Handle,
        string LocatorPath,
        string ResolvedPath,
        string Identity,
        string DeviceIdentity);
    private sealed record PendingComponent(string Name, bool FromLink);

    /// <summary>
    /// Tracks one walk: the handles it holds, the directory stack of open handles, and the current
    /// target with its nearest existing ancestor. Every handle passed to AddHeld is closed by
    /// Dispose unless DetachHandles took the list first.
    /// </summary>
    private sealed class WalkState : IDisposable
    {
        private WalkState() { }
        /// <summary>
        /// Not readonly because DetachHandles swaps in a new list when handing the handles to a
        /// lease.
        /// </summary>
        private List<SafeFileHandle> _handles = new();
        /// <summary>
        /// Stack of open directories; the last frame is the current directory, and the base frame
        /// is never popped.
        /// </summary>
        private readonly List<DirectoryFrame> _directories = new();
        /// <summary>
        /// One identity per AddHeld call, in order; releasing a handle does not remove its
        /// identity, so all appear in the fingerprint.
        /// </summary>
        private readonly List<string> _identities = new();
        private SafeFileHandle? _target;
        private SafeFileHandle? _parent;

        public string ResolvedPath { get; private set; } = string.Empty;
        public string NearestExistingAncestor { get; private set; } = string.Empty;
        /// <summary>
        /// Defaults describe a walk that has reached only its starting directory; SetMissing and
        /// SetTarget change them.
        /// </summary>
        public bool TargetExists { get; private set; } = true;
        public ResolvedEntryKind TargetKind { get; private set; } = ResolvedEntryKind.Directory;
        public string TargetIdentity { get; private set; } = string.Empty;
        public string NearestExistingAncestorIdentity { get; private set; } = string.Empty;
        public IReadOnlyList<string>? MissingSegments { get; private set; }
        public IEnumerable<string> IdentityFingerprints => _identities;
        public SafeFileHandle CurrentDirectory => _directories[^1].Handle;
        public SafeFileHandle? TargetHandle => _target;
        /// <summary>
        /// Falls back to the parent when SetMissing has cleared the target, so a file still to be
        /// created is identified by its directory.
        /// </summary>
        public SafeFileHandle? OperationIdentityHandle
            => _target ?? _parent;
        // Set once a final component or an upgraded directory handle is the
        // operation target; a bare root walk also has a non-null TargetHandle.
        public bool HasOperationTarget { get; private set; }

        /// <summary>
        /// The root handle is at once the first held handle, the base frame and the target, so a
        /// walk with no components resolves to the starting directory.
        /// </summary>
        public static WalkState Create(
            SafeFileHandle root,
            string resolvedPath,
            PlatformEntryInfo info)
        {
            var state = new WalkState
            {
                ResolvedPath = resolvedPath,
                NearestExistingAncestor = resolvedPath,
                TargetKind = ResolvedEntryKind.Directory,
                TargetIdentity = info.Identity,
                NearestExistingAncestorIdentity = info.Identity,
                _target = root
            };
            try
            {
                state.AddHeld(root, info);
                state._directories.Add(new DirectoryFrame(root, resolvedPath));
                return state;
            }
            catch
            {
                state.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Takes ownership even when it fails: the handle is disposed and removed, keeping the
        /// handle and identity lists paired.
        /// </summary>
        public void AddHeld(SafeFileHandle handle, PlatformEntryInfo info)
        {
            try
            {
                _handles.Add(handle);
                try
                {
                    _identities.Add(info.Identity);
                }
                catch
                {
                    _handles.Remove(handle);
                    throw;
                }
            }
            catch
            {
                handle.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Closes a handle that is no longer needed while its recorded identity stays.
        /// </summary>
        public void ReleaseHeld(SafeFileHandle handle)
        {
            _handles.Remove(handle);
            handle.Dispose();
        }

        /// <summary>
        /// The new directory becomes the current directory, the target and the nearest existing
        /// ancestor. Its identity is read from the handle rather than from an earlier Inspect
        /// result.
        /// </summary>
        public void PushDirectory(SafeFileHandle handle, string componentName)
        {
            var path = CanonicalHandlePath(handle, Path.Combine(ResolvedPath, componentName));
            ResolvedPath = EnsureLivePath(path);
            NearestExistingAncestor = ResolvedPath;
            NearestExistingAncestorIdentity = RealPathPlatform.GetIdentityFingerprint(handle);
            _directories.Add(new DirectoryFrame(handle, ResolvedPath));
            _target = handle;
            TargetIdentity = RealPathPlatform.GetIdentityFingerprint(handle);
            TargetKind = ResolvedEntryKind.Directory;
        }

        /// <summary>
        /// Returns false at the base frame without changing state. A popped directory's handle
        /// stays held until disposal.
        /// </summary>
        public bool TryPopDirectory()
        {
            if (_directories.Count <= 1)
            {
                return false;
            }
            _directories.RemoveAt(_directories.Count - 1);
            var frame = _directories[^1];
            ResolvedPath = frame.ResolvedPath;
            NearestExistingAncestor = frame.ResolvedPath;
            NearestExistingAncestorIdentity =
                RealPathPlatform.GetIdentityFingerprint(frame.Handle);
            _target = frame.Handle;
            TargetIdentity = RealPathPlatform.GetIdentityFingerprint(frame.Handle);
            TargetKind = ResolvedEntryKind.Directory;
            return true;
        }

        /// <summary>
        /// Clears the stack to a single new base; handles of the dropped frames stay held until
        /// disposal.
        /// </summary>
        public void ResetDirectory(SafeFileHandle handle, string resolvedPath, PlatformEntryInfo info)
        {
            AddHeld(handle, info);
            _directories.Clear();
            _directories.Add(new DirectoryFrame(handle, EnsureLivePath(resolvedPath)));
            ResolvedPath = resolvedPath;
            NearestExistingAncestor = resolvedPath;
            NearestExistingAncestorIdentity = info.Identity;
            _target = handle;
            TargetIdentity = info.Identity;
            TargetKind = ResolvedEntryKind.Directory;
        }

        /// <summary>
        /// For a file, the nearest existing ancestor becomes the parent path while its identity
        /// stays that of the current directory. For a directory, both point at the target itself.
        /// </summary>
        public void SetTarget(SafeFileHandle handle, PlatformEntryInfo info, string componentName)
        {
            var parent = ResolvedPath;
            var path = CanonicalHandlePath(
                handle,
                Path.Combine(parent, componentName));
            ResolvedPath = EnsureLivePath(path);
            NearestExistingAncestor = info.Kind == ResolvedEntryKind.Directory ? ResolvedPath : parent;
            if (info.Kind == ResolvedEntryKind.Directory)
            {
                NearestExistingAncestorIdentity = info.Identity;
            }
            TargetExists = true;
            TargetKind = info.Kind;
            TargetIdentity = info.Identity;
            _target = handle;
            _parent = CurrentDirectory;
            HasOperationTarget = true;
        }

        /// <summary>
        /// Only the target handle and identity change; the kind and resolved path from the walk
        /// remain.
        /// </summary>
        public void ReplaceTargetOperation(SafeFileHandle handle, PlatformEntryInfo info)
        {
            AddHeld(handle, info);
            _target = handle;
            TargetIdentity = info.Identity;
            HasOperationTarget = true;
        }

        /// <summary>
        /// Example: at /srv/data with segments [new, a.txt], the ancestor becomes /srv/data and the
        /// resolved path /srv/data/new/a.txt. The target identity is the parent's, and no target
        /// handle remains.
        /// </summary>
        public void SetMissing(IReadOnlyList<string> segments)
        {
            _parent = CurrentDirectory;
            MissingSegments = segments.ToArray();
            NearestExistingAncestor = ResolvedPath;
            NearestExistingAncestorIdentity =
                RealPathPlatform.GetIdentityFingerprint(CurrentDirectory);
            ResolvedPath = segments.Aggregate(ResolvedPath, Path.Combine);
            TargetExists = false;
            TargetKind = ResolvedEntryKind.Missing;
            TargetIdentity = RealPathPlatform.GetIdentityFingerprint(CurrentDirectory);
            _target = null;
        }

        /// <summary>
        /// Hands the whole list to the caller, after which this state's Dispose no longer closes
        /// those handles.
        /// </summary>
        public IReadOnlyList<SafeFileHandle> DetachHandles()
        {
            var result = _handles;
            _handles = new List<SafeFileHandle>();
            return result;
        }

        public SafeFileHandle? DetachTargetHandle()
        {
            var result = _target;
            _target = null;
            return result;
        }

        public SafeFileHandle? DetachParentHandle()
        {
            var result = _parent;
            _parent = null;
            return result;
        }

        /// <summary>
        /// Closes only the handles still in the held list; detached handles belong to the caller.
        /// </summary>
        public void Dispose()
        {
            foreach (var handle in _handles)
            {
                handle.Dispose();
            }
            _handles.Clear();
            _directories.Clear();
            _target = null;
            _parent = null;
        }

        /// <summary>
        /// Rejects a path that is not rooted or that ends with the marker text checked below,
        /// treating either as an entry that disappeared during the walk.
        /// </summary>
        private static string EnsureLivePath(string path)
        {
            if (!Path.IsPathRooted(path)
                || path.EndsWith(" (deleted)", StringComparison.Ordinal))
            {
                throw new ResolutionException(
                    PathResolutionFailure.ChangedDuringResolution,
                    "A filesystem entry was removed during resolution.");
            }
            return path;
        }

    }

    /// <summary>
    /// SafeMessage is copied unchanged into the returned result, so each throw site chooses a fixed
    /// message.
    /// </summary>
    private sealed class ResolutionException : Exception
    {
        public ResolutionException(PathResolutionFailure failure, string safeMessage)
        {
            Failure = failure;
            SafeMessage = safeMessage;
        }

        public PathResolutionFailure Failure { get; }
        public string SafeMessage { get; }
    }

    /// <summary>
    /// Native error codes that a child open reports for an absent entry; any other code propagates
    /// to ResolveCore's mapping.
    /// </summary>
    private static bool IsMissing(int error) => error is 2 or 3;
    private static bool IsAccessDenied(int error) => error is 5 or 13;
    private static bool IsLoop(int error) => error is 40 // Linux ELOOP
        or 62 // macOS ELOOP
        or 1142; // Windows ERROR_TOO_MANY_LINKS

    /// <summary>
    /// Used for every failure that has no snapshot and no lease.
    /// </summary>
    private static PathResolutionResult Failure(PathResolutionFailure failure, string error)
        => new(failure, error, snapshot: null, lease: null);
}
