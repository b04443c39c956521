/*
 * Exercises the URL canonicaliser and its domain allowlist. It also covers the exec-request
 * normaliser, which parses a JSON argv, hashes the program and clamps the timeout. Further tests
 * cover the out-of-scope analysis of paths and URLs against allowed roots and domains, and the
 * guard on tool and action pairs. Two temporary folders act as an allowed root and as a place
 * outside it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using NorvaNo.Common.Canonicalization;
using NorvaNo.Common.Validation;
using NorvaNo.Contracts.Tools;

namespace NorvaNo.Tests.Common;

/// <summary>UrlCanonicalizer, ArgvNormalizer and ArgumentGuard.</summary>
public sealed class CanonicalizationTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("norvano-exec-root-").FullName;
    private readonly string _outside = Directory.CreateTempSubdirectory("norvano-exec-outside-").FullName;

    public void Dispose()
    {
        Directory.Delete(_root, recursive: true);
        Directory.Delete(_outside, recursive: true);
    }

    [Fact]
    public void Url_IsCanonicalizedAndCheckedAgainstAllowlist()
    {
        // Scheme and host are lowercased, the host's trailing dot and the default port 443 are
        // dropped, and the fragment is removed, while path and query are kept.
        var canonical = UrlCanonicalizer.Canonicalize("HTTPS://API.Example.COM.:443/a/b?q=1#fragment", [".example.com"]);

        Assert.Equal("https://api.example.com/a/b?q=1", canonical);
        Assert.Throws<InvalidOperationException>(() => UrlCanonicalizer.Canonicalize("https://evil.test/", [".example.com"]));
    }

    /// <summary>
    /// Every case is refused: a non-HTTP scheme, embedded credentials, IPv4 and IPv6 literals, a
    /// host that merely ends in the allowed text without a dot boundary, and text that is not a
    /// URL.
    /// </summary>
    [Theory]
    [InlineData("ftp://example.com/file")]
    [InlineData("https://user:pw@example.com/")]
    [InlineData("http://127.0.0.1/")]
    [InlineData("http://[::1]/")]
    [InlineData("https://badexample.com/")]
    [InlineData("not a url")]
    public void Url_RefusesSchemesCredentialsIpLiteralsAndUnlistedHosts(string url)
        => Assert.Throws<InvalidOperationException>(() => UrlCanonicalizer.Canonicalize(url, [".example.com"]));

    /// <summary>
    /// An entry with a leading dot allows the domain and its subdomains; an entry without one
    /// allows only that exact host. Case and a trailing dot are ignored. An internationalised host
    /// matches its punycode form. Entries that are blank or only "." allow nothing.
    /// </summary>
    [Theory]
    [InlineData("api.example.com", ".example.com", true)]
    [InlineData("example.com", ".example.com", true)]
    [InlineData("badexample.com", ".example.com", false)]
    [InlineData("sub.example.com", "example.com", false)]
    [InlineData("Example.COM.", "example.com", true)]
    [InlineData("bücher.de", "xn--bcher-kva.de", true)]
    [InlineData("example.com", " ", false)]
    [InlineData("example.com", ".", false)]
    public void DomainAllowlist_MatchesExactOrDotSuffix(string host, string entry, bool allowed)
        => Assert.Equal(allowed, UrlCanonicalizer.IsDomainAllowed(host, [entry]));

    [Fact]
    public void ExecRequest_IsNormalizedClampedAndOutOfScopeAccessesFound()
    {
        var program = Path.Combine(_root, "tool");
        File.WriteAllBytes(program, [1, 2, 3]);
        // argv arrives in the raw request as a JSON array string.
        var raw = new Dictionary<string, string>
        {
            ["argv"] = JsonSerializer.Serialize(new[] { program, "--out=a=b", "-v", "--", "--keep=this" }),
            ["cwd"] = _root,
        };

        var normalized = ArgvNormalizer.NormalizeRequest(raw, [_root]);
        var analysis = ArgvNormalizer.CollectOutOfScopeAccesses(
            [Path.Combine(_outside, "data.txt"), "https://evil.test/x", "https://api.example.com/", "sub/in-scope.txt"],
            _root, [_root], [".example.com"]);

        // "--out=a=b" is split at the first '=' only, and arguments after "--" stay whole, so
        // "--keep=this" survives; the program path itself is not in Args.
        Assert.Equal(["--out", "a=b", "-v", "--", "--keep=this"], normalized.Args);
        // ProgramHash is the lowercase hex SHA-256 of the program file's bytes.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData([1, 2, 3])), normalized.ProgramHash);
        Assert.Equal("[\"--out\",\"a=b\",\"-v\",\"--\",\"--keep=this\"]", normalized.CanonicalParameters["args"]);
        // 9999 seconds is clamped to the 600 maximum.
        Assert.Equal("600", ArgvNormalizer.NormalizeTimeout("9999"));
        // The file outside the root is reported by its folder. api.example.com is allowed, and the
        // relative path resolves against the cwd inside the root, so neither of those is reported.
        Assert.Equal([_outside], analysis.OutOfScopeFolders);
        Assert.Equal(["evil.test"], analysis.OutOfScopeDomains);
        Assert.NotEmpty(analysis.ResolutionFingerprint);
    }

    /// <summary>
    /// The timeout falls back to 120 when missing or not a number, and is otherwise clamped into 1
    /// to 600: 0 becomes 1, and 601 becomes 600.
    /// </summary>
    [Theory]
    [InlineData(null, "120")]
    [InlineData("abc", "120")]
    [InlineData("0", "1")]
    [InlineData("600", "600")]
    [InlineData("601", "600")]
    public void Timeout_IsClampedOrDefaulted(string? raw, string expected)
        => Assert.Equal(expected, ArgvNormalizer.NormalizeTimeout(raw));

    /// <summary>
    /// PROGRAM and ROOT are swapped for the real program path and root at run time. The cases cover
    /// no argv, argv that is not JSON, an empty array, a control character, a null element, a
    /// relative cwd, no cwd, and a program name not found on PATH.
    /// </summary>
    [Theory]
    [InlineData(null, "ROOT")]
    [InlineData("ls -la", "ROOT")]
    [InlineData("[]", "ROOT")]
    [InlineData("[\"PROGRAM\",\"a\\u0001b\"]", "ROOT")]
    [InlineData("[\"PROGRAM\",null]", "ROOT")]
    [InlineData("[\"PROGRAM\"]", "relative/dir")]
    [InlineData("[\"PROGRAM\"]", null)]
    [InlineData("[\"no-such-program-on-path\"]", "ROOT")]
    public void ExecRequest_RefusesMalformedArgvAndCwd(string? argv, string? cwd)
    {
        var program = Path.Combine(_root, "tool");
        File.WriteAllBytes(program, [1]);
        var raw = new Dictionary<string, string>();
        if (argv is not null) raw["argv"] = argv.Replace("PROGRAM", program);
        if (cwd is not null) raw["cwd"] = cwd.Replace("ROOT", _root);

        Assert.Throws<InvalidOperationException>(() => ArgvNormalizer.NormalizeRequest(raw, [_root]));
    }

    [Fact]
    public void OutOfScope_ReportsMissingTargetByNearestAncestorAndRefusesOtherSchemes()
    {
        // Neither new nor deeper exists, so the missing target is reported by its nearest existing
        // ancestor, the outside folder.
        var analysis = ArgvNormalizer.CollectOutOfScopeAccesses(
            [Path.Combine(_outside, "new", "deeper", "a.txt")], _root, [_root], []);

        Assert.Equal([_outside], analysis.OutOfScopeFolders);
        // A non-HTTP URL makes the analysis throw rather than being reported as a domain.
        Assert.Throws<InvalidOperationException>(() => ArgvNormalizer.CollectOutOfScopeAccesses(
            ["ftp://example.com/x"], _root, [_root], [".example.com"]));
        Assert.Throws<InvalidOperationException>(() => ArgvNormalizer.NormalizeCanonical(
            new Dictionary<string, string> { ["program"] = "tool", ["cwd"] = _root }, [_root]));
    }

    /// <summary>
    /// Only the five pairs marked true are accepted; a null from Record.Exception means the guard
    /// accepted the pair.
    /// </summary>
    [Theory]
    [InlineData(ToolCategory.Filesystem, ToolAction.ReadText, true)]
    [InlineData(ToolCategory.Filesystem, ToolAction.Inspect, true)]
    [InlineData(ToolCategory.Filesystem, ToolAction.Preview, true)]
    [InlineData(ToolCategory.Screenshot, ToolAction.Display, true)]
    [InlineData(ToolCategory.Network, ToolAction.HttpFetch, true)]
    [InlineData(ToolCategory.Filesystem, ToolAction.WriteText, false)]
    [InlineData(ToolCategory.Network, ToolAction.ReadText, false)]
    [InlineData(ToolCategory.Process, ToolAction.Execute, false)]
    public void ArgumentGuard_AcceptsOnlyTheMvpCombinations(ToolCategory tool, ToolAction action, bool valid)
    {
        var exception = Record.Exception(() => ArgumentGuard.ValidateToolActionCombination(tool, action));
        Assert.Equal(valid, exception is null);
    }
}
