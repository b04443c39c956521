/*
 * Probes the host for Docker, Node.js with npm, the .NET runtime, Git, Python and uv by locating
 * each executable and running it with version or info arguments, then turns some of the results
 * into blocking install, upgrade or start actions. Every lookup goes through FindBinaryExtended,
 * which tries PATH via ContainerEngineDetector.FindBinary first and then a list of fallback file
 * paths, where the first existing file wins; a Docker binary found only in a fallback location
 * also has its directory appended to the process PATH. All child processes run through RunAsync,
 * and GetVersionAsync keeps trimmed stdout only when the exit code is zero. Python and uv
 * detection take a replaceable SoftwareProbe delegate, and ManagedBinDirProvider is a mutable
 * static consulted on every node or npm fallback lookup. EnrichPathForMacOS changes the process
 * PATH and is meant to run before any detection so later lookups see the added directories.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace NorvaNo.Bootstrap.Core.Prerequisites;

using NorvaNo.Bootstrap.Core.Agents;
using NorvaNo.Bootstrap.Core.ContainerEngine;
using Environment = System.Environment;

/// <summary>
/// Detects all software prerequisites needed to run NorvaNo + OpenClaw + Hermes.
/// Uses multi-strategy detection with fallback paths for robustness.
/// </summary>
public static class PrerequisiteDetector
{
    /// <summary>
    /// Detect all prerequisites and return a full report with actionable items.
    /// </summary>
    public static async Task<PrerequisiteReport> DetectAllAsync(CancellationToken ct = default)
    {
        // Each detection is awaited before the next one starts, and each may spawn several child
        // processes, so the total time is the sum of all probes; Python and uv get a null probe,
        // which makes them use DefaultProbeAsync.
        var docker = await DetectDockerAsync(ct).ConfigureAwait(false);
        var node = await DetectNodeAsync(ct).ConfigureAwait(false);
        var dotnet = await DetectDotNetAsync(ct).ConfigureAwait(false);
        var git = await DetectGitAsync(ct).ConfigureAwait(false);
        var python = await DetectPythonAsync(null, ct).ConfigureAwait(false);
        var uv = await DetectUvAsync(null, ct).ConfigureAwait(false);

        // Actions come only from the Docker, Node and .NET statuses, in that order; the Git,
        // Python and uv statuses are carried in the report without adding actions here.
        var actions = new List<PrerequisiteAction>();
        actions.AddRange(GetDockerActions(docker));
        actions.AddRange(GetNodeActions(node));
        actions.AddRange(GetDotNetActions(dotnet));

        return new PrerequisiteReport
        {
            Docker = docker,
            Node = node,
            DotNet = dotnet,
            Git = git,
            Python = python,
            Uv = uv,
            Actions = actions
        };
    }

    /// <summary>
    /// Detect Docker Desktop (macOS/Windows) or Docker Engine (Linux).
    /// </summary>
    public static async Task<SoftwareStatus> DetectDockerAsync(CancellationToken ct = default)
    {
        // For "docker" this lookup may also append the binary's directory to the process PATH when
        // the file was found outside PATH.
        var binary = FindBinaryExtended("docker");
        if (binary is null)
        {
            // The not-installed status leaves Version, BinaryPath, IsRunning and Extras at their
            // defaults, which GetDockerActions handles by returning before it checks IsRunning.
            return new SoftwareStatus
            {
                Name = "Docker",
                IsInstalled = false
            };
        }

        var version = await GetVersionAsync(binary, "--version", ct).ConfigureAwait(false);
        // When the compose subcommand fails or prints nothing, composeVersion is null and Extras
        // stays null rather than holding an empty dictionary.
        var composeVersion = await GetVersionAsync(binary, "compose version --short", ct).ConfigureAwait(false);

        // Check if daemon is running
        var (exitCode, _) = await RunAsync(binary, "info --format {{.ServerVersion}}", ct).ConfigureAwait(false);
        // The format template prints only the server version, so exit code zero means the CLI
        // reached the daemon; the output is discarded, and any non-zero code leads to the
        // start-docker action.
        var isRunning = exitCode == 0;

        return new SoftwareStatus
        {
            Name = "Docker",
            IsInstalled = true,
            Version = version,
            BinaryPath = binary,
            IsRunning = isRunning,
            Extras = composeVersion is null ? null : new Dictionary<string, string>
            {
                ["ComposeVersion"] = composeVersion
            }
        };
    }

    /// <summary>
    /// Detect Node.js runtime and npm.
    /// </summary>
    public static async Task<SoftwareStatus> DetectNodeAsync(CancellationToken ct = default)
    {
        var binary = FindBinaryExtended("node");
        if (binary is null)
        {
            return new SoftwareStatus
            {
                Name = "Node.js",
                IsInstalled = false
            };
        }

        var version = await GetVersionAsync(binary, "--version", ct).ConfigureAwait(false);
        // Strip 'v' prefix if present
        var numVersion = version?.TrimStart('v').Split('.')[0];
        // The major version comes from the text before the first dot after stripping a leading
        // 'v': "v22.11.0" becomes "22.11.0", then "22", then 22. A null or non-numeric version
        // leaves major null, so the minimum check below fails.
        int? major = null;
        if (numVersion is not null && int.TryParse(numVersion, out var m))
        {
            major = m;
        }

        // npm is looked up on its own, so a node from PATH can pair with an npm from a fallback
        // path such as the managed directory.
        var npmBinary = FindBinaryExtended("npm");
        string? npmVersion = null;
        if (npmBinary is not null)
        {
            npmVersion = await GetVersionAsync(npmBinary, "--version", ct).ConfigureAwait(false);
        }

        // Only the major number is compared, so 21.x gives false and 22.0.0 or 23.x gives true;
        // MinimumVersion is informational text and is not parsed. NpmInstalled is bool.ToString
        // output, "True" or "False", which GetNodeActions compares case-insensitively.
        return new SoftwareStatus
        {
            Name = "Node.js",
            IsInstalled = true,
            Version = version,
            BinaryPath = binary,
            MeetsMinimumVersion = major.HasValue && major.Value >= 22,
            MinimumVersion = "22.0.0",
            Extras = new Dictionary<string, string>
            {
                ["NpmInstalled"] = (npmBinary is not null).ToString(),
                ["NpmVersion"] = npmVersion ?? "not found",
                ["NpmPath"] = npmBinary ?? "not found"
            }
        };
    }

    /// <summary>
    /// Detect .NET SDK / Runtime.
    /// </summary>
    public static async Task<SoftwareStatus> DetectDotNetAsync(CancellationToken ct = default)
    {
        var binary = FindBinaryExtended("dotnet");
        if (binary is null)
        {
            return new SoftwareStatus
            {
                Name = ".NET Runtime",
                IsInstalled = false
            };
        }

        var version = await GetVersionAsync(binary, "--version", ct).ConfigureAwait(false);

        // Check for specific SDK/runtime versions
        var (exitCode, stdout) = await RunAsync(binary, "--list-runtimes", ct).ConfigureAwait(false);
        // The minimum is judged from the runtime list, not from Version: a line such as
        // "Microsoft.AspNetCore.App 10.0.1 [dir]" matches the substring, while a list holding only
        // 8.x or 9.x entries, a failed command or null output gives false.
        var hasAspNetCore10 = exitCode == 0 && stdout is not null
            && stdout.Contains("Microsoft.AspNetCore.App 10.", StringComparison.OrdinalIgnoreCase);

        return new SoftwareStatus
        {
            Name = ".NET Runtime",
            IsInstalled = true,
            Version = version,
            BinaryPath = binary,
            MeetsMinimumVersion = hasAspNetCore10,
            MinimumVersion = "10.0.0"
        };
    }

    /// <summary>
    /// Detect Git.
    /// </summary>
    public static async Task<SoftwareStatus> DetectGitAsync(CancellationToken ct = default)
    {
        var binary = FindBinaryExtended("git");
        if (binary is null)
        {
            return new SoftwareStatus
            {
                Name = "Git",
                IsInstalled = false
            };
        }

        var version = await GetVersionAsync(binary, "--version", ct).ConfigureAwait(false);

        // Once git is found it always counts as meeting the minimum, even when the version command
        // failed and Version is null.
        return new SoftwareStatus
        {
            Name = "Git",
            IsInstalled = true,
            Version = version,
            BinaryPath = binary,
            MeetsMinimumVersion = true // Any modern git works
        };
    }

    /// <summary>
    /// A probe returns (null, null) when nothing is found; a found binary can still come back with
    /// a null version. A null fallback list means the built-in candidates for that name.
    /// </summary>
    public delegate Task<(string? Binary, string? Version)> SoftwareProbe(
        string binaryName,
        IEnumerable<string>? fallbackCandidates,
        CancellationToken ct);

    /// <summary>
    /// The candidate sequence is passed through unchanged, so null selects GetFallbackCandidates
    /// and a non-null list replaces it entirely.
    /// </summary>
    private static async Task<(string? Binary, string? Version)> DefaultProbeAsync(
        string binaryName,
        IEnumerable<string>? fallbackCandidates,
        CancellationToken ct)
    {
        var binary = FindBinaryExtended(binaryName, fallbackCandidates);
        if (binary is null)
        {
            return (null, null);
        }

        var version = await GetVersionAsync(binary, "--version", ct).ConfigureAwait(false);
        return (binary, version);
    }

    /// <summary>
    /// Detect Python runtime. Tries <c>python3</c> first (Unix), falling back
    /// to <c>python</c>. Python is needed to run the Hermes Agent and is the
    /// language of the Hermes source — it must be present even when Hermes is
    /// bundled as a pre-built image.
    /// </summary>
    public static async Task<SoftwareStatus> DetectPythonAsync(
        SoftwareProbe? probe = null,
        CancellationToken ct = default)
    {
        probe ??= DefaultProbeAsync;

        // python is tried only when python3 has no binary at all; if python3 exists but its
        // version command fails, there is no fallback, and the null version makes
        // MeetsPythonMinimum return false.
        var (binary, version) = await probe("python3", null, ct).ConfigureAwait(false);
        if (binary is null)
        {
            (binary, version) = await probe("python", null, ct).ConfigureAwait(false);
        }

        if (binary is null)
        {
            // Unlike the other detectors, the not-installed Python status still reports
            // MinimumVersion so the required version can be shown alongside the missing tool.
            return new SoftwareStatus
            {
                Name = "Python",
                IsInstalled = false,
                MinimumVersion = "3.11.0"
            };
        }

        return new SoftwareStatus
        {
            Name = "Python",
            IsInstalled = true,
            Version = version,
            BinaryPath = binary,
            MeetsMinimumVersion = MeetsPythonMinimum(version),
            MinimumVersion = "3.11.0"
        };
    }

    /// <summary>
    /// Detect the <c>uv</c> Python package/env manager, which Hermes uses to
    /// manage its isolated Python environment. Probes the <c>bin</c> directory
    /// of the Hermes home so a uv installed there is detected even when it is
    /// not on PATH.
    /// </summary>
    public static async Task<SoftwareStatus> DetectUvAsync(
        SoftwareProbe? probe = null,
        CancellationToken ct = default)
    {
        probe ??= DefaultProbeAsync;
        // The single candidate is the bin directory under the HermesHome.Resolve() root. Because
        // the list is non-null, the built-in per-name list is not consulted for uv.
        var (binary, version) = await probe("uv", GetUvFallbackCandidates(), ct).ConfigureAwait(false);

        if (binary is null)
        {
            return new SoftwareStatus
            {
                Name = "uv",
                IsInstalled = false
            };
        }

        // uv is single-binary and not versioned against a minimum by us.
        return new SoftwareStatus
        {
            Name = "uv",
            IsInstalled = true,
            Version = version,
            BinaryPath = binary,
            MeetsMinimumVersion = true
        };
    }

    /// <summary>
    /// Parse a python version string (<c>3.11.4</c>, <c>Python 3.11.4</c>, or
    /// similar) and decide whether it meets the documented minimum of 3.11.
    /// Unparseable or empty input is treated as <c>false</c> so callers do not
    /// silently mark a broken python as healthy.
    /// </summary>
    private static bool MeetsPythonMinimum(string? versionOutput)
    {
        if (string.IsNullOrWhiteSpace(versionOutput))
        {
            return false;
        }

        // Splitting on whitespace turns "Python 3.11.4" into "Python" and "3.11.4"; the first
        // token with at least two integer dot-parts decides the result, and any later tokens are
        // ignored.
        var tokens = versionOutput.Split(
            [' ', '\t', '\r', '\n'],
            StringSplitOptions.RemoveEmptyEntries);

        foreach (var token in tokens)
        {
            var parts = token.Split('.');
            if (parts.Length >= 2 &&
                int.TryParse(parts[0], out var major) &&
                int.TryParse(parts[1], out var minor))
            {
                // Worked cases: "3.10.12" gives 3 and 10, so false; "3.11.4" gives true; "4.0"
                // gives true through major > 3. "Python 3" has no token with two parts, so the
                // loop ends and returns false.
                return major > 3 || (major == 3 && minor >= 11);
            }
        }
        return false;
    }

    private static IEnumerable<string> GetUvFallbackCandidates()
    {
        var home = HermesHome.Resolve();
        var binaryName = OperatingSystem.IsWindows() ? "uv.exe" : "uv";
        return [Path.Combine(home.Root, "bin", binaryName)];
    }

    // --- Action generation ---

    private static IEnumerable<PrerequisiteAction> GetDockerActions(SoftwareStatus status)
    {
        // A missing Docker yields only the install action; yield break skips the running check
        // because IsRunning is unset for a missing binary.
        if (!status.IsInstalled)
        {
            yield return new PrerequisiteAction
            {
                ActionId = "install-docker",
                Label = "Install Docker",
                Description = "Docker is required to run the NorvaNo Gateway. Install Docker Desktop (Windows/macOS) or Docker Engine (Linux).",
                Severity = "blocking",
                HelpUrl = GetDockerInstallUrl(),
                CanAutoInstall = true,
                InstallCommand = OperatingSystem.IsWindows()
                        ? "Download & run Docker Desktop silent installer"
                        : OperatingSystem.IsMacOS()
                            ? "Install via Homebrew or download DMG"
                            : "curl -fsSL https://get.docker.com | sh"
            };
            yield break;
        }

        // "!= true" treats both false and null as not running, so an unknown daemon state still
        // produces the start action.
        if (status.IsRunning != true)
        {
            yield return new PrerequisiteAction
            {
                ActionId = "start-docker",
                Label = "Start Docker",
                Description = "Docker is installed but not running. Start Docker Desktop or the Docker service.",
                Severity = "blocking",
                InstallCommand = "Start Docker",
                CanAutoInstall = true
            };
        }
    }

    private static IEnumerable<PrerequisiteAction> GetNodeActions(SoftwareStatus status)
    {
        // A missing Node yields only the install action, so the version and npm checks below never
        // run against an empty status.
        if (!status.IsInstalled)
        {
            yield return new PrerequisiteAction
            {
                ActionId = "install-nodejs",
                Label = "Install Node.js",
                Description = "Node.js 22+ is required to install and run OpenClaw. npm is included with Node.js.",
                Severity = "blocking",
                HelpUrl = "https://nodejs.org/en/download",
                CanAutoInstall = true,
                InstallCommand = OperatingSystem.IsWindows()
                        ? "Download & run Node.js MSI silent installer"
                        : OperatingSystem.IsMacOS()
                            ? "Install via Homebrew or fnm"
                            : "Install via NodeSource or fnm"
            };
            yield break;
        }

        // "!= true" also covers an unparsable version, so the upgrade action can appear with an
        // empty or raw Version in its message.
        if (status.MeetsMinimumVersion != true)
        {
            yield return new PrerequisiteAction
            {
                ActionId = "upgrade-nodejs",
                Label = "Upgrade Node.js",
                Description = $"Node.js {status.Version} is installed but version 22+ is required. Upgrade Node.js.",
                Severity = "blocking",
                HelpUrl = "https://nodejs.org/en/download",
                CanAutoInstall = true,
                InstallCommand = OperatingSystem.IsWindows()
                        ? "Download & run Node.js MSI silent installer"
                        : OperatingSystem.IsMacOS()
                            ? "Install via Homebrew or fnm"
                            : "Install via NodeSource or fnm"
            };
        }

        // Check npm specifically — it may not be bundled
        if (!string.Equals(status.Extras?.GetValueOrDefault("NpmInstalled"), "True", StringComparison.OrdinalIgnoreCase))
        {
            // Reached for every installed Node, including after an upgrade action, so both can be
            // emitted together. A missing Extras dictionary, a missing key or the value "False"
            // all produce this action; it sets no install command or auto-install flag.
            yield return new PrerequisiteAction
            {
                ActionId = "install-npm",
                Label = "Install npm",
                Description = "npm was not found. It is normally included with Node.js - try reinstalling Node.js.",
                Severity = "blocking",
                HelpUrl = "https://nodejs.org/en/download"
            };
        }
    }

    private static IEnumerable<PrerequisiteAction> GetDotNetActions(SoftwareStatus status)
    {
        // A missing dotnet yields only the install action, and yield break keeps the runtime check
        // from running.
        if (!status.IsInstalled)
        {
            yield return new PrerequisiteAction
            {
                ActionId = "install-dotnet",
                Label = "Install .NET 10 Runtime",
                Description = "The .NET 10 runtime is required for the Executor and MCP bridge which run on the host. Install the ASP.NET Core 10 runtime.",
                Severity = "blocking",
                HelpUrl = "https://dotnet.microsoft.com/download/dotnet/10.0",
                CanAutoInstall = true,
                InstallCommand = "Install via official dotnet-install script"
            };
            yield break;
        }

        // This covers a dotnet that is found but lists no ASP.NET Core 10 runtime, or whose
        // runtime listing failed.
        if (status.MeetsMinimumVersion != true)
        {
            yield return new PrerequisiteAction
            {
                ActionId = "install-dotnet-runtime",
                Label = "Install .NET 10 ASP.NET Core Runtime",
                Description = $".NET SDK {status.Version} is installed but the ASP.NET Core 10 runtime is needed. Install it alongside your existing .NET installation.",
                Severity = "blocking",
                HelpUrl = "https://dotnet.microsoft.com/download/dotnet/10.0",
                CanAutoInstall = true,
                InstallCommand = "Install via official dotnet-install script"
            };
        }
    }

    /// <summary>
    /// Yields at most one action, and only when Git is missing; an installed Git of any version
    /// yields nothing.
    /// </summary>
    private static IEnumerable<PrerequisiteAction> GetGitActions(SoftwareStatus status)
    {
        if (!status.IsInstalled)
        {
            yield return new PrerequisiteAction
            {
                ActionId = "install-git",
                Label = "Install Git",
                Description = "Git is required to build OpenClaw from source (needed until MCP support is in the published release).",
                Severity = "blocking",
                HelpUrl = "https://git-scm.com/downloads",
                CanAutoInstall = true,
                InstallCommand = OperatingSystem.IsWindows()
                    ? "winget install Git.Git"
                    : OperatingSystem.IsMacOS()
                        ? "xcode-select --install"
                        : "sudo apt-get install -y git || sudo dnf install -y git"
            };
        }
    }

    /// <summary>
    /// The platform checks run in order, so any OS that is neither Windows nor macOS gets the
    /// Engine install page.
    /// </summary>
    private static string? GetDockerInstallUrl()
    {
        if (OperatingSystem.IsWindows())
            return "https://docs.docker.com/desktop/install/windows-install/";
        if (OperatingSystem.IsMacOS())
            return "https://docs.docker.com/desktop/install/mac-install/";
        return "https://docs.docker.com/engine/install/";
    }

    /// <summary>
    /// On macOS, enriches the PATH environment variable with common JavaScript version manager
    /// binary directories. macOS GUI apps don't source shell profiles, so tools installed via
    /// Homebrew (<c>/opt/homebrew/bin</c>, <c>/usr/local/bin</c>) or fnm don't appear in the
    /// PATH that FindBinaryExtended inherits. Call this once at Control Center startup before
    /// running any prerequisite checks.
    /// </summary>
    public static void EnrichPathForMacOS()
    {
        // On every other platform this returns at once and leaves PATH untouched.
        if (!OperatingSystem.IsMacOS())
            return;

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // Directories to add: Homebrew, fnm shims, nvm root, .NET install dirs
        var candidateDirs = new[]
        {
            // Homebrew (Apple Silicon + Intel)
            "/opt/homebrew/bin",
            "/opt/homebrew/sbin",
            "/usr/local/bin",
            "/usr/local/sbin",
            // fnm shims (default install location)
            Path.Combine(home, ".local", "bin"),
            Path.Combine(home, ".local", "share", "fnm", "aliases", "default", "bin"), // fnm latest alias
            // nvm root
            Path.Combine(home, ".nvm", "versions", "node"),
            // .NET install directories
            "/usr/local/share/dotnet",
            Path.Combine(home, ".dotnet"),
        };

        // Append new dirs to PATH, skipping any already present and non-existent dirs
        var existing = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(':', StringSplitOptions.RemoveEmptyEntries)
            .ToHashSet(StringComparer.Ordinal);

        // The existing set serves both to skip duplicates and as the source of the new PATH value.
        var changed = false;
        foreach (var dir in candidateDirs)
        {
            // Directory.Exists runs first, so a missing directory is never added; HashSet.Add
            // returns false for an entry already present with the same ordinal spelling, so
            // duplicates do not set changed.
            if (Directory.Exists(dir) && existing.Add(dir))
                changed = true;
        }

        if (changed)
        {
            // Only reached when at least one directory was added; the value is set for the current
            // process, so lookups and child processes started afterwards see it.
            var newPath = string.Join(':', existing);
            Environment.SetEnvironmentVariable("PATH", newPath, EnvironmentVariableTarget.Process);
        }
    }

    /// <summary>
    /// Finds a binary using the lower-level container engine detector.
    /// </summary>
    public static string? FindBinary(string name) =>
        ContainerEngineDetector.FindBinary(name);

    /// <summary>
    /// Finds a binary on PATH, then checks common installation directories
    /// that may not be on PATH (e.g., Program Files, homebrew paths).
    /// </summary>
    public static string? FindBinaryExtended(string name) =>
        FindBinaryExtended(name, null);

    /// <summary>
    /// Finds a binary on PATH, then checks the supplied fallback candidate
    /// paths. When <paramref name="fallbackCandidates"/> is <c>null</c>, the
    /// built-in per-binary candidate list (<see cref="GetFallbackCandidates(string)"/>)
    /// is used.
    /// </summary>
    public static string? FindBinaryExtended(
        string name,
        IEnumerable<string>? fallbackCandidates)
    {
        // Null, empty or whitespace names throw ArgumentException before any lookup.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        // A PATH hit returns at once, so fallback paths are never checked and PATH is never
        // modified on this branch.
        var onPath = FindBinary(name);
        if (onPath is not null)
        {
            return onPath;
        }

        // ToList materialises the caller's sequence once; an empty but non-null list means no
        // fallbacks at all, not the built-in list.
        var candidates = fallbackCandidates?.ToList() ?? GetFallbackCandidates(name);
        // The first existing file in list order wins, so the order GetFallbackCandidates builds is
        // the priority order.
        var found = candidates.FirstOrDefault(File.Exists);
        if (found is null)
        {
            return null;
        }

        // When we found Docker in a fallback location, make it reachable for
        // any os.Exec-style invocations too (e.g. health checks call "docker"
        // directly, without a full path). MSI service-account installs often
        // install to Program Files without adding Docker to PATH.
        if (string.Equals(name, "docker", StringComparison.OrdinalIgnoreCase))
        {
            // Only Docker gets this PATH update; other tools found in fallback paths are returned
            // but stay unreachable by bare name.
            AddBinaryDirectoryToProcessPath(found);
        }

        return found;
    }

    /// <summary>
    /// Names with no case below, such as python or uv, get an empty list, so FindBinaryExtended
    /// returns null for them when they are not on PATH.
    /// </summary>
    internal static List<string> GetFallbackCandidates(string name)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var candidates = new List<string>();

        if (name is "node" or "npm")
        {
            // Managed Node dir. Always check this first: after installing
            // Node, the managed copy is what we want to use even if a system
            // Node exists somewhere else.
            var managedDir = ManagedBinDirProvider();
            // A null or blank result from the provider is skipped, so the managed entry is simply
            // absent rather than causing an error.
            if (!string.IsNullOrWhiteSpace(managedDir))
            {
                candidates.Add(Path.Combine(
                    managedDir,
                    OperatingSystem.IsWindows() ? name + ".exe" : name));
            }

            // Windows adds the Program Files nodejs folder, while macOS adds both Homebrew
            // prefixes, with /opt/homebrew before /usr/local.
            if (OperatingSystem.IsWindows())
            {
                candidates.Add(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "nodejs", $"{name}.exe"));
            }
            else if (OperatingSystem.IsMacOS())
            {
                candidates.Add("/opt/homebrew/bin/" + name);
                candidates.Add("/usr/local/bin/" + name);
            }

            // fnm default alias
            candidates.Add(Path.Combine(home, ".local", "share", "fnm", "aliases", "default", "bin", name));
        }

        // The per-user ~/.dotnet location is added before the system-wide directories on every OS.
        if (name == "dotnet")
        {
            candidates.Add(Path.Combine(home, ".dotnet", "dotnet"));
            if (OperatingSystem.IsWindows())
            {
                candidates.Add(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "dotnet", "dotnet.exe"));
            }
            else
            {
                candidates.Add("/usr/share/dotnet/dotnet");
                candidates.Add("/usr/local/share/dotnet/dotnet");
            }
        }

        // On Windows the two Program Files roots are checked before the per-user
        // LocalApplicationData copy; on macOS the app bundle path comes first.
        if (name == "docker")
        {
            if (OperatingSystem.IsWindows())
            {
                candidates.Add(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "Docker", "Docker", "resources", "bin", "docker.exe"));
                candidates.Add(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    "Docker", "Docker", "resources", "bin", "docker.exe"));
                candidates.Add(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs", "Docker", "Docker", "resources", "bin", "docker.exe"));
            }
            else if (OperatingSystem.IsMacOS())
            {
                candidates.Add("/Applications/Docker.app/Contents/Resources/bin/docker");
                candidates.Add("/opt/homebrew/bin/docker");
                candidates.Add("/usr/local/bin/docker");
                candidates.Add(Path.Combine(home, ".docker", "bin", "docker"));
            }
            else if (OperatingSystem.IsLinux())
            {
                candidates.Add("/usr/bin/docker");
                candidates.Add("/usr/local/bin/docker");
                candidates.Add("/snap/bin/docker");
                candidates.Add(Path.Combine(home, ".docker", "bin", "docker"));
            }
        }

        // brew candidates are available to callers of FindBinaryExtended, though none of the
        // detectors in this class ask for brew.
        if (name == "brew")
        {
            if (OperatingSystem.IsMacOS())
            {
                candidates.Add("/opt/homebrew/bin/brew");
                candidates.Add("/usr/local/bin/brew");
            }
            else if (OperatingSystem.IsLinux())
            {
                candidates.Add("/home/linuxbrew/.linuxbrew/bin/brew");
                candidates.Add(Path.Combine(home, ".linuxbrew", "bin", "brew"));
            }
        }

        // On macOS the Homebrew locations are checked before /usr/bin/git; Linux checks /usr/bin
        // first.
        if (name == "git")
        {
            if (OperatingSystem.IsWindows())
            {
                candidates.Add(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "Git", "cmd", "git.exe"));
            }
            else if (OperatingSystem.IsMacOS())
            {
                candidates.Add("/opt/homebrew/bin/git");
                candidates.Add("/usr/local/bin/git");
                candidates.Add("/usr/bin/git");
            }
            else
            {
                candidates.Add("/usr/bin/git");
                candidates.Add("/usr/local/bin/git");
            }
        }

        return candidates;
    }

    /// <summary>
    /// Appends the binary's directory to the end of the process PATH unless an equal entry already
    /// exists, so repeated Docker lookups add it at most once.
    /// </summary>
    private static void AddBinaryDirectoryToProcessPath(string binaryPath)
    {
        var directory = Path.GetDirectoryName(binaryPath);
        // A bare file name yields no directory, and nothing is appended.
        if (string.IsNullOrWhiteSpace(directory))
        {
            return;
        }

        var separator = OperatingSystem.IsWindows() ? ';' : ':';
        var currentPath = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        var normalizedDirectory = NormalizeDirectory(directory);

        foreach (var entry in currentPath.Split(separator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Both sides are normalised before comparison, so "C:\Tools\" matches "C:\Tools"; the
            // comparison ignores case only on Windows.
            if (string.Equals(NormalizeDirectory(entry), normalizedDirectory, GetPathComparison()))
            {
                return;
            }
        }

        // An empty or blank PATH becomes just the directory, which avoids a leading separator.
        var updatedPath = string.IsNullOrWhiteSpace(currentPath)
            ? directory
            : $"{currentPath}{separator}{directory}";

        // The two-argument overload changes the current process environment only, which is what
        // later bare "docker" invocations from this process inherit.
        Environment.SetEnvironmentVariable("PATH", updatedPath);
    }

    private static string NormalizeDirectory(string path)
    {
        // Only trailing separators are removed, so the root "/" becomes an empty string, while
        // embedded separators and case stay as they are.
        return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    private static StringComparison GetPathComparison()
    {
        return OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
    }

    /// <summary>
    /// Exit code zero with output such as "git version 2.x\n" returns the trimmed text; a non-zero
    /// exit or whitespace-only output returns null.
    /// </summary>
    private static async Task<string?> GetVersionAsync(string fileName, string arguments, CancellationToken ct)
    {
        var (exitCode, stdout) = await RunAsync(fileName, arguments, ct).ConfigureAwait(false);
        return exitCode == 0 && !string.IsNullOrWhiteSpace(stdout) ? stdout.Trim() : null;
    }

    private static Task<(int ExitCode, string? Stdout)> RunAsync(string fileName, string arguments, CancellationToken ct)
    {
        // Every probe in this class runs its process through this single method.
        return ContainerEngineDetector.RunCommandAsync(fileName, arguments, ct);
    }

    /// <summary>
    /// Internal and mutable so the managed directory lookup can be replaced; it is invoked on each
    /// node or npm fallback lookup rather than cached.
    /// </summary>
    internal static Func<string> ManagedBinDirProvider = () => ManagedNodeEnvironment.GetManagedBinDir();
}
