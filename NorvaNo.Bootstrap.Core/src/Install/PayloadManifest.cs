using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace NorvaNo.Bootstrap.Core.Install;

/// <summary>
/// Lexicographically ordered SHA-256 manifest of a payload directory tree, shared by every
/// platform bootstrapper. Each line is <c>&lt;64-hex&gt;</c>, two spaces, <c>&lt;relative/path&gt;</c>,
/// followed by LF.
/// </summary>
public static class PayloadManifest
{
    /// <summary>Build a manifest of every file under <paramref name="rootDir"/> (recursive).</summary>
    public static string Compute(string rootDir)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDir);
        var fullRoot = Path.GetFullPath(rootDir);
        var lines = new List<string>();

        // Relative paths use '/' even on Windows, so a manifest computed on one platform verifies
        // on another.
        foreach (var file in Directory.EnumerateFiles(fullRoot, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(fullRoot, file).Replace('\\', '/');
            lines.Add($"{HashFile(file)}  {rel}");
        }

        // An ordinal sort gives a byte-stable order independent of culture and enumeration order,
        // so two manifests of the same tree compare equal as text.
        lines.Sort(StringComparer.Ordinal);
        var sb = new StringBuilder();
        foreach (var line in lines)
            sb.Append(line).Append('\n');
        return sb.ToString();
    }

    /// <summary>Parse a manifest into <c>(relativePath, expectedSha256)</c> pairs.</summary>
    public static IReadOnlyList<(string RelPath, string Sha256)> Parse(string manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        var result = new List<(string, string)>();
        foreach (var rawLine in manifest.Split('\n'))
        {
            // Tolerates CRLF manifests, e.g. ones rewritten by a Windows checkout.
            var line = rawLine.TrimEnd('\r');
            if (line.Length == 0)
                continue;
            // 66 is the 64 hex digits plus the two-space separator; shorter lines are dropped
            // silently rather than rejected.
            if (line.Length < 66)
                continue;

            var hash = line[..64];
            // TrimStart removes the separator but would also remove leading spaces that are part
            // of a file name.
            var path = line[64..].TrimStart();
            result.Add((path, hash));
        }
        return result;
    }

    /// <summary>
    /// Verify a payload directory against an expected manifest; returns mismatch descriptions,
    /// empty when the payload is intact.
    /// </summary>
    public static IReadOnlyList<string> Verify(string rootDir, string manifest)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDir);
        var fullRoot = Path.GetFullPath(rootDir);
        var issues = new List<string>();

        // Only listed files are checked; extra files in the directory are not reported.
        foreach (var (relPath, expectedHash) in Parse(manifest))
        {
            var target = Path.Combine(fullRoot, relPath.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(target))
            {
                issues.Add($"missing: {relPath}");
                continue;
            }
            // The comparison ignores case, so a manifest written with uppercase hex still matches
            // the lowercase output of HashFile.
            if (!string.Equals(HashFile(target), expectedHash, StringComparison.OrdinalIgnoreCase))
                issues.Add($"hash mismatch: {relPath}");
        }
        return issues;
    }

    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
