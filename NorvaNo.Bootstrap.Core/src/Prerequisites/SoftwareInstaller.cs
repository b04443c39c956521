/*
 * Installs or starts host dependencies (Docker, Node.js and the .NET 10 ASP.NET Core runtime) by
 * picking a per-OS path at run time, then downloading installers or piping install scripts into a
 * shell. The public entry points branch on OperatingSystem checks into private platform methods.
 * Those methods share DownloadFileAsync, RunShellAsync, RunElevatedAsync and RunProcessAsync, and
 * every download goes through the one static HttpClient. Progress text flows out through the
 * optional callback. On macOS and Linux the Node.js path falls back to a managed runtime through
 * replaceable delegate fields that tests can swap. Most failures come back as a Fail result rather
 * than an exception.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;

namespace NorvaNo.Bootstrap.Core.Prerequisites;

using Environment = System.Environment;

/// <summary>
/// Automated/unattended installation of host dependencies. Unlike the other
/// prerequisite handlers — which only download an installer and wait for the
/// user to run it — this installer performs the install itself.
///
/// On Windows, Docker Desktop's own installer is the only supported path and
/// requires elevation, so it runs elevated via UAC. The .NET runtime is
/// installed with Microsoft's dotnet-install script.
///
/// Node.js is handled via unattended mechanisms:
///   • Windows:  official headless .msi via msiexec /qn, elevated via UAC
///   • macOS:    Homebrew (`brew install node@24`), falling back to a
///               managed Node.js runtime
///   • Linux:    NodeSource's setup script + `apt-get install nodejs` on
///               Debian/Ubuntu, falling back to a managed Node.js runtime
///
/// All install operations return an <see cref="InstallResult"/> for UI consumption.
/// </summary>
public static class SoftwareInstaller
{
    /// <summary>
    /// Static so every DownloadFileAsync call reuses one client and its connections instead of
    /// building a new one per install.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    /// <summary>
    /// Used only by the Windows MSI path to build the file name and URL; for example, on x64 it
    /// gives node-v24.15.0-x64.msi. The Homebrew and NodeSource paths ask for major version 24 by
    /// name instead.
    /// </summary>
    private const string NodeVersion = "24.15.0";

    /// <summary>Install Docker. Delegates to the platform implementation.</summary>
    public static async Task<InstallResult> InstallDockerAsync(
        Action<string>? onProgress = null, CancellationToken ct = default)
    {
        // Checks run in order Windows, macOS, Linux; any other OS gets a Fail result and no
        // install is attempted.
        if (OperatingSystem.IsWindows()) return await InstallDockerWindowsAsync(onProgress, ct).ConfigureAwait(false);
        if (OperatingSystem.IsMacOS()) return await InstallDockerMacAsync(onProgress, ct).ConfigureAwait(false);
        if (OperatingSystem.IsLinux()) return await InstallDockerLinuxAsync(onProgress, ct).ConfigureAwait(false);
        return Fail("Unsupported operating system.");
    }

    /// <summary>Start an installed-but-stopped Docker daemon. Not the same as installing it.</summary>
    public static async Task<InstallResult> StartDockerAsync(
        Action<string>? onProgress = null, CancellationToken ct = default)
    {
        // The Windows start is synchronous, so its result is returned directly without awaiting.
        if (OperatingSystem.IsWindows()) return StartDockerWindows(onProgress);
        if (OperatingSystem.IsMacOS()) return await StartDockerMacAsync(onProgress, ct).ConfigureAwait(false);
        if (OperatingSystem.IsLinux()) return await StartDockerLinuxAsync(onProgress, ct).ConfigureAwait(false);
        return Fail("Unsupported operating system.");
    }

    private static async Task<InstallResult> InstallDockerWindowsAsync(Action<string>? log, CancellationToken ct)
    {
        // Fixed file name in the temp directory, so each run overwrites the previous download.
        var tempPath = Path.Combine(Path.GetTempPath(), "DockerDesktopInstaller.exe");

        log?.Invoke("Downloading Docker Desktop installer...");
        // A failed download returns before any elevation prompt is shown.
        if (!await DownloadFileAsync(
                "https://desktop.docker.com/win/main/amd64/Docker%20Desktop%20Installer.exe",
                tempPath, log, ct).ConfigureAwait(false))
        {
            return Fail("Failed to download Docker Desktop installer.");
        }

        log?.Invoke("Running silent install (this may take several minutes)...");
        log?.Invoke("Note: This requires administrator privileges. A UAC prompt may appear.");
        // Runs through runas, so output is always empty here and a failure message carries only
        // the exit code. If the 10-minute limit passes, the wait throws
        // OperationCanceledException, which this method does not catch.
        var (exitCode, output) = await RunElevatedAsync(
            tempPath, "install --quiet --accept-license --backend=wsl-2",
            TimeSpan.FromMinutes(10), ct).ConfigureAwait(false);
        // Deleted before the exit code is checked, so the installer is removed on both success and
        // failure.
        TryDelete(tempPath);

        if (exitCode != 0)
            return Fail($"Docker Desktop installer exited with code {exitCode}.\n{output}");

        log?.Invoke("Starting Docker Desktop...");
        // A failed auto-start is only logged; the install still counts as a success.
        try
        {
            var dockerDesktopPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Docker", "Docker", "Docker Desktop.exe");

            Process.Start(new ProcessStartInfo
            {
                FileName = dockerDesktopPath,
                UseShellExecute = true
            });
            log?.Invoke("Docker Desktop starting. It may take a minute to initialize.");
        }
        catch
        {
            log?.Invoke("Could not auto-start Docker Desktop. Please start it manually.");
        }

        log?.Invoke("A system restart may be required for WSL2 to be fully available.");
        return Success();
    }

    private static async Task<InstallResult> InstallDockerMacAsync(Action<string>? log, CancellationToken ct)
    {
        // Homebrew is tried first. If it fails, control falls through to the DMG download rather
        // than returning Fail.
        if (PrerequisiteDetector.FindBinary("brew") is not null)
        {
            log?.Invoke("Installing Docker Desktop via Homebrew...");
            var (brewCode, brewOutput) = await RunShellAsync("brew install --cask docker", TimeSpan.FromMinutes(10), ct).ConfigureAwait(false);
            if (brewCode == 0)
            {
                log?.Invoke("Docker Desktop installed. Launch it from Applications to complete setup.");
                return Success();
            }
            log?.Invoke($"Homebrew install failed: {brewOutput}");
        }

        // Any architecture other than Arm64, such as x64, maps to the amd64 download.
        var arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "amd64";
        var url = $"https://desktop.docker.com/mac/main/{arch}/Docker.dmg";
        var dmgPath = Path.Combine(Path.GetTempPath(), "Docker.dmg");

        log?.Invoke("Downloading Docker Desktop DMG...");
        if (!await DownloadFileAsync(url, dmgPath, log, ct).ConfigureAwait(false))
            return Fail("Failed to download Docker Desktop DMG.");

        log?.Invoke("Mounting and installing...");
        // If the mount fails, the DMG is deleted before returning so no temp file is left behind.
        var (mountCode, _) = await RunShellAsync($"hdiutil attach \"{dmgPath}\" -nobrowse", TimeSpan.FromMinutes(2), ct).ConfigureAwait(false);
        if (mountCode != 0)
        {
            TryDelete(dmgPath);
            return Fail("Failed to mount Docker DMG.");
        }

        // Copy and detach are joined with &&, so the detach runs only after a successful copy, and
        // copyCode reports whichever step failed first.
        var (copyCode, copyOutput) = await RunShellAsync(
            "cp -R /Volumes/Docker/Docker.app /Applications/ && hdiutil detach /Volumes/Docker",
            TimeSpan.FromMinutes(3), ct).ConfigureAwait(false);
        // The DMG is removed after the copy attempt whatever its outcome.
        TryDelete(dmgPath);

        if (copyCode != 0) return Fail($"Failed to copy Docker.app: {copyOutput}");
        log?.Invoke("Docker Desktop installed. Launch it from Applications to complete setup.");
        return Success();
    }

    private static InstallResult StartDockerWindows(Action<string>? log)
    {
        // Same path the post-install auto-start uses; a missing executable returns Fail instead of
        // throwing from Process.Start.
        var dockerDesktopPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Docker", "Docker", "Docker Desktop.exe");

        if (!File.Exists(dockerDesktopPath))
            return Fail("Docker Desktop is installed but could not be located to start it.");

        try
        {
            // Success here means the process was launched, not that the Docker daemon is ready.
            Process.Start(new ProcessStartInfo
            {
                FileName = dockerDesktopPath,
                UseShellExecute = true
            });
            log?.Invoke("Starting Docker...");
            return Success();
        }
        catch (Exception ex)
        {
            return Fail($"Failed to start Docker: {ex.Message}");
        }
    }

    private static async Task<InstallResult> StartDockerMacAsync(Action<string>? log, CancellationToken ct)
    {
        log?.Invoke("Starting Docker...");
        // Exit code 0 from open means the launch was requested; daemon readiness is not checked.
        var (exitCode, output) = await RunProcessAsync("open", "-a Docker", TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
        return exitCode == 0 ? Success() : Fail($"Failed to start Docker: {output}");
    }

    private static async Task<InstallResult> StartDockerLinuxAsync(Action<string>? log, CancellationToken ct)
    {
        log?.Invoke("Starting Docker...");
        var (exitCode, output) = await RunShellAsync("sudo systemctl start docker", TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
        return exitCode == 0 ? Success() : Fail($"Failed to start Docker: {output}");
    }

    // =================== Linux ===================
    //
    // Docker's official convenience install script.
    private static async Task<InstallResult> InstallDockerLinuxAsync(Action<string>? log, CancellationToken ct)
    {
        log?.Invoke("Installing Docker Engine via official install script...");
        log?.Invoke("This requires sudo access.");

        // The exit code comes from sh, the last command in the pipe, with a 5-minute limit.
        var (exitCode, output) = await RunShellAsync(
            "curl -fsSL https://get.docker.com | sh", TimeSpan.FromMinutes(5), ct).ConfigureAwait(false);

        if (exitCode != 0)
            return Fail($"Docker install script failed:\n{output}");

        // Add current user to docker group
        var user = Environment.UserName;
        log?.Invoke($"Adding user '{user}' to the docker group...");
        // Single quotes in the name become '\'' so it stays one argument; for example O'Neil
        // becomes 'O'\''Neil'. The result is ignored, so a failed group change does not fail the
        // install.
        await RunShellAsync($"sudo usermod -aG docker '{user.Replace("'", "'\\''")}'", TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);

        log?.Invoke("Docker Engine installed. You may need to log out and back in for group membership to take effect.");
        return Success();
    }

    /// <summary>Install Node.js for the current operating system.</summary>
    public static async Task<InstallResult> InstallNodeAsync(
        Action<string>? onProgress = null, CancellationToken ct = default)
    {
        if (OperatingSystem.IsWindows()) return await InstallNodeWindowsAsync(onProgress, ct).ConfigureAwait(false);
        if (OperatingSystem.IsMacOS()) return await InstallNodeMacAsync(onProgress, ct).ConfigureAwait(false);
        if (OperatingSystem.IsLinux()) return await InstallNodeLinuxAsync(onProgress, ct).ConfigureAwait(false);
        return Fail("Unsupported operating system.");
    }

    // =================== Node.js: Windows ===================
    //
    // The official Windows MSI installed headless:
    //   msiexec /i node-<version>-<arch>.msi /qn /norestart
    private static async Task<InstallResult> InstallNodeWindowsAsync(Action<string>? log, CancellationToken ct)
    {
        // Worked example: on Arm64 this yields node-v24.15.0-arm64.msi, downloaded from the
        // v24.15.0 folder into the temp directory.
        var isArm64 = RuntimeInformation.ProcessArchitecture == Architecture.Arm64;
        var arch = isArm64 ? "arm64" : "x64";
        var msiFile = $"node-v{NodeVersion}-{arch}.msi";
        var downloadUrl = $"https://nodejs.org/dist/v{NodeVersion}/{msiFile}";
        var msiPath = Path.Combine(Path.GetTempPath(), msiFile);

        log?.Invoke($"Downloading Node.js v{NodeVersion} MSI installer ({arch})...");
        if (!await DownloadFileAsync(downloadUrl, msiPath, log, ct).ConfigureAwait(false))
            return Fail("Failed to download Node.js MSI.");

        // /qn — quiet, no UI; /norestart — don't reboot the machine
        log?.Invoke("Running silent install...");
        // The MSI path is quoted so a temp directory with spaces still reaches msiexec as one
        // argument.
        var (exitCode, output) = await RunElevatedAsync(
            "msiexec", $"/i \"{msiPath}\" /qn /norestart",
            TimeSpan.FromMinutes(5), ct).ConfigureAwait(false);
        // Removed before the exit code is checked, as with the Docker installer.
        TryDelete(msiPath);

        if (exitCode != 0)
            return Fail($"Node.js MSI installer exited with code {exitCode}.\n{output}");

        log?.Invoke("Node.js installed. PATH will be updated for new terminal sessions.");
        // Merges the registry PATH into this process so later lookups can find node without
        // restarting the app.
        RefreshWindowsPath();
        return Success();
    }

    // =================== Node.js: macOS ===================
    //
    // Primary: Homebrew. Fallback: a managed Node.js runtime.

    /// <summary>Test seam: production is <see cref="PrerequisiteDetector"/>'s brew locator.</summary>
    internal static Func<bool> HasHomebrew = () => PrerequisiteDetector.FindBinary("brew") is not null;

    internal static async Task<InstallResult> InstallNodeMacAsync(Action<string>? log, CancellationToken ct)
    {
        // Read through the seam so tests can force either branch without Homebrew being present.
        if (HasHomebrew())
        {
            log?.Invoke("Installing Node.js 24 via Homebrew...");
            var (exitCode, output) = await RunShellAsync("brew install node@24", TimeSpan.FromMinutes(5), ct).ConfigureAwait(false);
            if (exitCode == 0)
            {
                // The link step's exit code is ignored; the install still returns Success once
                // brew install has succeeded.
                await RunShellAsync("brew link --overwrite node@24", TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
                log?.Invoke("Node.js 24 installed via Homebrew.");
                return Success();
            }

            log?.Invoke($"Homebrew install failed: {output}. Installing a managed Node.js runtime...");
        }

        // No Homebrew (or Homebrew failed): managed Node.js runtime.
        return await InstallManagedNodeAsync(log, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Managed Node.js provisioning. Test seam: production is
    /// <see cref="ManagedNodeProvisioner"/>; tests substitute an in-memory result.
    /// </summary>
    internal static Func<Action<string>?, CancellationToken, Task<ManagedNodeResult>> ProvisionManagedNodeAsync =
        (log, ct) => new ManagedNodeProvisioner().EnsureAsync(msg => log?.Invoke(msg), ct);

    /// <summary>
    /// Test seam: runs NodeSource's setup script followed by
    /// <c>apt-get install nodejs</c>. Returns the shell's exit code.
    /// </summary>
    internal static Func<Action<string>?, CancellationToken, Task<int>> LinuxNodeSourceInstallAsync =
        async (log, ct) =>
        {
            // The && means apt-get runs only if the setup script succeeds. Only the exit code is
            // returned and the output is discarded. The -E flag keeps the caller's environment for
            // the piped script.
            var (code, _) = await RunShellAsync(
                "curl -fsSL https://deb.nodesource.com/setup_24.x | sudo -E bash - && sudo apt-get install -y nodejs",
                TimeSpan.FromMinutes(3), ct).ConfigureAwait(false);
            return code;
        };

    internal static async Task<InstallResult> InstallNodeLinuxAsync(Action<string>? log, CancellationToken ct)
    {
        log?.Invoke("Attempting Node.js install via NodeSource (Debian/Ubuntu)...");
        // Any nonzero code, including -1 from a start failure or a timeout in RunProcessAsync,
        // leads to the managed-runtime fallback.
        var exitCode = await LinuxNodeSourceInstallAsync(log, ct).ConfigureAwait(false);

        if (exitCode == 0)
        {
            log?.Invoke("Node.js installed via NodeSource.");
            return Success();
        }

        // NodeSource not supported (not Debian/Ubuntu) — fall back to the managed runtime.
        log?.Invoke("NodeSource unavailable (may not be Debian/Ubuntu). Installing a managed Node.js runtime...");
        return await InstallManagedNodeAsync(log, ct).ConfigureAwait(false);
    }

    private static async Task<InstallResult> InstallManagedNodeAsync(Action<string>? log, CancellationToken ct)
    {
        // A failed provision with a null Error still gets a readable generic message.
        var result = await ProvisionManagedNodeAsync(log, ct).ConfigureAwait(false);
        if (!result.Succeeded)
            return Fail(result.Error ?? "Failed to provision a managed Node.js runtime.");

        // Runs only after a successful provision, so this process's PATH can resolve the managed
        // node right away.
        ManagedNodeEnvironment.SeedCurrentProcessPath();
        return Success();
    }

    /// <summary>
    /// Install the .NET 10 ASP.NET Core runtime with Microsoft's dotnet-install
    /// script (PowerShell on Windows, bash elsewhere).
    /// </summary>
    public static async Task<InstallResult> InstallDotNetAsync(
        Action<string>? onProgress = null, CancellationToken ct = default)
    {
        // Every non-Windows OS, not only macOS and Linux, takes the Unix script path.
        if (OperatingSystem.IsWindows())
            return await InstallDotNetWindowsAsync(onProgress, ct).ConfigureAwait(false);

        return await InstallDotNetUnixAsync(onProgress, ct).ConfigureAwait(false);
    }

    private static async Task<InstallResult> InstallDotNetWindowsAsync(Action<string>? log, CancellationToken ct)
    {
        log?.Invoke("Downloading dotnet-install.ps1...");
        var scriptPath = Path.Combine(Path.GetTempPath(), "dotnet-install.ps1");
        if (!await DownloadFileAsync("https://dot.net/v1/dotnet-install.ps1", scriptPath, log, ct).ConfigureAwait(false))
            return Fail("Failed to download dotnet-install.ps1.");

        log?.Invoke("Installing .NET 10 ASP.NET Core runtime...");
        // Bypass lets the downloaded script run in this PowerShell process; channel 10.0 with
        // runtime aspnetcore picks the ASP.NET Core runtime, not the SDK.
        var (exitCode, output) = await RunProcessAsync(
            "powershell",
            $"-ExecutionPolicy Bypass -File \"{scriptPath}\" -Channel 10.0 -Runtime aspnetcore",
            TimeSpan.FromMinutes(5), ct).ConfigureAwait(false);
        // The script is removed before the exit code is checked.
        TryDelete(scriptPath);

        if (exitCode != 0)
            return Fail($"dotnet-install.ps1 failed:\n{output}");

        log?.Invoke(".NET 10 ASP.NET Core runtime installed.");
        RefreshWindowsPath();
        return Success();
    }

    private static async Task<InstallResult> InstallDotNetUnixAsync(Action<string>? log, CancellationToken ct)
    {
        log?.Invoke("Installing .NET 10 ASP.NET Core runtime via dotnet-install.sh...");
        // bash /dev/stdin runs the piped script and passes it the flags that follow. No PATH
        // refresh happens here, unlike the Windows path.
        var (exitCode, output) = await RunShellAsync(
            "curl -fsSL https://dot.net/v1/dotnet-install.sh | bash /dev/stdin --channel 10.0 --runtime aspnetcore",
            TimeSpan.FromMinutes(5), ct).ConfigureAwait(false);

        if (exitCode != 0)
            return Fail($"dotnet-install.sh failed:\n{output}");

        log?.Invoke(".NET 10 runtime installed to ~/.dotnet. PATH may need updating.");
        return Success();
    }

    // =================== Helpers ===================

    private static async Task<bool> DownloadFileAsync(string url, string destPath, Action<string>? log, CancellationToken ct)
    {
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body streams to disk
            // instead of being buffered in memory.
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // A non-success status throws and is caught below, turning it into a false return.
            response.EnsureSuccessStatusCode();

            // ContentLength can be null, for example with chunked responses; progress lines are
            // then skipped and only the completion line is logged.
            var totalBytes = response.Content.Headers.ContentLength;
            await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // File.Create replaces any file already at destPath.
            await using var file = File.Create(destPath);

            var buffer = new byte[81920];
            long downloaded = 0;
            int read;
            var lastReport = DateTimeOffset.MinValue;

            while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                downloaded += read;

                // Throttled to one line every two seconds. Because lastReport starts at MinValue,
                // the first chunk always reports.
                if (totalBytes > 0 && (DateTimeOffset.UtcNow - lastReport) > TimeSpan.FromSeconds(2))
                {
                    // Computed in long to avoid overflow; for example, 52428800 of 209715200 bytes
                    // gives 25. MB values use integer division, so they round down.
                    var pct = (int)(downloaded * 100 / totalBytes.Value);
                    log?.Invoke($"  Downloaded {downloaded / 1024 / 1024}MB / {totalBytes.Value / 1024 / 1024}MB ({pct}%)");
                    lastReport = DateTimeOffset.UtcNow;
                }
            }

            log?.Invoke($"  Download complete: {downloaded / 1024 / 1024}MB");
            return true;
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation through ct, is turned into a false return
            // and a log line rather than propagated.
            log?.Invoke($"  Download failed: {ex.Message}");
            return false;
        }
    }

    private static async Task<(int ExitCode, string Output)> RunShellAsync(string command, TimeSpan timeout, CancellationToken ct)
    {
        // On Windows the command follows /c unchanged. Elsewhere it is wrapped in double quotes
        // with inner quotes escaped, so it reaches bash as the single argument after -c; for
        // example, hdiutil attach "x" becomes -c "hdiutil attach \"x\"".
        var shell = OperatingSystem.IsWindows() ? "cmd.exe" : "/bin/bash";
        var args = OperatingSystem.IsWindows() ? $"/c {command}" : $"-c \"{command.Replace("\"", "\\\"")}\"";
        return await RunProcessAsync(shell, args, timeout, ct).ConfigureAwait(false);
    }

    // Elevation on Windows via UAC (Verb=runas), which pops a consent window
    // asking the user to approve admin rights. On macOS/Linux, uses sudo.
    private static async Task<(int ExitCode, string Output)> RunElevatedAsync(string fileName, string arguments, TimeSpan timeout, CancellationToken ct)
    {
        // runas needs UseShellExecute, which rules out redirected streams, so this branch can only
        // report an exit code.
        if (OperatingSystem.IsWindows())
        {
            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                UseShellExecute = true, // Required for Verb=runas (UAC elevation)
                Verb = "runas"
            };

            try
            {
                using var proc = Process.Start(psi);
                // Process.Start can return null without throwing; that case maps to exit code -1.
                if (proc is null) return (-1, "Failed to start elevated process.");

                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(timeout);
                // The linked source ends the wait at the caller's token or the timeout, whichever
                // comes first.
                await proc.WaitForExitAsync(cts.Token).ConfigureAwait(false);
                return (proc.ExitCode, string.Empty);
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                return (-1, "Installation cancelled - administrator access was denied.");
            }
        }

        // On macOS and Linux the program name is quoted and prefixed with sudo, and the command
        // then runs through RunShellAsync.
        return await RunShellAsync($"sudo \"{fileName}\" {arguments}", timeout, ct).ConfigureAwait(false);
    }

    private static async Task<(int ExitCode, string Output)> RunProcessAsync(
        string fileName, string arguments, TimeSpan timeout, CancellationToken ct)
    {
        try
        {
            // Both streams are redirected so the caller gets text output; UseShellExecute must be
            // false for redirection to work.
            var psi = new ProcessStartInfo(fileName, arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var proc = Process.Start(psi);
            if (proc is null) return (-1, "Failed to start process.");

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            // Both reads start before either is awaited, so a full stderr pipe cannot block the
            // child while stdout is being drained.
            var stdoutTask = proc.StandardOutput.ReadToEndAsync(cts.Token);
            var stderrTask = proc.StandardError.ReadToEndAsync(cts.Token);
            var stdout = await stdoutTask.ConfigureAwait(false);
            var stderr = await stderrTask.ConfigureAwait(false);
            // Waiting for exit after the reads finish makes ExitCode available on the next line.
            await proc.WaitForExitAsync(cts.Token).ConfigureAwait(false);
            // Stdout is preferred; stderr is returned only when stdout is blank or whitespace.
            return (proc.ExitCode, string.IsNullOrWhiteSpace(stdout) ? stderr : stdout);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return (-1, ex.Message);
        }
    }

    /// <summary>
    /// Refresh the current process's PATH from the registry on Windows,
    /// merging the machine and user PATH into the existing PATH so that
    /// directories added by an installer are visible to this process.
    /// </summary>
    internal static void RefreshWindowsPath()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            // A missing variable becomes an empty string, so the splits below yield no entries
            // instead of throwing.
            var machine = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine) ?? "";
            var user = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User) ?? "";
            var current = Environment.GetEnvironmentVariable("PATH") ?? "";

            // Case-insensitive, so entries such as C:\Tools and c:\tools are kept once and
            // existing entries are not duplicated.
            var set = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in current.Split(';', StringSplitOptions.RemoveEmptyEntries)) set.Add(e);
            foreach (var e in machine.Split(';', StringSplitOptions.RemoveEmptyEntries)) set.Add(e);
            foreach (var e in user.Split(';', StringSplitOptions.RemoveEmptyEntries)) set.Add(e);

            // Changes only this process's environment; the registry values are read but never
            // written back.
            Environment.SetEnvironmentVariable("PATH", string.Join(';', set));
        }
        catch { /* best-effort */ }
    }

    private static void TryDelete(string path)
    {
        // Errors are swallowed so cleanup can never turn a finished install into a failure.
        try { File.Delete(path); }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Success carries a null Error; callers should read Succeeded first.
    /// </summary>
    private static InstallResult Success() => new() { Succeeded = true };

    /// <summary>
    /// Every failure path builds its message here with Succeeded set to false.
    /// </summary>
    private static InstallResult Fail(string error) => new() { Succeeded = false, Error = error };
}
