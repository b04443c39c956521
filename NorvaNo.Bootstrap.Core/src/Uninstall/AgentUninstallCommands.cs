/*
 * Uninstalls an agent in steps and deletes its home directory, reporting whether the removal was
 * clean. The public entry points pass the real resolvers, process runner and retrying directory
 * delete into the Core methods, which only call what they are given. For OpenClaw, the Core method
 * runs the agent's own uninstall, then either stops the Docker Compose stack or removes the global
 * npm package, and then deletes the home. For Hermes, it runs the launcher's uninstall and then
 * deletes HERMES_HOME. Command output is collected into one newline-joined string, and paths that
 * the delete could not remove are returned as the deferred list.
 */
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.Prerequisites;

namespace NorvaNo.Bootstrap.Core.Uninstall;

/// <summary>
/// Runs each agent's <b>own</b> uninstall, then deletes the agent's home directory best-effort.
/// </summary>
public static class AgentUninstallCommands
{
    /// <summary>
    /// Limit for the agent CLI's own uninstall and for the Docker Compose step; package-manager
    /// steps get the longer limit below.
    /// </summary>
    private static readonly TimeSpan CliTimeout = TimeSpan.FromSeconds(120);
    private static readonly TimeSpan PackageManagerTimeout = TimeSpan.FromSeconds(300);
    /// <summary>argv (no shell): <c>openclaw uninstall --all --non-interactive --yes</c>.</summary>
    private const string OpenClawUninstallArgs = "uninstall --all --non-interactive --yes";
    /// <summary>
    /// Passed to the runner as one command string, so the leading `~` only works if the runner
    /// expands it.
    /// </summary>
    private const string DockerComposeDown = "docker compose -f ~/.openclaw/docker/docker-compose.yml down --remove-orphans";

    /// <summary>The default OpenClaw home (<c>%USERPROFILE%\.openclaw</c>).</summary>
    public static string GetOpenClawHome()
    {
        return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".openclaw");
    }

    /// <summary>
    /// Uninstalls all OpenClaw artifacts (channels, skills, plugins, workspace/agent state, service unit),
    /// removes its global CLI package, then deletes <c>%USERPROFILE%\.openclaw</c> best-effort.
    /// </summary>
    /// <returns>Whether the package + home delete were clean, the combined command output, and unlock backlog.</returns>
    public static Task<(bool Success, string Output, IReadOnlyList<string> DeferredUnlockPaths)> UninstallOpenClawAsync(
        OpenClawInstallMode mode, Action<string>? log, CancellationToken ct,
        string? dataDirectory = null)
    {
        // `resolveNpm` and `deleteHome` are injected (rather than calling the environment-probing
        // statics) so the orchestration is unit-testable on a headless host.
        return UninstallOpenClawCoreAsync(mode, log,
            buildUninstallCommand: () => OpenClawBinaryResolver.BuildCommand(OpenClawUninstallArgs, mode),
            resolveNpm: ResolveNpm,
            run: (command, timeout, token) => OpenClawService.RunCommandAsync(command, token, timeout),
            deleteHome: token => ScheduledDeletion.TryDeleteDirectoryWithRetryAsync(GetOpenClawHome(), 5, TimeSpan.FromMilliseconds(500), token),
            npmPrefix: NorvaNo.Bootstrap.Core.Prerequisites.ManagedOpenClawNpmEnvironment.GetPrefix(dataDirectory),
            ct: ct);
    }

    /// <summary>
    /// Each step except cancellation is best-effort. The result is only false when the npm removal
    /// or the home delete fails, or when Docker Compose fails. A non-zero exit from `openclaw
    /// uninstall` never affects the result.
    /// </summary>
    internal static async Task<(bool Success, string Output, IReadOnlyList<string> DeferredUnlockPaths)> UninstallOpenClawCoreAsync(
        OpenClawInstallMode mode,
        Action<string>? log,
        Func<string> buildUninstallCommand,
        Func<string?> resolveNpm,
        Func<string, TimeSpan, CancellationToken, Task<(int ExitCode, string Output)>> run,
        Func<CancellationToken, Task<(bool Success, IReadOnlyList<string> Deferred)>> deleteHome,
        string? npmPrefix,
        CancellationToken ct)
    {
        // Holds each step's non-blank output in the order the steps ran; it is joined at the end.
        var output = new List<string>();

        var uninstallCommand = buildUninstallCommand();
        log?.Invoke($"Running: {uninstallCommand}");
        try
        {
            // If the runner throws an OperationCanceledException while `ct` has not been cancelled
            // (a timeout, for example), the general catch below logs it and the method goes on.
            var (exitCode, text) = await run(uninstallCommand, CliTimeout, ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(text)) output.Add(text);
            if (exitCode != 0)
                log?.Invoke($"'openclaw uninstall' exited {exitCode} (continuing).");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation requested by the caller stops the uninstall, and in that case no
            // home delete happens.
            throw;
        }
        catch (Exception ex)
        {
            log?.Invoke($"'openclaw uninstall' failed: {ex.Message} (continuing).");
        }

        // In Compose mode there is no global npm package, so this branch never returns to the npm
        // step below.
        if (mode == OpenClawInstallMode.DockerCompose)
        {
            log?.Invoke($"Running: {DockerComposeDown}");
            try
            {
                var (dc, dcText) = await run(DockerComposeDown, CliTimeout, ct).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(dcText)) output.Add(dcText);
                if (dc != 0)
                {
                    log?.Invoke($"docker compose down exited {dc}.");
                    // A failed `down` returns early without deleting the home, so the deferred
                    // list is empty.
                    return (false, string.Join(System.Environment.NewLine, output), Array.Empty<string>());
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                log?.Invoke($"docker compose down failed: {ex.Message}");
                return (false, string.Join(System.Environment.NewLine, output), Array.Empty<string>());
            }

            // Passes `true` because Compose mode has no package to fail on, so the result rests on
            // the home delete alone.
            return await FinishOpenClawAsync(true, output, log, deleteHome, ct).ConfigureAwait(false);
        }

        // Stays true when npm cannot be found, so a missing npm does not fail the uninstall.
        var packageRemoved = true;
        var npm = resolveNpm();
        if (string.IsNullOrWhiteSpace(npm))
        {
            log?.Invoke("npm not found; skipping 'npm uninstall -g openclaw'.");
        }
        else
        {
            // `--prefix` is added only when a managed prefix is given. For example, npm at
            // `/usr/bin/npm` with prefix `/data/npm` gives `"/usr/bin/npm" uninstall -g openclaw
            // --prefix "/data/npm"`.
            var prefixArg = string.IsNullOrWhiteSpace(npmPrefix) ? string.Empty : $" --prefix \"{npmPrefix}\"";
            var npmCommand = $"\"{npm}\" uninstall -g openclaw{prefixArg}";
            log?.Invoke($"Running: {npmCommand}");
            try
            {
                // Uses the package-manager limit, not the CLI limit.
                var (exitCode, text) = await run(npmCommand, PackageManagerTimeout, ct).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(text)) output.Add(text);
                if (exitCode != 0)
                {
                    log?.Invoke($"npm uninstall exited {exitCode}.");
                    packageRemoved = false;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                log?.Invoke($"npm uninstall failed: {ex.Message}");
                packageRemoved = false;
            }
        }

        return await FinishOpenClawAsync(packageRemoved, output, log, deleteHome, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared final step for both OpenClaw paths. It always runs the delete, even after a failed
    /// npm removal, and it folds both outcomes into one flag.
    /// </summary>
    private static async Task<(bool Success, string Output, IReadOnlyList<string> DeferredUnlockPaths)> FinishOpenClawAsync(bool packageRemoved, List<string> output,
        Action<string>? log, Func<CancellationToken, Task<(bool Success, IReadOnlyList<string> Deferred)>> deleteHome, CancellationToken ct)
    {
        log?.Invoke($"Deleting {GetOpenClawHome()}");
        // No try/catch here, so an exception from the delete delegate reaches the caller.
        var (deleted, deferred) = await deleteHome(ct).ConfigureAwait(false);
        if (!deleted)
            log?.Invoke($"Could not fully delete {GetOpenClawHome()}.");

        // Deferred paths are returned even on success, so the caller can still finish deleting
        // locked files.
        return (packageRemoved && deleted, string.Join(System.Environment.NewLine, output), deferred);
    }

    /// <summary>Hermes self-uninstall: <c>hermes uninstall --full --yes</c>, then delete HERMES_HOME.</summary>
    public static Task<(bool Success, string Output, IReadOnlyList<string> DeferredUnlockPaths)> UninstallHermesAsync(
        NorvaNo.Bootstrap.Core.Agents.HermesHome home, Action<string>? log, CancellationToken ct)
    {
        // `resolveLauncher` and `deleteHome` are injected (rather than calling the
        // environment-probing statics or FileSystem directly) so the orchestration is unit-testable
        // on a headless host without touching the real user profile.
        return UninstallHermesCoreAsync(home, log,
            resolveLauncher: () => ResolveHermesLauncher(home),
            run: (command, timeout, token) => OpenClawService.RunCommandAsync(command, token, timeout),
            deleteHome: token => ScheduledDeletion.TryDeleteDirectoryWithRetryAsync(home.Root, 5, TimeSpan.FromMilliseconds(500), token),
            ct: ct);
    }

    /// <summary>
    /// Unlike the OpenClaw path, there is no package step. The result depends only on the home
    /// delete, and a failed or missing launcher only shows up in the log.
    /// </summary>
    internal static async Task<(bool Success, string Output, IReadOnlyList<string> DeferredUnlockPaths)> UninstallHermesCoreAsync(
        NorvaNo.Bootstrap.Core.Agents.HermesHome home, Action<string>? log,
        Func<string?> resolveLauncher, Func<string, TimeSpan, CancellationToken, Task<(int ExitCode, string Output)>> run,
        Func<CancellationToken, Task<(bool Success, IReadOnlyList<string> Deferred)>> deleteHome,
        CancellationToken ct)
    {
        var output = new List<string>();

        // If this returns null or blank, the uninstall command is skipped and only the directory
        // is removed.
        var launcher = resolveLauncher();
        if (!string.IsNullOrWhiteSpace(launcher))
        {
            var command = $"\"{launcher}\" uninstall --full --yes";
            log?.Invoke($"Running: {command}");
            try
            {
                // The Hermes uninstall is given the 300-second package-manager limit.
                var (exitCode, text) = await run(command, PackageManagerTimeout, ct).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(text)) output.Add(text);
                if (exitCode != 0)
                    log?.Invoke($"'hermes uninstall' exited {exitCode} (continuing).");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                log?.Invoke($"'hermes uninstall' failed: {ex.Message} (continuing).");
            }
        }
        else
        {
            log?.Invoke("Hermes launcher not found; deleting HERMES_HOME directly.");
        }

        log?.Invoke($"Deleting {home.Root}");
        // Runs whether or not the uninstall command succeeded, so leftover files are still
        // cleared.
        var (deleted, deferred) = await deleteHome(ct).ConfigureAwait(false);
        if (!deleted)
            log?.Invoke($"Could not fully delete {home.Root}.");

        return (deleted, string.Join(System.Environment.NewLine, output), deferred);
    }

    private static string? ResolveNpm()
    {
        // On macOS the PATH is extended first, because the lookup below relies on it.
        if (OperatingSystem.IsMacOS())
            PrerequisiteDetector.EnrichPathForMacOS();
        // Returns null or blank when npm cannot be found, which makes the caller skip the npm
        // uninstall.
        return PrerequisiteDetector.FindBinaryExtended("npm");
    }

    /// <summary>
    /// Resolves the Hermes launcher executable, preferring PATH/extended lookup and falling back to
    /// the known launcher path under HERMES_HOME. Returns <c>null</c> when it is absent.
    /// </summary>
    private static string? ResolveHermesLauncher(NorvaNo.Bootstrap.Core.Agents.HermesHome home)
    {
        if (OperatingSystem.IsMacOS())
            PrerequisiteDetector.EnrichPathForMacOS();

        var found = PrerequisiteDetector.FindBinaryExtended("hermes");
        if (!string.IsNullOrWhiteSpace(found))
            return found;

        // Used only when the PATH lookup finds nothing; the launcher file under the Hermes home
        // must exist on disk.
        return File.Exists(home.LauncherPath) ? home.LauncherPath : null;
    }
}
