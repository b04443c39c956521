/*
 * Installs the tray extension package through pkexec and then enables the extension for the
 * current user. Before that it checks for Linux, apt-get (or else dnf), pkexec and
 * gnome-extensions on PATH. RunAsync runs each external command with its output lines streamed to
 * onOutput. pkexec's exit codes 126 and 127 map to their own outcomes, and other non-zero codes
 * map to Failed. Installed is returned only when the enable step also exits 0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace NorvaNo.SetupWizard.Services;

/// <summary>
/// Installs the AppIndicator GNOME Shell extension with the distribution's package manager,
/// elevated through pkexec (the desktop asks for the password), then enables it for this user.
/// </summary>
internal sealed class GnomeAppIndicatorInstaller : IGnomeAppIndicatorInstaller
{
    private const string PackageName = "gnome-shell-extension-appindicator";
    private const string ExtensionUuid = "appindicatorsupport@rgcjonas.gmail.com";

    public async Task<TrayExtensionInstallResult> InstallAndEnableAsync(Action<string> onOutput, CancellationToken ct)
    {
        // apt-get is chosen over dnf when both are on PATH.
        var packageManager = CommandExists("apt-get") ? "apt-get" : CommandExists("dnf") ? "dnf" : null;
        if (!OperatingSystem.IsLinux() || packageManager is null || !CommandExists("pkexec") || !CommandExists("gnome-extensions"))
        {
            return new(TrayExtensionInstallOutcome.Unsupported, "This desktop has no supported way to install the tray extension.");
        }

        // Arguments go through ArgumentList, so no shell parses them.
        var exitCode = await RunAsync("pkexec", [packageManager, "install", "-y", PackageName], onOutput, ct).ConfigureAwait(false);
        // pkexec exits 126 when the password prompt is dismissed and 127 when it cannot authorize.
        if (exitCode == 126)
        {
            return new(TrayExtensionInstallOutcome.Declined, null);
        }

        if (exitCode == 127)
        {
            return new(TrayExtensionInstallOutcome.ElevationUnavailable, null);
        }

        if (exitCode != 0)
        {
            return new(TrayExtensionInstallOutcome.Failed, $"{packageManager} exited with code {exitCode}.");
        }

        // Runs without pkexec, so the extension is enabled for the user running the wizard.
        exitCode = await RunAsync("gnome-extensions", ["enable", ExtensionUuid], onOutput, ct).ConfigureAwait(false);
        return exitCode == 0
            ? new(TrayExtensionInstallOutcome.Installed, null)
            : new(TrayExtensionInstallOutcome.Failed, $"gnome-extensions enable exited with code {exitCode}.");
    }

    private static async Task<int> RunAsync(string fileName, IReadOnlyList<string> arguments, Action<string> onOutput, CancellationToken ct)
    {
        var startInfo = new ProcessStartInfo(fileName) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = new Process { StartInfo = startInfo };
        // Blank lines from either stream are dropped, and stdout and stderr lines reach the same
        // onOutput callback.
        process.OutputDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) onOutput(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) onOutput(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Cancelling ends the wait with an exception instead of an exit code.
        await process.WaitForExitAsync(ct).ConfigureAwait(false);
        return process.ExitCode;
    }

    /// <summary>
    /// Looks for a file with that exact name in each PATH directory and skips empty entries. When
    /// PATH is unset, the answer is false.
    /// </summary>
    private static bool CommandExists(string fileName) =>
        (System.Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Any(dir => File.Exists(Path.Combine(dir, fileName)));
}
