using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Bootstrap.Core.Walkthroughs;

/// <summary>
/// Launches the standalone walkthrough helper process, waits for it to
/// finish, and reads back the captured inputs.
/// </summary>
public static class WalkthroughLauncher
{
    /// <summary>
    /// Default maximum wall time before the launcher gives up waiting and
    /// kills the helper.
    /// </summary>
    private static readonly TimeSpan s_defaultTimeout = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Validation errors throw; a missing helper, a timeout, a cancellation or a missing result
    /// come back as a status instead of an exception.
    /// </summary>
    public static async Task<WalkthroughResult> RunAsync(
        WalkthroughDefinition definition,
        string? installDirectory = null,
        CancellationToken ct = default)
    {
        // Thrown synchronously, before any process or temp file is touched,
        // for malformed input (missing id/title/steps, non-http(s) links,
        // an input missing a key or with an unknown kind).
        WalkthroughValidation.Validate(definition);

        // The timeout starts counting here, so the fifteen minutes include writing the definition
        // and resolving the binary, not only the helper's run.
        using var timeoutCts = new CancellationTokenSource(s_defaultTimeout);
        // Linking lets one token carry both the caller's cancellation and the timeout into every
        // await below; which one fired is told apart afterwards from the two sources.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        var linkedToken = linkedCts.Token;

        // A fresh directory per run keeps concurrent walkthroughs from reading or deleting each
        // other's definition and result files.
        var tempDir = Path.Combine(
            Path.GetTempPath(),
            "norvano-walkthroughs",
            Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);

        var definitionPath = Path.Combine(tempDir, "definition.json");
        var resultPath = Path.Combine(tempDir, "result.json");

        try
        {
            // 1. Write definition.json.
            await using (var definitionStream = File.Create(definitionPath))
            {
                await JsonSerializer.SerializeAsync(
                    definitionStream,
                    definition,
                    WalkthroughJsonContext.Default.WalkthroughDefinition,
                    linkedToken).ConfigureAwait(false);
            }

            // 2. Resolve the helper binary.
            var resolved = ResolveWalkthroughBinary(installDirectory);
            if (resolved is null)
            {
                return new WalkthroughResult
                {
                    Status = "unavailable",
                    Error = "The walkthrough helper binary could not be found in the install bundle.",
                };
            }

            var (executable, bootstrapArg) = resolved.Value;

            // 3. Launch the helper with a visible window.
            var startInfo = new ProcessStartInfo
            {
                FileName = executable,
                UseShellExecute = false,
                CreateNoWindow = false,
            };

            // An empty bootstrap argument marks a native executable; for a dll it is the dll path
            // and must come before the helper's own flags.
            if (!string.IsNullOrEmpty(bootstrapArg))
                startInfo.ArgumentList.Add(bootstrapArg);
            startInfo.ArgumentList.Add("--definition");
            startInfo.ArgumentList.Add(definitionPath);
            startInfo.ArgumentList.Add("--result");
            startInfo.ArgumentList.Add(resultPath);

            var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Failed to start walkthrough process.");

            using (process)
            {
                // 4. Wait for the helper to exit, or for cancellation/timeout.
                //    Both cancellation and timeout surface as
                //    OperationCanceledException from WaitForExitAsync.
                try
                {
                    await process.WaitForExitAsync(linkedToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    if (!process.HasExited)
                    {
                        try
                        {
                            // Killing the whole tree also ends a managed helper's child when it
                            // was started through dotnet, which otherwise could outlive the
                            // launcher.
                            process.Kill(entireProcessTree: true);
                        }
                        catch
                        {
                            // The process may have exited between HasExited
                            // returning false and Kill being called, or the OS
                            // may refuse; either way there is nothing further
                            // to do here.
                        }
                    }

                    // Only the timeout source firing while the caller's token is still live counts
                    // as a timeout; if both fired, the caller's cancellation wins and the status
                    // is "cancelled".
                    var status = timeoutCts.IsCancellationRequested && !ct.IsCancellationRequested
                        ? "timeout"
                        : "cancelled";

                    return new WalkthroughResult
                    {
                        Status = status,
                        Error = status == "timeout"
                            ? $"Walkthrough timed out after {s_defaultTimeout.TotalMinutes:F0} minutes."
                            : null,
                    };
                }

                // The helper exiting without writing a result, for example when the user closes
                // the window, is reported as a cancellation rather than as an error.
                if (!File.Exists(resultPath))
                {
                    return new WalkthroughResult
                    {
                        Status = "cancelled",
                        Error = "No result produced",
                    };
                }

                // 5. Read back what the helper wrote.
                await using var resultStream = File.OpenRead(resultPath);
                // Malformed JSON in the result file throws out of this method; only a literal null
                // document reaches the empty-file fallback.
                var result = await JsonSerializer.DeserializeAsync(
                    resultStream,
                    WalkthroughJsonContext.Default.WalkthroughResult,
                    linkedToken).ConfigureAwait(false);

                return result ?? new WalkthroughResult
                {
                    Status = "cancelled",
                    Error = "Result file was empty.",
                };
            }
        }
        finally
        {
            try
            {
                // Recursive delete removes the definition and result together, including any
                // secret input values the helper wrote to the result.
                Directory.Delete(tempDir, true);
            }
            catch (Exception)
            {
                // Best-effort cleanup; a leftover temp dir should not mask
                // the real result (or exception) already produced above.
            }
        }
    }

    /// <summary>
    /// Resolves the walkthrough helper binary.
    /// Returns <c>null</c> if the binary is missing.
    /// </summary>
    /// <returns>
    /// A <c>(exe, bootstrapArg)</c> tuple. A native executable is run
    /// directly; a managed <c>NorvaNo.Walkthrough.dll</c> is run via the
    /// host <c>dotnet</c> with the dll path as its first argument.
    /// </returns>
    internal static (string FileName, string BootstrapArg)? ResolveWalkthroughBinary(
        string? installDirectory = null)
    {
        // Base directory of the running app, used for the sibling lookup and, in dev mode, as the
        // starting point of the repo-relative path.
        var appDir = AppContext.BaseDirectory;
        var exeName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? "NorvaNo.Walkthrough.exe"
            : "NorvaNo.Walkthrough";

        // Check the install location first (<installDirectory>/walkthrough/)
        // when one was given.
        if (!string.IsNullOrWhiteSpace(installDirectory))
        {
            // An install directory that has the component directory but neither file falls through
            // to the sibling lookup instead of failing.
            var installed = ResolveExeOrDll(
                MacBundleLayout.ResolveComponentDirectoryFromInstallRoot(installDirectory, "walkthrough"),
                exeName,
                "NorvaNo.Walkthrough.dll");
            if (installed is not null)
                return installed;
        }

        // Then the component directory relative to the app's own directory.
        var sibling = ResolveExeOrDll(
            MacBundleLayout.ResolveComponentDirectory(appDir, "walkthrough"),
            exeName,
            "NorvaNo.Walkthrough.dll");
        if (sibling is not null)
            return sibling;

        // In dev mode only, look for the build output in the repo.
        if (!IsDevMode())
            return null;

        // Trimming the trailing separator is needed so GetFileName returns the last folder name
        // instead of an empty string; for ".../bin/Debug/net11.0/" this gives tfm "net11.0" and
        // configuration "Debug".
        var trimmedAppDir = appDir.TrimEnd(Path.DirectorySeparatorChar);
        var tfm = Path.GetFileName(trimmedAppDir);
        var configuration = Path.GetFileName(Path.GetDirectoryName(trimmedAppDir));
        // Four levels up from <project>/bin/<configuration>/<tfm>, then the helper's matching
        // configuration and tfm, so a Debug host finds a Debug helper.
        var devCandidateDir = Path.GetFullPath(Path.Combine(
            appDir,
            "..", "..", "..", "..",  // <project>/bin/<configuration>/<tfm> -> repo root
            "NorvaNo.Walkthrough",
            "bin",
            configuration,
            tfm));

        var devExePath = Path.Combine(devCandidateDir, exeName);
        // As in ResolveExeOrDll, a native executable wins over the dll when both exist.
        if (File.Exists(devExePath))
            return (Path.GetFullPath(devExePath), "");

        var devDllPath = Path.Combine(devCandidateDir, "NorvaNo.Walkthrough.dll");
        if (File.Exists(devDllPath))
            return ("dotnet", Path.GetFullPath(devDllPath));

        return null;
    }

    private static (string FileName, string BootstrapArg)? ResolveExeOrDll(
        string? dir,
        string exeName,
        string dllName)
    {
        if (dir is null)
            return null;

        var exePath = Path.Combine(dir, exeName);
        if (File.Exists(exePath))
            return (Path.GetFullPath(exePath), "");

        var dllPath = Path.Combine(dir, dllName);
        if (File.Exists(dllPath))
            return ("dotnet", Path.GetFullPath(dllPath));

        return null;
    }

    private static bool IsDevMode() =>
        string.Equals(
            System.Environment.GetEnvironmentVariable("NORVANO_DEV_MODE"),
            "true",
            StringComparison.OrdinalIgnoreCase);
}
