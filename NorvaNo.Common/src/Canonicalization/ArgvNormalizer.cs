using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using NorvaNo.Common.Filesystem;
using NorvaNo.Common.Serialization;

namespace NorvaNo.Common.Canonicalization;

/// <summary>
/// Exec argv / cwd canonicalization. The canonical request is the JSON
/// string array argv = [program, arg1, ...] plus cwd. A single space-joined
/// command string is never accepted.
///
/// The program token is resolved through <see cref="ProgramResolver"/>. The
/// resolved full path is the canonical program, and its bytes are hashed into
/// the canonical program hash.
/// </summary>
public static class ArgvNormalizer
{
    // Canonical exec request parameter keys.
    public const string ArgvKey = "argv";
    public const string CwdKey = "cwd";
    /// <summary>
    /// Key of a private <c>_cwdLocator</c> slot for the cwd locator the model
    /// actually supplied, kept apart from <see cref="CwdKey"/> so that cwd keeps
    /// its raw value. The plain <see cref="CwdKey"/> normalize path never reads it.
    /// </summary>
    public const string CwdLocatorKey = "_cwdLocator";
    public const string ProgramKey = "program";
    public const string ProgramHashKey = "programHash";
    /// <summary>
    /// JSON-array-encoded canonical args (the tokens after the program). The JSON
    /// encoding keeps token boundaries intact, so the round-trip preserves element
    /// count and order exactly. The value is parsed back through
    /// <see cref="DeserializeStringArray"/>.
    /// </summary>
    public const string ArgsKey = "args";
    public const string TimeoutSecondsKey = "timeoutSeconds";

    public const int DefaultTimeoutSeconds = 120;
    public const int MaxTimeoutSeconds = 600;

    /// <summary>
    /// Normalize a raw exec request: argv must be a JSON array of strings
    /// (program + args). A <c>string.Split</c> of a whitespace-joined command
    /// string is NEVER used to produce argv. The program is resolved through
    /// <see cref="ProgramResolver"/> and its full path is recorded as the
    /// canonical program. cwd is canonicalized through <see cref="PathCanonicalizer"/>.
    /// Arg-scoped flag tokens ("--flag=value") are split into flag and value.
    /// </summary>
    public static ArgvNormalizationResult NormalizeRequest(
        IReadOnlyDictionary<string, string> raw,
        IReadOnlyList<string> workspaceRoots)
    {
        ArgumentNullException.ThrowIfNull(raw);
        var tokens = ReadArgv(raw);
        var cwd = ReadCwd(raw, workspaceRoots);

        var rawProgram = tokens[0];
        // The program token is checked for control characters before any resolver or filesystem
        // call sees it.
        RejectDangerousToken(rawProgram, ProgramKey);

        // Resolution uses the NFC form, so composed and decomposed spellings of the same name find
        // the same file.
        var resolvedProgram = ProgramResolver(NfcNormalize(rawProgram))
            ?? throw new InvalidOperationException("The requested program could not be resolved to an executable on PATH.");
        // Canonical full path of the resolved program.
        var programPath = Path.GetFullPath(resolvedProgram);
        var programHash = HashProgramBytes(programPath);

        var rawArgs = tokens.Skip(1);
        var args = NormalizeArgs(rawArgs);
        return Build(programPath, programHash, args, cwd);
    }

    /// <summary>
    /// Re-derive the exec request's normalization from the daemon's frozen
    /// canonical parameters. The canonical program must be absolute — a
    /// basename would need PATH resolution, which is refused. ProgramHash is
    /// recomputed from the program bytes and args and cwd are normalized again
    /// rather than trusted verbatim.
    /// </summary>
    public static ArgvNormalizationResult NormalizeCanonical(
        IReadOnlyDictionary<string, string> canonical,
        IReadOnlyList<string> workspaceRoots)
    {
        ArgumentNullException.ThrowIfNull(canonical);
        if (!canonical.TryGetValue(ProgramKey, out var program) || string.IsNullOrWhiteSpace(program))
        {
            throw new InvalidOperationException("Canonical exec params missing the pinned program path.");
        }
        RejectDangerousToken(program, ProgramKey);
        // A bare name here would be looked up on PATH again and could pick a different binary than
        // the one pinned.
        if (!Path.IsPathRooted(program))
        {
            throw new InvalidOperationException("Pinned program path must be absolute; refusing PATH resolution.");
        }
        var programHash = HashProgramBytes(program);
        // A missing or empty args value means no arguments. Anything else must parse as a JSON
        // string array.
        IReadOnlyList<string> canonicalArgs = canonical.TryGetValue(ArgsKey, out var argsJson) && !string.IsNullOrEmpty(argsJson)
            ? DeserializeStringArray(argsJson, ArgsKey)
            : Array.Empty<string>();
        // Args are normalized again without splitting "--flag=value", since canonical args are
        // already split and a split-off value must stay a single token.
        var args = NormalizeCanonicalArgs(canonicalArgs);
        var cwd = ReadCwd(canonical, workspaceRoots);
        return Build(program, programHash, args, cwd);
    }

    private static ArgvNormalizationResult Build(
        string programPath, string programHash, IReadOnlyList<string> args, string cwd)
    {
        // Ordinal keys keep canonical parameter lookup independent of culture.
        var canonicalParams = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [ProgramKey] = programPath,
            [ProgramHashKey] = programHash,
            [ArgsKey] = CanonicalJson.Serialize(args),
            [CwdKey] = cwd,
        };

        return new ArgvNormalizationResult
        {
            ProgramPath = programPath,
            ProgramHash = programHash,
            Args = args,
            Cwd = cwd,
            CanonicalParameters = canonicalParams,
        };
    }

    private static string[] ReadArgv(IReadOnlyDictionary<string, string> raw)
    {
        if (!raw.TryGetValue(ArgvKey, out var argvJson) || string.IsNullOrWhiteSpace(argvJson))
        {
            throw new InvalidOperationException(
                "Exec requires an 'argv' array of strings (program + args); a shell command string is never accepted.");
        }

        // Null elements are accepted by the parser. argv[0] is checked just below, and later nulls
        // are refused in NormalizeArgs.
        var tokens = DeserializeStringArray(argvJson, ArgvKey);
        if (tokens.Length == 0)
        {
            throw new InvalidOperationException("Exec 'argv' must contain at least the program token.");
        }
        if (string.IsNullOrWhiteSpace(tokens[0]))
        {
            throw new InvalidOperationException("Exec 'argv[0]' (program) must be non-empty.");
        }

        return tokens;
    }

    private static string ReadCwd(IReadOnlyDictionary<string, string> raw, IReadOnlyList<string> workspaceRoots)
    {
        if (!raw.TryGetValue(CwdKey, out var cwdRaw) || string.IsNullOrWhiteSpace(cwdRaw))
        {
            throw new InvalidOperationException("Exec requires a 'cwd' (the working directory to run in).");
        }
        var nfcCwd = NfcNormalize(cwdRaw);
        RejectDangerousToken(nfcCwd, CwdKey);
        // The rooted check runs after NFC normalization and the control-character check, so it
        // applies to the exact string that is canonicalized.
        if (!Path.IsPathRooted(nfcCwd))
        {
            throw new InvalidOperationException("Exec 'cwd' must be an absolute path.");
        }
        try
        {
            // cwd is absolute and is not confined to workspace roots here.
            // Invalid or too-long paths are reported explicitly instead of
            // letting the raw exception escape.
            return PathCanonicalizer.NormalizeRoot(nfcCwd);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw new InvalidOperationException("Exec 'cwd' is not a valid path.");
        }
    }

    private static List<string> NormalizeArgs(IEnumerable<string> rawArgs)
    {
        var result = new List<string>();
        bool afterEndOfOptions = false;
        foreach (var token in rawArgs)
        {
            if (token is null)
            {
                throw new InvalidOperationException("Exec argv contains a null token.");
            }

            var nfcToken = NfcNormalize(token);
            RejectDangerousToken(nfcToken, ArgvKey);

            // Tokens here are still NFC-normalized and checked for control characters. Only the
            // flag splitting is skipped.
            if (afterEndOfOptions)
            {
                // After the POSIX end-of-options marker "--", the remaining tokens
                // are opaque payload; never split or rewrite them.
                result.Add(nfcToken);
                continue;
            }

            // The marker itself is kept in the output, so the program still sees where its options
            // end.
            if (nfcToken == "--")
            {
                afterEndOfOptions = true;
                result.Add(nfcToken);
                continue;
            }

            // Arg-scoped flag token: "--flag=value" is split into the flag and
            // the value as two separate tokens.
            if (nfcToken.StartsWith("--", StringComparison.Ordinal) && nfcToken.Length > 2)
            {
                var eq = nfcToken.IndexOf('=', StringComparison.Ordinal);
                // Requiring eq > 2 keeps the flag name non-empty, so "--=x" passes through whole.
                // "--out=a=b" splits at the first '=' into "--out" and "a=b", and "--out=" yields
                // "--out" and an empty value.
                if (eq > 2)
                {
                    result.Add(nfcToken[..eq]);
                    result.Add(nfcToken[(eq + 1)..]);
                    continue;
                }
            }

            result.Add(nfcToken);
        }
        return result;
    }

    private static List<string> NormalizeCanonicalArgs(IEnumerable<string> canonicalArgs)
    {
        var result = new List<string>();
        foreach (var token in canonicalArgs)
        {
            if (token is null)
            {
                throw new InvalidOperationException("Exec argv contains a null token.");
            }
            var nfcToken = NfcNormalize(token);
            RejectDangerousToken(nfcToken, ArgvKey);
            result.Add(nfcToken);
        }
        return result;
    }

    // Clamp once at intake and RETURN the clamped value: callers must use this
    // return value as the canonical timeoutSeconds.
    public static string NormalizeTimeout(string? raw)
    {
        var seconds = DefaultTimeoutSeconds;
        if (!string.IsNullOrWhiteSpace(raw)
            && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            seconds = parsed;
        }

        // Values outside 1..600 are pulled to the nearest bound: "0" or "-5" gives "1" and "9999"
        // gives "600". Unparsable input such as "abc" keeps the 120 default.
        seconds = Math.Clamp(seconds, 1, MaxTimeoutSeconds);
        return seconds.ToString(CultureInfo.InvariantCulture);
    }

    private static string NfcNormalize(string value) => value.Normalize(NormalizationForm.FormC);

    /// <summary>
    /// Exec tokens are a structural contract, not human prose: every token
    /// (program, args, cwd) must be free of NUL bytes and control characters.
    /// Such a token is rejected before it is passed to any native OS call.
    /// </summary>
    private static void RejectDangerousToken(string token, string what)
    {
        // char.IsControl covers Unicode general category Cc (0x00–0x1F + 0x7F–0x9F).
        foreach (var ch in token)
        {
            if (ch == '\0')
            {
                throw new InvalidOperationException($"Exec {what} token contains a null byte.");
            }
            if (char.IsControl(ch))
            {
                throw new InvalidOperationException(
                    $"Exec {what} token contains a disallowed control character (0x{(int)ch:X2}).");
            }
        }
    }

    /// <summary>
    /// Streams the pinned program through SHA-256 and returns the lowercase-hex
    /// digest. ProgramHash is computed from the program bytes — never echoed
    /// verbatim from a canonical map.
    /// </summary>
    private static string HashProgramBytes(string programPath)
    {
        // The existence check comes first, so a missing program gives a stable message instead of
        // an IO exception.
        if (!File.Exists(programPath))
        {
            throw new InvalidOperationException("The pinned program does not exist.");
        }
        using var stream = File.OpenRead(programPath);
        // SHA-256 as lowercase hex is always 64 characters. The file is streamed, not loaded
        // whole.
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>
    /// Parse a JSON array of strings from a request or canonical-param value.
    /// Any value that is not a JSON array of strings is refused.
    /// </summary>
    private static string[] DeserializeStringArray(string json, string key)
    {
        try
        {
            var deserialized = System.Text.Json.JsonSerializer.Deserialize<string[]>(json);
            if (deserialized is null)
            {
                throw new InvalidOperationException($"Exec '{key}' must be a JSON array of strings.");
            }
            return deserialized;
        }
        catch (System.Text.Json.JsonException)
        {
            throw new InvalidOperationException($"Exec '{key}' is not a valid JSON array of strings.");
        }
    }

    // ------------------------------------------------------------- exec-validator: argv/cwd scope snapshot

    /// <summary>
    /// Replaceable program resolver, so tests can swap it without touching the
    /// process environment.
    /// </summary>
    public static Func<string, string?> ProgramResolver { get; set; } = DefaultResolveProgram;

    /// <summary>
    /// Platform-aware default program resolution: a rooted program must be an existing
    /// file; a bare token is searched in PATH (PATHEXT-aware on Windows; no shell).
    /// </summary>
    private static string? DefaultResolveProgram(string program)
    {
        if (string.IsNullOrWhiteSpace(program))
        {
            return null;
        }
        if (Path.IsPathRooted(program))
        {
            // A rooted program that does not exist yields null, which NormalizeRequest turns into
            // a resolution error.
            return File.Exists(program) ? Path.GetFullPath(program) : null;
        }
        var pathValue = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        var directories = pathValue.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        // Without PATHEXT, Windows falls back to four common executable extensions. Elsewhere a
        // single empty extension means the bare name is tried as is.
        var extensions = OperatingSystem.IsWindows()
            ? (Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE;.CMD;.BAT;.COM")
                .Split(';', StringSplitOptions.RemoveEmptyEntries)
            : new[] { string.Empty };
        // On Windows a name that already has an extension is tried as is before appending any.
        if (OperatingSystem.IsWindows() && Path.HasExtension(program))
        {
            extensions = extensions.Prepend(string.Empty).ToArray();
        }
        // Directories are searched in PATH order and extensions in order within each directory,
        // and the first existing file wins.
        foreach (var directory in directories)
        {
            foreach (var extension in extensions)
            {
                var candidate = Path.Combine(directory, program + extension);
                if (File.Exists(candidate))
                {
                    return Path.GetFullPath(candidate);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Structural scope check of argv elements. HTTP(S) elements run through the
    /// URL canonicalizer against the allowed domains; path-like tokens must be
    /// absolute and resolve inside the roots.
    /// </summary>
    public static void ScopeCheckTokens(
        IReadOnlyList<string> args,
        IReadOnlyList<string> workspaceRoots,
        IReadOnlyList<string> allowedDomains)
    {
        ArgumentNullException.ThrowIfNull(args, ArgsKey);
        foreach (var raw in args)
        {
            if (HasUriSchemePrefix(raw))
            {
                if (!TryValidateHttpUrl(raw, out _))
                {
                    throw new InvalidOperationException("An exec URL argument is unsupported or malformed.");
                }
                // The return value is discarded. This call matters only for whatever it throws for
                // the given allowed domains.
                UrlCanonicalizer.Canonicalize(raw, allowedDomains ?? Array.Empty<string>());
            }
            else if (LooksLikePath(raw))
            {
                if (!Path.IsPathRooted(raw))
                {
                    // A relative path token has no known working-directory base
                    // here, so it cannot be confined to any root and is refused.
                    throw new InvalidOperationException("A relative exec path requires a proven working-directory base.");
                }
                using var resolution = ResolveScopePath(raw, workspaceRoots ?? Array.Empty<string>());
                if (!resolution.Success)
                {
                    throw new InvalidOperationException(resolution.Error!);
                }
            }
        }
    }

    /// <summary>
    /// Per-element structural checks that are independent of scope: URL tokens
    /// must be valid HTTP(S) URLs and path-like tokens must be syntactically
    /// valid paths. Out-of-scope paths and unlisted domains are not refused here.
    /// </summary>
    public static void ThrowOnStructuralTokenIssues(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args, ArgsKey);
        foreach (var raw in args)
        {
            if (HasUriSchemePrefix(raw))
            {
                if (!TryValidateHttpUrl(raw, out _))
                {
                    throw new InvalidOperationException("An exec URL argument is unsupported or malformed.");
                }
            }
            else if (LooksLikePath(raw))
            {
                try
                {
                    if (raw.Any(char.IsControl))
                    {
                        throw new ArgumentException("Control characters are invalid.");
                    }
                    if (!Path.IsPathRooted(raw))
                    {
                        // A relative token is only checked for syntactic validity
                        // against a placeholder base.
                        Path.GetFullPath(raw, Path.GetTempPath());
                    }
                    else
                    {
                        Path.GetFullPath(raw);
                    }
                }
                catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
                {
                    throw new InvalidOperationException("An exec argument is not a valid path.");
                }
            }
        }
    }

    /// <summary>
    /// Collects the folders and domains an exec request would reach outside the
    /// workspace roots and allowed domains, together with a fingerprint of the
    /// path resolutions involved.
    /// </summary>
    public static ExecScopeAnalysis CollectOutOfScopeAccesses(
        IReadOnlyList<string> args,
        string? cwd,
        IReadOnlyList<string> workspaceRoots,
        IReadOnlyList<string> allowedDomains)
    {
        PathRootConstraint[] rootConstraints = (workspaceRoots ?? Array.Empty<string>())
            .Select(static root => new PathRootConstraint(root))
            .ToArray();
        return CollectOutOfScopeAccessesConstrained(args, cwd, rootConstraints, allowedDomains);
    }

    public static ExecScopeAnalysis CollectOutOfScopeAccessesConstrained(
        IReadOnlyList<string> args,
        string? cwd,
        IReadOnlyList<PathRootConstraint> workspaceRoots,
        IReadOnlyList<string> allowedDomains)
    {
        ArgumentNullException.ThrowIfNull(args, ArgsKey);
        var roots = workspaceRoots ?? Array.Empty<PathRootConstraint>();
        var domains = allowedDomains ?? Array.Empty<string>();
        var folders = new List<string>();
        var fingerprintParts = new List<string>();
        var folderFingerprints = new Dictionary<string, string>(StringComparer.Ordinal);
        var domainDenies = new List<string>();
        string? effective = null;
        if (!string.IsNullOrWhiteSpace(cwd))
        {
            using var cwdResolution = RealPathResolver.ResolveConstrained(
                cwd!, roots, PathOperationIntent.ExistingDirectoryCwd);
            // A cwd inside the roots is not listed, but it still supplies the base path and a
            // fingerprint part below. One outside the roots that can be granted is listed. Any
            // other failure throws.
            if (cwdResolution.IsGrantableOutsideRoot && cwdResolution.Snapshot is not null)
            {
                folders.Add(cwdResolution.Snapshot.ResolvedPath);
                AddFolderFingerprint(folderFingerprints, cwdResolution.Snapshot);
            }
            else if (!cwdResolution.Success)
            {
                throw new InvalidOperationException(cwdResolution.Error!);
            }
            if (cwdResolution.Snapshot is not null)
            {
                effective = cwdResolution.Snapshot.ResolvedPath;
                // The "cwd" and "arg:{index}" labels keep the same path at different positions
                // from producing the same digest. '\0' separates the label from the fingerprint,
                // and parts are joined by '\n'.
                fingerprintParts.Add($"cwd\0{cwdResolution.Snapshot.Fingerprint}");
            }
        }

        for (var index = 0; index < args.Count; index++)
        {
            var raw = args[index];
            if (HasUriSchemePrefix(raw))
            {
                if (!TryValidateHttpUrl(raw, out var host))
                {
                    throw new InvalidOperationException("An exec URL argument is unsupported or malformed.");
                }
                if (!UrlCanonicalizer.IsDomainAllowed(host!, domains))
                {
                    domainDenies.Add(host!);
                }
                continue;
            }
            if (!LooksLikePath(raw))
            {
                continue;
            }
            var token = raw;
            if (!Path.IsPathRooted(token))
            {
                if (string.IsNullOrWhiteSpace(effective))
                {
                    throw new InvalidOperationException("A relative exec path has no proven working-directory base.");
                }
                // Relative tokens are anchored to the resolved cwd, not the raw one. So "sub/file"
                // under a cwd that resolves to "/w" becomes "/w/sub/file" before resolution.
                token = Path.GetFullPath(Path.Combine(effective, token));
            }
            using var resolution = ResolveScopePath(token, roots);
            // In-scope paths add only a fingerprint part. They are not reported as folders.
            if (resolution.Success)
            {
                if (resolution.Snapshot is not null)
                {
                    fingerprintParts.Add($"arg:{index}\0{resolution.Snapshot.Fingerprint}");
                }
                continue;
            }
            if (!resolution.IsGrantableOutsideRoot || resolution.Snapshot is null)
            {
                throw new InvalidOperationException(resolution.Error!);
            }
            var snapshot = resolution.Snapshot;
            // A directory is reported as itself and an existing file as its parent. A missing
            // target is reported as its nearest existing ancestor, e.g. "/x/new/a.txt" with only
            // "/x" present gives "/x".
            var folder = snapshot.TargetKind == ResolvedEntryKind.Directory
                ? snapshot.ResolvedPath
                : snapshot.TargetExists
                    ? Path.GetDirectoryName(snapshot.ResolvedPath)
                    : snapshot.NearestExistingAncestor;
            if (string.IsNullOrWhiteSpace(folder))
            {
                throw new InvalidOperationException("Exec path scope was indeterminate.");
            }
            folders.Add(folder);
            AddFolderFingerprint(folderFingerprints, snapshot);
            fingerprintParts.Add($"arg:{index}\0{snapshot.Fingerprint}");
        }

        return new ExecScopeAnalysis
        {
            OutOfScopeFolders = folders.Distinct(StringComparer.Ordinal).ToList(),
            OutOfScopeDomains = domainDenies.Distinct(StringComparer.Ordinal).ToList(),
            OutOfScopeFolderFingerprints = folderFingerprints,
            ResolutionFingerprint = fingerprintParts.Count == 0
                ? string.Empty
                : Convert.ToHexStringLower(
                    SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', fingerprintParts)))),
        };
    }

    private static void AddFolderFingerprint(
        IDictionary<string, string> fingerprints, PathResolutionSnapshot snapshot)
    {
        var folder = snapshot.TargetKind == ResolvedEntryKind.Directory
            ? snapshot.ResolvedPath
            : snapshot.TargetExists
                ? Path.GetDirectoryName(snapshot.ResolvedPath)
                : snapshot.NearestExistingAncestor;
        if (string.IsNullOrWhiteSpace(folder))
        {
            throw new InvalidOperationException("Exec path scope was indeterminate.");
        }

        var fingerprint = snapshot.NearestExistingAncestorFingerprint;
        // The same folder seen twice with differing ancestor fingerprints means the filesystem
        // changed between resolutions, so the analysis is abandoned rather than merged.
        if (fingerprints.TryGetValue(folder, out var existing)
            && !string.Equals(existing, fingerprint, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Exec path scope changed during analysis.");
        }
        fingerprints[folder] = fingerprint;
    }

    /// <summary>
    /// Whether the token starts with an "http://" or "https://" prefix (case-insensitive).
    /// </summary>
    private static bool HasHttpSchemePrefix(string token) =>
        token.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
        || token.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A token that carries a URI scheme prefix of the form "&lt;scheme&gt;://" is treated as a
    /// web reference rather than a local path, so an unsupported scheme (e.g. "ftp://") is
    /// refused rather than re-interpreted as a relative path. A Windows drive letter is not a scheme.
    /// </summary>
    private static bool HasUriSchemePrefix(string token)
    {
        var separator = token.IndexOf("://", StringComparison.Ordinal);
        if (separator <= 0 || (OperatingSystem.IsWindows() && separator == 1 && char.IsLetter(token[0])))
        {
            return false;
        }
        for (var index = 0; index < separator; index++)
        {
            var ch = token[index];
            var valid = index == 0
                ? char.IsAsciiLetter(ch)
                : char.IsAsciiLetterOrDigit(ch) || ch is '+' or '-' or '.';
            if (!valid)
            {
                return false;
            }
        }
        return true;
    }

    private static bool TryValidateHttpUrl(string token, out string? host)
    {
        // On every false return the host is empty, so callers use it only after a true result.
        host = string.Empty;
        if (!HasHttpSchemePrefix(token)
            || !Uri.TryCreate(token, UriKind.Absolute, out var url)
            || string.IsNullOrWhiteSpace(url.Host))
        {
            return false;
        }
        // The host is lowercased before the domain comparison, so "Example.COM" and "example.com"
        // match the same entry.
        host = url.Host.ToLowerInvariant();
        try
        {
            // Checking against a list holding just the URL's own host tests its structure without
            // applying any domain policy. Allowed-domain filtering is done separately by the
            // callers.
            UrlCanonicalizer.Canonicalize(token, new[] { host });
            return true;
        }
        catch (InvalidOperationException)
        {
            host = string.Empty;
            return false;
        }
    }

    /// <summary>
    /// A token starting with '-' is never path-like. An unsplit "-o/etc/x" is ignored by the scope
    /// checks, while the split value of "--out=/etc/x" becomes its own "/etc/x" token and is
    /// checked.
    /// </summary>
    private static bool LooksLikePath(string token) =>
        !string.IsNullOrEmpty(token)
        && !token.StartsWith('-')
        && (Path.IsPathRooted(token)
            || token.Contains('/')
            || token.Contains('\\'));

    /// <summary>
    /// Resolution for an exec path token: resolve as a file for the create/replace
    /// intent, retrying as an existing directory when the target's type does not match.
    /// </summary>
    private static PathResolutionResult ResolveScopePath(string token, IReadOnlyList<string> roots)
    {
        var asFile = RealPathResolver.Resolve(token, roots, PathOperationIntent.CreateOrReplaceFile);
        // The directory retry happens only on a type mismatch. Any other failure, or an
        // outside-root result that can be granted, is returned as the file resolution.
        if (asFile.Success || asFile.IsGrantableOutsideRoot || asFile.Failure != PathResolutionFailure.TypeMismatch)
        {
            return asFile;
        }
        // The first result is disposed before it is replaced, since only the returned one is
        // disposed by the caller's using.
        asFile.Dispose();
        return RealPathResolver.Resolve(token, roots, PathOperationIntent.ExistingDirectoryList);
    }

    private static PathResolutionResult ResolveScopePath(
        string token, IReadOnlyList<PathRootConstraint> roots)
    {
        var asFile = RealPathResolver.ResolveConstrained(
            token, roots, PathOperationIntent.CreateOrReplaceFile);
        if (asFile.Success || asFile.IsGrantableOutsideRoot || asFile.Failure != PathResolutionFailure.TypeMismatch)
        {
            return asFile;
        }
        asFile.Dispose();
        return RealPathResolver.ResolveConstrained(
            token, roots, PathOperationIntent.ExistingDirectoryList);
    }

    /// <summary>
    /// Whether any argv element looks like a path (rooted, or carrying a separator,
    /// and not starting with '-').
    /// </summary>
    public static bool HasPathLikeToken(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args, ArgsKey);
        return args.Any(LooksLikePath);
    }

    /// <summary>
    /// The program's file name, lowercased. On Windows the file extension is
    /// stripped as well.
    /// </summary>
    public static string ProgramBasename(string programPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        var name = Path.GetFileName(programPath);
        if (OperatingSystem.IsWindows())
        {
            var extension = Path.GetExtension(name);
            if (!string.IsNullOrEmpty(extension))
            {
                name = name[..^extension.Length];
            }
        }
        // On Windows "C:\Tools\Git.EXE" gives "git". Elsewhere "/usr/bin/Python3" gives "python3",
        // keeping any dots in the name.
        return name.ToLower(CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// Result of <see cref="ArgvNormalizer"/>: the canonical program, its hash,
/// the normalized args and cwd.
/// </summary>
public sealed record ArgvNormalizationResult
{
    public required string ProgramPath { get; init; }
    public required string ProgramHash { get; init; }
    public required IReadOnlyList<string> Args { get; init; }
    public required string Cwd { get; init; }
    /// <summary>
    /// Canonical params keyed by parameter name (program, programHash,
    /// args, cwd).
    /// </summary>
    public required IReadOnlyDictionary<string, string> CanonicalParameters { get; init; }
}
