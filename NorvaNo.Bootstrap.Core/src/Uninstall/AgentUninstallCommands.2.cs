using NorvaNo.Bootstrap.Core.Agents;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.Prerequisites;

namespace NorvaNo.Bootstrap.Core.Uninstall;

/// <summary>
/// Runs an agent's own uninstall commands for the uninstaller's full teardown: OpenClaw via its
/// installed CLI plus a Docker Compose teardown or an npm-global uninstall, and Hermes via its
/// launcher <c>uninstall --full --yes</c> followed by deleting its <c>HERMES_HOME</c> tree.
/// A failed agent command is logged and teardown continues.
/// </summary>
public static class AgentUninstallCommands
{
    /// <summary>
    /// The agent's own CLI uninstall is bounded at two minutes; Docker Compose teardown shares this
    /// window.
    /// </summary>
    private static readonly TimeSpan CliTimeout = TimeSpan.FromSeconds(120);
    /// <summary>
    /// Package-manager work and the Hermes launcher's full uninstall get five minutes, since they
    /// can rebuild or remove many files.
    /// </summary>
    private static readonly TimeSpan PackageManagerTimeout = TimeSpan.FromSeconds(300);

    /// <summary>
    /// Runs <c>openclaw uninstall --all --non-interactive --yes</c> (a failure is logged and
    /// teardown continues), then for a Docker Compose install brings its containers down, and
    /// otherwise runs <c>npm uninstall -g openclaw</c> when npm is found. Output is combined and
    /// the call fails only if that second step fails.
    /// </summary>
    public static Task<(bool ok, string output)> UninstallOpenClawAsync(
        OpenClawInstallMode mode, Action<string>? log, CancellationToken ct) =>
        UninstallOpenClawCoreAsync(
            mode,
            log,
            () => OpenClawBinaryResolver.BuildCommand("uninstall --all --non-interactive --yes", mode),
            ResolveNpm,
            (command, timeout, token) => OpenClawService.RunCommandAsync(command, token, timeout),
            ct);

    /// <summary>
    /// Takes the command builder, npm lookup and runner as delegates so the sequence can be driven
    /// without real processes. The result is false only when the Compose or npm step fails or
    /// throws; the first CLI step never decides it.
    /// </summary>
    internal static async Task<(bool ok, string output)> UninstallOpenClawCoreAsync(
        OpenClawInstallMode mode,
        Action<string>? log,
        Func<string> buildUninstallCommand,
        Func<string?> resolveNpm,
        Func<string, TimeSpan, CancellationToken, Task<(int ExitCode, string Output)>> run,
        CancellationToken ct)
    {
        var output = new List<string>();

        // Declared nullable, but the result is passed on with the null-forgiving operator, so the
        // builder is expected to always return a command.
        string? native = buildUninstallCommand();
        log?.Invoke($"Running: {native}");
        try
        {
            var (exit, text) = await run(native!, CliTimeout, ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(text))
            {
                output.Add(text);
            }

            // Non-fatal: a failed CLI uninstall must not block the rest of the teardown.
            if (exit != 0)
            {
                log?.Invoke($"'openclaw uninstall' exited {exit} (continuing).");
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation requested by the caller propagates; any other exception, including a
            // timeout surfacing as a cancellation, is logged and teardown goes on.
            throw;
        }
        catch (Exception ex)
        {
            log?.Invoke($"'openclaw uninstall' failed: {ex.Message} (continuing).");
        }

        // A Docker Compose install has no global npm package to remove; its containers are
        // brought down instead.
        if (mode == OpenClawInstallMode.DockerCompose)
        {
            // The tilde is left for the shell the runner uses to expand; this path matches the
            // Compose install layout.
            const string dockerCommand =
                "docker compose -f ~/.openclaw/docker/docker-compose.yml down --remove-orphans";
            log?.Invoke($"Running: {dockerCommand}");
            try
            {
                var (composeExit, composeOut) = await run(dockerCommand, CliTimeout, ct).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(composeOut))
                {
                    output.Add(composeOut);
                }

                if (composeExit != 0)
                {
                    log?.Invoke($"docker compose down exited {composeExit}.");
                    // Output gathered so far, including the CLI step's, is still returned with the
                    // failure.
                    return (false, string.Join(System.Environment.NewLine, output));
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                log?.Invoke($"docker compose down failed: {ex.Message}");
                return (false, string.Join(System.Environment.NewLine, output));
            }

            return (true, string.Join(System.Environment.NewLine, output));
        }

        // Looked up only for non-Compose modes, and only after the CLI step, so a PATH change made
        // by the CLI step is visible here.
        string? npm = resolveNpm();
        if (string.IsNullOrWhiteSpace(npm))
        {
            log?.Invoke("npm not found; skipping 'npm uninstall -g openclaw'.");
            // A missing npm is not a failure: there is nothing that step could remove.
            return (true, string.Join(System.Environment.NewLine, output));
        }

        // The path is quoted so an npm location containing spaces stays one argument.
        string npmCommand = $"\"{npm}\" uninstall -g openclaw";
        log?.Invoke($"Running: {npmCommand}");

        try
        {
            // A package-manager uninstall gets the longer package-manager window, not the short CLI one.
            var (npmExit, npmOut) = await run(npmCommand, PackageManagerTimeout, ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(npmOut))
            {
                output.Add(npmOut);
            }

            if (npmExit != 0)
            {
                log?.Invoke($"npm uninstall exited {npmExit}.");
                return (false, string.Join(System.Environment.NewLine, output));
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            log?.Invoke($"npm uninstall failed: {ex.Message}");
            return (false, string.Join(System.Environment.NewLine, output));
        }

        return (true, string.Join(System.Environment.NewLine, output));
    }

    /// <summary>
    /// macOS GUI processes may start with a minimal PATH, so it is widened before searching for
    /// npm.
    /// </summary>
    private static string? ResolveNpm()
    {
        if (OperatingSystem.IsMacOS())
        {
            PrerequisiteDetector.EnrichPathForMacOS();
        }

        return PrerequisiteDetector.FindBinaryExtended("npm");
    }

    /// <summary>
    /// Removes Hermes: runs its own <c>hermes uninstall --full --yes</c> when the launcher is
    /// found (a failure is logged and not fatal), then deletes the HERMES_HOME tree directly
    /// either way. The result reports whether the tree was fully deleted, the combined command
    /// output, and what was left behind.
    /// </summary>
    public static Task<(bool ok, string output, IReadOnlyList<string> remaining)> UninstallHermesAsync(
        HermesHome home, Action<string>? log, CancellationToken ct) =>
        UninstallHermesCoreAsync(
            home,
            log,
            () => ResolveHermesLauncher(home),
            (command, timeout, token) => OpenClawService.RunCommandAsync(command, token, timeout),
            token => ScheduledDeletion.TryDeleteDirectoryWithRetryAsync(home.Root, 5, TimeSpan.FromMilliseconds(500), token),
            ct);

    /// <summary>
    /// The directory delete runs even when the launcher is missing or its uninstall fails; only the
    /// delete result decides the returned flag.
    /// </summary>
    internal static async Task<(bool ok, string output, IReadOnlyList<string> remaining)> UninstallHermesCoreAsync(
        HermesHome home,
        Action<string>? log,
        Func<string?> resolveLauncher,
        Func<string, TimeSpan, CancellationToken, Task<(int ExitCode, string Output)>> run,
        Func<CancellationToken, Task<(bool ok, IReadOnlyList<string> remaining)>> deleteHome,
        CancellationToken ct)
    {
        var output = new List<string>();

        // The launcher implements the full uninstaller itself; use it when present. Non-fatal:
        // a failure must not block the final HERMES_HOME delete.
        string? launcher = resolveLauncher();
        if (!string.IsNullOrWhiteSpace(launcher))
        {
            // Quoted so a launcher path with spaces is run as one program.
            string command = $"\"{launcher}\" uninstall --full --yes";
            log?.Invoke($"Running: {command}");
            try
            {
                var (exit, text) = await run(command, PackageManagerTimeout, ct).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    output.Add(text);
                }

                if (exit != 0)
                {
                    log?.Invoke($"'hermes uninstall' exited {exit} (continuing).");
                }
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
        // Cancellation here propagates from the delete delegate rather than being caught.
        var (dirOk, dirRemaining) = await deleteHome(ct).ConfigureAwait(false);
        if (!dirOk)
        {
            // The residue listing is returned so the caller can show what's left.
            log?.Invoke($"Could not fully delete {home.Root}.");
        }

        return (dirOk, string.Join(System.Environment.NewLine, output), dirRemaining);
    }

    private static string? ResolveHermesLauncher(HermesHome home)
    {
        if (OperatingSystem.IsMacOS())
        {
            PrerequisiteDetector.EnrichPathForMacOS();
        }

        // The PATH lookup first; the home's own launcher path is only a fallback.
        string? fromPath = PrerequisiteDetector.FindBinaryExtended("hermes");
        if (!string.IsNullOrWhiteSpace(fromPath))
        {
            return fromPath;
        }

        // Null when neither lookup finds a launcher, which makes the caller skip straight to
        // deleting the tree.
        return File.Exists(home.LauncherPath) ? home.LauncherPath : null;
    }
}
