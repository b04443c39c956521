/*
 * Builds a list of named steps, each with a timeout and a body taking the step context and a
 * cancellation token, that the caller runs in list order. The stop step opens every plan and the
 * registration, program-folder and data-folder steps close it; keepAgents only picks which two
 * agent steps sit between. Each body maps what a remover, uninstaller or delete returns onto Done,
 * NotFound, Warning or Failed, writing notes through ctx.Log. The bodies capture options, the
 * Hermes home and the exclude list when the plan is built but do nothing until run.
 */
using NorvaNo.Bootstrap.Core.Agents;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.Install;
using NorvaNo.Bootstrap.Core.Uninstall;

namespace NorvaNo.Uninstaller.Services;

/// <summary>
/// The ordered uninstall plan for a confirmed target: stop NorvaNo's processes, then either detach
/// NorvaNo from the agents that stay or run each installed agent's own uninstall, then remove the
/// OS registration, the install folder and, last, the data folder (the run log lives there).
/// </summary>
internal static class UninstallPlanBuilder
{
    private static readonly TimeSpan ShortTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// The folder steps get twice the short timeout, since a delete may wait and retry before
    /// falling back to scheduling.
    /// </summary>
    private static readonly TimeSpan FolderTimeout = TimeSpan.FromSeconds(60);
    // The agents' own uninstalls run a CLI (120 s), a package manager (300 s) and a home delete.
    private static readonly TimeSpan AgentTimeout = TimeSpan.FromMinutes(8);

    /// <param name="excludeProcessNames">Process names the sweep spares besides this process.</param>
    /// <param name="hermesHome">The Hermes home; null resolves it from HERMES_HOME or HOME.</param>
    public static IReadOnlyList<UninstallStep> Build(
        UninstallOptions options,
        bool keepAgents,
        IReadOnlyList<string>? excludeProcessNames = null,
        HermesHome? hermesHome = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Resolved once here, so the detach and uninstall steps for Hermes see the same home even
        // if the environment changes while the plan runs.
        var hermes = hermesHome ?? HermesHome.Resolve();
        // Copied to an array so later changes to the caller's list do not alter which processes
        // the sweep spares.
        var exclude = excludeProcessNames?.ToArray() ?? [];

        var steps = new List<UninstallStep>
        {
            new("stop-processes", "Stop NorvaNo's running programs", ShortTimeout, (ctx, _) =>
            {
                // Processes must be gone before the later steps, or open files in the program and
                // data folders keep the deletes from finishing.
                ProcessSweeper.KillNorvaNoProcesses(ctx.Log, exclude);
                return Task.FromResult(new UninstallStepResult(UninstallStepStatus.Done));
            }),
        };

        if (keepAgents)
        {
            steps.Add(new("detach-openclaw", "Remove NorvaNo from OpenClaw's config", ShortTimeout, (ctx, _) =>
            {
                // Each removed key becomes one log note below; changed says whether the file was
                // rewritten at all.
                var (changed, removed, error) = OpenClawNorvaNoConfigRemover.RemoveNorvaNoOwned();
                var notes = removed.Select(key => $"Removed {key} from openclaw.json.").ToList();
                return Task.FromResult(ConfigResult(ctx, changed, notes, error, "OpenClaw's config holds no NorvaNo entries."));
            }));
            steps.Add(new("detach-hermes", "Remove NorvaNo from Hermes' config", ShortTimeout, (ctx, _) =>
            {
                // Hermes' remover hands back its notes ready to log.
                var (changed, notes, error) = HermesNorvaNoConfigRemover.RemoveAll(hermes);
                return Task.FromResult(ConfigResult(ctx, changed, notes, error, "Hermes' config holds no NorvaNo entries."));
            }));
        }
        else
        {
            steps.Add(new("uninstall-openclaw", "Uninstall OpenClaw", AgentTimeout, async (ctx, ct) =>
            {
                // Counted as absent only when neither install artifacts nor the OpenClaw home
                // exist; either one alone still runs the uninstall.
                if (!OpenClawInstallDetector.HasInstallArtifacts() && !Directory.Exists(AgentUninstallCommands.GetOpenClawHome()))
                    return new UninstallStepResult(UninstallStepStatus.NotFound, "OpenClaw is not installed.");
                var mode = OpenClawInstallDetector.DetectInstallMode();
                // The install mode picks the uninstall route, and the data root is passed on as
                // well.
                var result = await AgentUninstallCommands.UninstallOpenClawAsync(mode, ctx.Log, ct, options.DataRoot).ConfigureAwait(false);
                return AgentResult(ctx, result, "OpenClaw");
            }));
            steps.Add(new("uninstall-hermes", "Uninstall Hermes", AgentTimeout, async (ctx, ct) =>
            {
                if (!Directory.Exists(hermes.Root))
                    return new UninstallStepResult(UninstallStepStatus.NotFound, "Hermes is not installed.");
                var result = await AgentUninstallCommands.UninstallHermesAsync(hermes, ctx.Log, ct).ConfigureAwait(false);
                return AgentResult(ctx, result, "Hermes");
            }));
        }

        steps.Add(new("remove-registration", "Remove NorvaNo's system entries", ShortTimeout, (ctx, _) =>
            Task.FromResult(RemoveRegistration(ctx))));
        steps.Add(new("remove-install-dir", "Delete the NorvaNo program folder", FolderTimeout, (ctx, ct) =>
            RemoveFolderAsync(ctx, options.InstallDir, ct)));
        steps.Add(new("remove-data-dir", "Delete NorvaNo's data", FolderTimeout, (ctx, ct) =>
            RemoveFolderAsync(ctx, options.DataRoot, ct)));
        return steps;
    }

    /// <summary>
    /// An error wins over changed, so a remover that made some edits and then failed reports
    /// Failed; no error and no change gives NotFound with the given text.
    /// </summary>
    private static UninstallStepResult ConfigResult(
        UninstallStepContext ctx, bool changed, IReadOnlyList<string> notes, string? error, string nothingFound)
    {
        foreach (var note in notes)
            ctx.Log(note);
        if (error is not null)
            return new UninstallStepResult(UninstallStepStatus.Failed, error);
        return changed
            ? new UninstallStepResult(UninstallStepStatus.Done)
            : new UninstallStepResult(UninstallStepStatus.NotFound, nothingFound);
    }

    private static UninstallStepResult AgentResult(
        UninstallStepContext ctx, (bool Success, string Output, IReadOnlyList<string> DeferredUnlockPaths) result, string agent)
    {
        if (!string.IsNullOrWhiteSpace(result.Output))
            ctx.Log(result.Output);
        // A failed agent uninstall is downgraded to a Warning rather than Failed; the deferred
        // unlock paths travel with the result either way.
        return result.Success
            ? new UninstallStepResult(UninstallStepStatus.Done, null, result.DeferredUnlockPaths)
            : new UninstallStepResult(UninstallStepStatus.Warning, $"{agent} was not fully removed.", result.DeferredUnlockPaths);
    }

    /// <summary>
    /// Undoes <see cref="InstallRegistration.RegisterAfterInstall"/>: the Start Menu shortcut and
    /// the Add/Remove Programs entry on Windows, the .desktop launcher on Linux.
    /// </summary>
    private static UninstallStepResult RemoveRegistration(UninstallStepContext ctx)
    {
        if (OperatingSystem.IsWindows())
        {
            var shortcut = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Programs), "NorvaNo.lnk");
            // found is taken before the delete; File.Delete does not throw when the file is
            // missing.
            var found = File.Exists(shortcut);
            File.Delete(shortcut);
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(WindowsInstallRegistration.UninstallKeyPath))
                found |= key is not null;
            // throwOnMissingSubKey: false lets this run when the key was never written.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(WindowsInstallRegistration.UninstallKeyPath, throwOnMissingSubKey: false);
            ctx.Log("Removed the Start Menu shortcut and the installed-apps entry.");
            return found
                ? new UninstallStepResult(UninstallStepStatus.Done)
                : new UninstallStepResult(UninstallStepStatus.NotFound, "No Start Menu shortcut or installed-apps entry was found.");
        }

        if (OperatingSystem.IsLinux())
        {
            var desktopFile = LinuxDesktopEntry.GetDesktopFilePath();
            if (!File.Exists(desktopFile))
                return new UninstallStepResult(UninstallStepStatus.NotFound, "No launcher entry was found.");
            LinuxDesktopEntry.Delete();
            ctx.Log("Removed " + desktopFile);
            // Checked again after the delete: a file still there gives a Warning that carries its
            // path.
            return File.Exists(desktopFile)
                ? new UninstallStepResult(UninstallStepStatus.Warning, "The launcher entry could not be removed.", [desktopFile])
                : new UninstallStepResult(UninstallStepStatus.Done);
        }

        // macOS registers nothing.
        return new UninstallStepResult(UninstallStepStatus.Done);
    }

    /// <summary>
    /// Deletes <paramref name="folder"/>, retrying while files are released; what is still in use
    /// is handed to <see cref="ScheduledDeletion.Schedule"/> to go after this process exits.
    /// </summary>
    private static async Task<UninstallStepResult> RemoveFolderAsync(UninstallStepContext ctx, string? folder, CancellationToken ct)
    {
        // A null folder gives the message "The folder is not there."; both cases count as
        // NotFound, not as a failure.
        if (folder is null || !Directory.Exists(folder))
            return new UninstallStepResult(UninstallStepStatus.NotFound, $"{folder ?? "The folder"} is not there.");

        ctx.Log("Deleting " + folder);
        // 5 and 500 ms are the retry count and pause handed to the helper; remaining lists what it
        // could not remove.
        var (ok, remaining) = await ScheduledDeletion.TryDeleteDirectoryWithRetryAsync(folder, 5, TimeSpan.FromMilliseconds(500), ct).ConfigureAwait(false);
        if (ok)
            return new UninstallStepResult(UninstallStepStatus.Done);

        // The leftovers are handed over to be deleted after this process exits, and the step ends
        // as a Warning carrying the remaining paths.
        ScheduledDeletion.Schedule(folder);
        ctx.Log($"{folder} is still in use; it is deleted once the uninstaller exits.");
        return new UninstallStepResult(UninstallStepStatus.Warning, $"{folder} is deleted after the uninstaller exits.", remaining);
    }
}
