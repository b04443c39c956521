namespace NorvaNo.Bootstrap.Core.Prerequisites;

/// <summary>
/// The Git an installer's child process gets: its folder goes in front of PATH, and a bundled
/// Git also gets its exec path and system config location.
/// </summary>
public sealed record ManagedGitEnvironment(
    ManagedGitEnvironmentSource Source,
    string GitPath,
    string ObservedVersion,
    string? ExecPath = null)
{
    /// <summary>A copy of <paramref name="environment"/> with this Git applied.</summary>
    public IReadOnlyDictionary<string, string> ApplyTo(IReadOnlyDictionary<string, string> environment)
    {
        ArgumentNullException.ThrowIfNull(environment);

        var comparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        var result = new Dictionary<string, string>(environment, comparer);
        var path = result.TryGetValue("PATH", out var given) ? given : System.Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        var gitDir = Path.GetDirectoryName(GitPath)!;
        result["PATH"] = string.IsNullOrEmpty(path) ? gitDir : gitDir + Path.PathSeparator + path;
        if (Source == ManagedGitEnvironmentSource.Bundled && !string.IsNullOrEmpty(ExecPath))
        {
            result["GIT_EXEC_PATH"] = ExecPath;
        }

        return result;
    }
}
