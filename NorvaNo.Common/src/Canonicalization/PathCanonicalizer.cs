namespace NorvaNo.Common.Canonicalization;

/// <summary>
/// Central path canonicalization. All filesystem operations MUST use
/// this to resolve and validate paths before execution.
///
/// Threat model: any caller-supplied path that could escape the
/// configured workspace root must be rejected. This includes relative
/// paths with ../ traversal, absolute paths outside the root,
/// and path components containing null bytes.
/// </summary>
public static class PathCanonicalizer
{
    private const char CanonicalRelativeSeparator = '/';

    /// <summary>
    /// Resolve and canonicalize a path within the given workspace root.
    /// Throws if the path escapes the root directory boundary.
    /// </summary>
    /// <param name="path">The raw path from the caller (absolute or relative).</param>
    /// <param name="workspaceRoot">The configured workspace root directory.</param>
    /// <returns>Fully resolved, absolute, normalized path.</returns>
    public static string Canonicalize(string path, string workspaceRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentException.ThrowIfNullOrWhiteSpace(workspaceRoot);

        // The root goes through GetFullPath twice (here and inside NormalizePath), so "." or a
        // relative root resolves against the process working directory.
        var normalizedRoot = NormalizePath(Path.GetFullPath(workspaceRoot));

        // Ensure root ends with separator for safe containment check
        if (!normalizedRoot.EndsWith(Path.DirectorySeparatorChar))
            normalizedRoot += Path.DirectorySeparatorChar;

        // Step 1: Reject null bytes and control characters early
        RejectDangerousCharacters(path);

        // Step 2: Normalize separators and resolve the path
        var normalizedPath = NormalizeSeparators(path);

        // If the path is rooted (absolute), resolve it directly.
        // Otherwise, combine it with the workspace root first.
        string resolved;
        // A rooted path skips the root entirely and is accepted only if it already lands under the
        // root.
        if (Path.IsPathRooted(normalizedPath))
        {
            resolved = Path.GetFullPath(normalizedPath);
        }
        else
        {
            // Relative path: resolve relative to workspace root
            resolved = Path.GetFullPath(Path.Combine(normalizedRoot, normalizedPath));
        }

        // Step 3: Normalize the resolved path and check containment
        var canonicalized = NormalizePath(resolved);

        // Containment is tested after full resolution, so "a/../../x" is caught even though it
        // starts inside the root.
        if (!IsWithinRoot(canonicalized, normalizedRoot))
        {
            throw new InvalidOperationException("Path escapes workspace root. Canonicalized path is not within the allowed workspace boundary.");
        }

        return canonicalized;
    }

    /// <summary>
    /// Canonicalize a path as a relative path string.
    /// Used for path allowlist comparison (never for filesystem access).
    /// </summary>
    public static string CanonicalizeRelative(string path, string workspaceRoot = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        RejectDangerousCharacters(path);
        var normalized = NormalizeSeparators(path);

        if (Path.IsPathRooted(normalized))
        {
            if (string.IsNullOrWhiteSpace(workspaceRoot))
            {
                throw new InvalidOperationException("Absolute paths require a configured workspace root.");
            }

            // The absolute path is first checked against the root, so an absolute path outside it
            // throws here rather than yielding a "../" relative result.
            var fullPath = Canonicalize(normalized, workspaceRoot);
            var rootPath = NormalizePath(Path.GetFullPath(workspaceRoot));
            return NormalizeRelativePath(Path.GetRelativePath(rootPath, fullPath));
        }

        // Relative input is folded lexically without touching the filesystem, e.g. "a/./b/../c"
        // becomes "a/c"; a leading ".." throws.
        return NormalizeRelativePath(normalized);
    }

    /// <summary>
    /// Resolve a relative path against a workspace root and return
    /// the absolute canonicalized path.
    /// </summary>
    public static string ResolveRelativeToRoot(string path, string workspaceRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workspaceRoot);

        // First make it relative-normalized
        var relative = CanonicalizeRelative(path, workspaceRoot);

        // Then resolve to absolute against the root
        return Canonicalize(relative, workspaceRoot);
    }

    /// <summary>
    /// Canonicalize a path that may reside under any of the given workspace
    /// roots. This enables multi-root exec scope where the agent can access
    /// files across multiple top-level directories.
    ///
    /// Absolute paths are resolved and checked against each root.
    /// Relative paths are rejected as ambiguous.
    /// </summary>
    public static string CanonicalizeMultiRoot(
        string path, IReadOnlyList<string> roots)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        if (roots is null || roots.Count == 0)
        {
            throw new InvalidOperationException("No workspace roots configured; filesystem access denied.");
        }

        RejectDangerousCharacters(path);
        var normalized = NormalizeSeparators(path);

        // Guard: relative paths with roots are ambiguous
        if (!Path.IsPathRooted(normalized))
            throw new InvalidOperationException("Relative paths are ambiguous across multiple workspace roots; provide an absolute path.");

        // The path is resolved once, and each root is tested in list order; the first containing
        // root wins, though the returned path is the same whichever root matches.
        var fullPath = NormalizePath(Path.GetFullPath(normalized));

        // Check each root in order
        foreach (var root in roots)
        {
            if (IsContainedIn(fullPath, root))
            {
                return fullPath;
            }
        }

        throw new InvalidOperationException("Path escapes all configured workspace roots.");
    }

    /// <summary>
    /// Check whether a canonicalized path is contained within any of the
    /// given workspace roots.
    /// </summary>
    public static bool IsContainedInAny(string canonicalizedPath, IReadOnlyList<string> roots)
    {
        // No roots means nothing is contained, matching the deny-by-default used in
        // CanonicalizeMultiRoot.
        if (roots is null || roots.Count == 0) return false;
        return roots.Any(r => IsContainedIn(canonicalizedPath, r));
    }

    /// <summary>
    /// Normalize a workspace root path for safe containment checks.
    /// </summary>
    public static string NormalizeRoot(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return NormalizePath(Path.GetFullPath(path));
    }

    /// <summary>
    /// Check whether a canonicalized path is contained within the given workspace root.
    /// </summary>
    public static bool IsContainedIn(string canonicalizedPath, string workspaceRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(canonicalizedPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(workspaceRoot);

        var normalizedRoot = NormalizePath(Path.GetFullPath(workspaceRoot));
        if (!normalizedRoot.EndsWith(Path.DirectorySeparatorChar))
        {
            normalizedRoot += Path.DirectorySeparatorChar;
        }

        return IsWithinRoot(NormalizePath(canonicalizedPath), normalizedRoot);
    }

    /// <summary>
    /// Check whether a relative path is safely contained within an
    /// allowlist-style path string.
    /// Used for path allowlist checking (the allowed path is a fixed string,
    /// not a workspace root).
    /// </summary>
    public static bool IsRelativeContainedIn(string path, string allowedPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentException.ThrowIfNullOrWhiteSpace(allowedPath);

        // No workspace root is passed, so an absolute path or allowed entry throws here instead of
        // returning false.
        var normalizedPath = CanonicalizeRelative(path);
        var normalizedAllowed = CanonicalizeRelative(allowedPath);

        // "." means the whole tree, so every path that canonicalizes without escaping is allowed.
        if (string.Equals(normalizedAllowed, ".", StringComparison.Ordinal))
            return true;

        var comparison = GetPathComparison();
        // Appending the separator stops "src" from matching "srcfoo"; only "src" itself or
        // "src/..." pass.
        return string.Equals(normalizedPath, normalizedAllowed, comparison)
            || normalizedPath.StartsWith(normalizedAllowed + CanonicalRelativeSeparator, comparison);
    }

    // --- Internal Security Checks ---

    private static bool IsWithinRoot(string canonicalized, string normalizedRoot)
    {
        var comparison = GetPathComparison();

        // The root always ends with a separator, so "/work" does not accept "/workspace".
        var matches = canonicalized.StartsWith(normalizedRoot, comparison);
        if (!matches)
        {
            // The root directory itself, given without its trailing separator, still counts as
            // contained.
            return string.Equals(canonicalized + Path.DirectorySeparatorChar, normalizedRoot, comparison);
        }

        return true;
    }

    /// <summary>
    /// Produces the "/"-joined form used for allow-list comparison on every platform; an empty
    /// result becomes ".".
    /// </summary>
    private static string NormalizeRelativePath(string path)
    {
        var segments = path.Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries);

        var stack = new List<string>(segments.Length);

        foreach (var segment in segments)
        {
            if (string.Equals(segment, ".", StringComparison.Ordinal))
                continue;

            if (string.Equals(segment, "..", StringComparison.Ordinal))
            {
                // A ".." with nothing left to pop would climb above the starting folder, so it is
                // treated as an escape.
                if (stack.Count == 0)
                {
                    throw new InvalidOperationException("Path escapes workspace root. Canonicalized path is not within the allowed workspace boundary.");
                }

                stack.RemoveAt(stack.Count - 1);
                continue;
            }

            stack.Add(segment);
        }

        return stack.Count == 0 ? "." : string.Join(CanonicalRelativeSeparator, stack);
    }

    private static void RejectDangerousCharacters(string path)
    {
        // Reject null bytes — these can bypass C/C++ string APIs
        foreach (var ch in path)
        {
            if (ch == '\0')
            {
                throw new InvalidOperationException("Path contains null byte.");
            }

            // char.IsControl also covers '\0', so the check above only gives that case its own
            // message.
            if (char.IsControl(ch))
            {
                throw new InvalidOperationException(
                    $"Path contains disallowed control character (0x{(int)ch:X2}).");
            }
        }
    }

    private static string NormalizeSeparators(string path)
    {
        return path
            .Replace('/', Path.DirectorySeparatorChar)
            .Replace('\\', Path.DirectorySeparatorChar);
    }

    private static string NormalizePath(string path)
    {
        return NormalizeSeparators(Path.GetFullPath(path));
    }

    /// <summary>
    /// Comparison follows the host OS, so the same allow-list can match differently on Linux than
    /// on Windows or macOS.
    /// </summary>
    private static StringComparison GetPathComparison()
    {
        return IsFileSystemCaseSensitive()
            ? StringComparison.Ordinal
            : StringComparison.OrdinalIgnoreCase;
    }

    private static bool IsFileSystemCaseSensitive()
    {
        // Windows and macOS are typically case-insensitive filesystems
        return !OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS();
    }
}
