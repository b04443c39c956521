/*
 * Finds which agent version is installed and caches the answer per agent. OpenClaw is asked of the
 * gateway callback when one was given, otherwise `npm ls` is run; Hermes is asked through its
 * launcher's `--version`. GetRunningVersionAsync serves a cache entry that has not expired,
 * otherwise calls DetectAsync and stores the result with the short expiry when it is null or empty
 * and the long one otherwise. Every detection path reduces raw text to a dotted-numeric token with
 * ExtractToken, which MeetsMinimum also uses to compare versions component by component.
 * Invalidate and InvalidateAll drop entries so the next call probes again.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.Prerequisites;

namespace NorvaNo.Bootstrap.Core.Tuning;

/// <summary>
/// Resolves the agent version actually on disk compiled defensively.
/// Memoized with a TTL so the Pre-Flight probe does not fork a process per agent per
/// second; a failed/absent probe is cached shorter than a good one.
/// </summary>
public sealed partial class AgentVersionProvider : IAgentVersionProvider
{
    private static readonly TimeSpan DefaultTtl = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan DefaultNegativeTtl = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Reaches only the default runner built in the constructor; an injected run delegate ignores
    /// it.
    /// </summary>
    private static readonly TimeSpan DefaultProbeTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The pattern needs at least one dot, so "v5" alone yields no token. The optional "v" is
    /// matched but left outside the captured group, and the pattern is unanchored, so the first
    /// such token anywhere in the text wins.
    /// </summary>
    private static readonly Regex DottedNumeric = new(@"v?(?<num>\d+(?:\.\d+)+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Guards only _cache, and is never held across an await.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<TuningAgent, CacheEntry> _cache = new();
    private readonly TimeSpan _ttl;
    private readonly TimeSpan _negativeTtl;
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<string?> _resolveNpm;
    private readonly Func<string?> _resolveHermes;
    private readonly Func<string, CancellationToken, Task<(int ExitCode, string Output)>> _run;
    /// <summary>
    /// When null, OpenClaw detection goes straight to npm.
    /// </summary>
    private readonly Func<TuningAgent, CancellationToken, Task<string?>>? _gatewayReportedVersion;

    /// <summary>
    /// Probes npm (the managed Node folder first, then PATH) and the Hermes launcher (its
    /// install, then PATH).
    /// </summary>
    public AgentVersionProvider() : this(ResolveNpm, ResolveHermes, null, DefaultProbeTimeout) { }

    private static string? ResolveNpm()
    {
        var npm = OperatingSystem.IsWindows() ? "npm.cmd" : "npm";
        var managed = ManagedNodeEnvironment.GetManagedBinDir();
        // The managed npm is used only if the file exists there; otherwise a PATH lookup runs, and
        // a null from it makes DetectOpenClawAsync return empty.
        return managed is not null && File.Exists(Path.Combine(managed, npm)) ? Path.Combine(managed, npm) : PrerequisiteDetector.FindBinary(npm);
    }

    private static string? ResolveHermes()
    {
        var launcher = NorvaNo.Bootstrap.Core.Agents.HermesHome.Resolve().LauncherPath;
        // Falls back to a PATH lookup when the resolved launcher file is absent.
        return File.Exists(launcher) ? launcher : PrerequisiteDetector.FindBinary(OperatingSystem.IsWindows() ? "hermes.exe" : "hermes");
    }

    internal AgentVersionProvider(
        Func<string?> resolveNpm,
        Func<string?> resolveHermes,
        Func<TuningAgent, CancellationToken, Task<string?>>? gatewayReportedVersion,
        TimeSpan probeTimeout,
        Func<string, CancellationToken, Task<(int ExitCode, string Output)>>? run = null,
        Func<DateTimeOffset>? now = null,
        TimeSpan? ttl = null,
        TimeSpan? negativeTtl = null)
    {
        _resolveNpm = resolveNpm ?? throw new ArgumentNullException(nameof(resolveNpm));
        _resolveHermes = resolveHermes ?? throw new ArgumentNullException(nameof(resolveHermes));
        _gatewayReportedVersion = gatewayReportedVersion;
        _run = run ?? ((cmd, ct) => OpenClawService.RunCommandAsync(cmd, ct, probeTimeout));
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _ttl = ttl ?? DefaultTtl;
        _negativeTtl = negativeTtl ?? DefaultNegativeTtl;
    }

    public async Task<string?> GetRunningVersionAsync(TuningAgent agent, CancellationToken ct = default)
    {
        lock (_gate)
        {
            // An entry counts only while its expiry is strictly later than now. Cached empty
            // results are hits too, so a missing agent keeps returning empty until its short
            // expiry passes.
            if (_cache.TryGetValue(agent, out var hit) && hit.ExpiresUtc > _now())
                return hit.Version;
        }

        // The lock is released during detection, so two concurrent misses for one agent each run a
        // probe and the later store wins.
        string? detected = await DetectAsync(agent, ct).ConfigureAwait(false);
        // With the defaults, a failed probe is retried after 30 seconds and a found version such
        // as "0.25.1" after 10 minutes.
        var expires = _now() + (string.IsNullOrEmpty(detected) ? _negativeTtl : _ttl);
        lock (_gate)
            _cache[agent] = new CacheEntry(detected, expires);
        return detected;
    }

    public void Invalidate(TuningAgent agent)
    {
        lock (_gate)
            _cache.Remove(agent);
    }

    public void InvalidateAll()
    {
        lock (_gate)
            _cache.Clear();
    }

    private async Task<string?> DetectAsync(TuningAgent agent, CancellationToken ct)
    {
        try
        {
            // Agents other than the two handled here get an empty string, which is then cached
            // like a failure.
            return agent switch
            {
                TuningAgent.OpenClaw => await DetectOpenClawAsync(ct).ConfigureAwait(false),
                TuningAgent.Hermes => await DetectHermesAsync(ct).ConfigureAwait(false),
                _ => string.Empty,
            };
        }
        catch
        {
            // Strictly defensive: any adapter exception is swallowed.
            return string.Empty;
        }
    }

    private async Task<string?> DetectOpenClawAsync(CancellationToken ct)
    {
        if (_gatewayReportedVersion is not null)
        {
            string? reported;
            try
            {
                // A throwing callback, or one whose answer has no dotted token, falls through to
                // npm instead of failing.
                reported = await _gatewayReportedVersion(TuningAgent.OpenClaw, ct).ConfigureAwait(false);
            }
            catch
            {
                reported = null;
            }

            string? fromGateway = ExtractToken(reported);
            if (!string.IsNullOrEmpty(fromGateway))
                return fromGateway;
        }

        string? npm = _resolveNpm();
        if (string.IsNullOrWhiteSpace(npm))
            return string.Empty;

        // The exit code is discarded, so output from a failing npm is still parsed. Output that
        // cannot be parsed gives null here and then an empty token.
        var (_, output) = await _run($"{Quote(npm)} ls -g openclaw --json --depth=0", ct).ConfigureAwait(false);
        return ExtractToken(ParseNpmLsVersion(output));
    }

    private async Task<string?> DetectHermesAsync(CancellationToken ct)
    {
        string? hermes = _resolveHermes();
        if (string.IsNullOrWhiteSpace(hermes))
            return string.Empty;

        // The token is the first dotted number in the output, e.g. "hermes v0.25.1 (build 7)"
        // gives "0.25.1".
        var (_, output) = await _run($"{Quote(hermes)} --version", ct).ConfigureAwait(false);
        return ExtractToken(output);
    }

    /// <summary>
    /// Extracts the openclaw version from {@code npm ls -g openclaw --json --depth=0} output:
    /// the top-level object's {@code dependencies.openclaw.version}. Null on malformed JSON or
    /// any unexpected shape - never throws.
    /// </summary>
    internal static string? ParseNpmLsVersion(string? npmLsJson)
    {
        if (string.IsNullOrWhiteSpace(npmLsJson))
            return null;

        try
        {
            using JsonDocument doc = JsonDocument.Parse(npmLsJson);
            // The kind checks come before each TryGetProperty because that call throws
            // InvalidOperationException on a non-object, which the JsonException handler would not
            // catch.
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("dependencies", out JsonElement deps)
                && deps.ValueKind == JsonValueKind.Object
                && deps.TryGetProperty("openclaw", out JsonElement pkg)
                && pkg.ValueKind == JsonValueKind.Object
                && pkg.TryGetProperty("version", out JsonElement ver)
                && ver.ValueKind == JsonValueKind.String)
            {
                return ver.GetString();
            }
        }
        catch (JsonException)
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// Pulls the first dotted-numeric token ({@code 2026.7.10} / {@code v0.25.1}) out of a raw
    /// string. Empty when there is none.
    /// </summary>
    internal static string ExtractToken(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        Match match = DottedNumeric.Match(text);
        return match.Success ? match.Groups["num"].Value : string.Empty;
    }

    /// <summary>
    /// True when {@code running} meets or exceeds {@code minimum} under dotted-numeric component
    /// comparison. Either side null/unparseable -> true (fail open: never block a start on an
    /// unknowable version).
    /// </summary>
    public static bool MeetsMinimum(string? running, string? minimum)
    {
        // Example: running "v2026.7.10" and minimum "2026.7" give [2026,7,10] and [2026,7]; the
        // third step compares 10 with 0, so the result is true.
        List<int> have = ParseComponents(ExtractToken(running));
        List<int> need = ParseComponents(ExtractToken(minimum));
        // An unreadable side returns true rather than blocking.
        if (have.Count == 0 || need.Count == 0)
            return true;

        int max = Math.Max(have.Count, need.Count);
        for (int i = 0; i < max; i++)
        {
            // Missing trailing components count as zero, so "1.2" meets "1.2.0".
            int a = i < have.Count ? have[i] : 0;
            int b = i < need.Count ? need[i] : 0;
            if (a != b)
                return a > b;
        }

        return true;
    }

    private static List<int> ParseComponents(string? dottedNumeric)
    {
        var components = new List<int>();
        if (string.IsNullOrEmpty(dottedNumeric))
            return components;

        foreach (string part in dottedNumeric.Split('.'))
        {
            // A component too large for int stops parsing at that point, e.g. "1.99999999999"
            // becomes [1]; "99999999999.1" becomes an empty list, so MeetsMinimum fails open.
            if (!int.TryParse(part, out int n))
                break;
            components.Add(n);
        }

        return components;
    }

    /// <summary>
    /// Mirrors <see cref="PrerequisiteDetector"/>'s Windows-App-Paths quoting guard: never
    /// compose a bare space-containing path onto a command line.
    /// </summary>
    private static string Quote(string path)
    {
        // Paths without spaces, or already starting with a quote, pass through unchanged.
        if (path.Contains(' ') && !path.StartsWith('"'))
            return "\"" + path + "\"";
        return path;
    }

    /// <summary>
    /// Stores null or empty versions as well, so failed probes are cached.
    /// </summary>
    private readonly record struct CacheEntry(string? Version, DateTimeOffset ExpiresUtc);
}
