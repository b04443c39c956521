using System.Diagnostics;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// The supervisor's registration as an OS background service. On Linux it is a systemd user
/// unit, <c>~/.config/systemd/user/norvano-supervisor.service</c>, managed with
/// <c>systemctl --user</c>; where that is not available the query throws and an apply reports
/// it. Other platforms have no registration in this build.
/// </summary>
public static class SupervisorServiceRegistration
{
    public const string UnitName = "norvano-supervisor.service";
    public const string Mechanism = "systemd-user";

    public static string UnitPath => Path.Combine(
        System.Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } config
            ? config
            : Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".config"),
        "systemd", "user", UnitName);

    /// <summary>Whether the unit is enabled (<c>systemctl --user is-enabled</c>).</summary>
    /// <exception cref="PlatformNotSupportedException">Not Linux, or <c>systemctl --user</c> cannot be run.</exception>
    public static async Task<bool> QueryRegisteredAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsLinux())
            throw new PlatformNotSupportedException("Background-service registration is only implemented for Linux.");
        var (exitCode, output) = await SystemctlAsync(cancellationToken, "is-enabled", UnitName).ConfigureAwait(false);
        // is-enabled prints the state and exits 0 only for an enabled unit; a missing user manager
        // ("Failed to connect to bus") means the question cannot be answered here.
        if (exitCode == 127 || (exitCode != 0 && output.Contains("Failed to connect", StringComparison.OrdinalIgnoreCase)))
            throw new PlatformNotSupportedException("systemctl --user is not available: " + output.Trim());
        return exitCode == 0;
    }

    /// <summary>Rewrites the marker when it disagrees with what the OS reports.</summary>
    public static void ReconcileMarker(string dataDirectory, bool registered)
    {
        var marker = SupervisorServiceFiles.TryReadMarker(dataDirectory);
        if (marker?.Registered == registered)
            return;
        SupervisorServiceFiles.WriteMarker(dataDirectory, registered
            ? new SupervisorServiceMarker(true, Mechanism, marker?.LingerEnabled, marker?.RegisteredUtc ?? DateTimeOffset.UtcNow)
            : new SupervisorServiceMarker(false, null, null, null));
    }

    /// <summary>
    /// Registers (writes and enables the unit that starts <paramref name="supervisorPath"/> on
    /// <paramref name="dataDirectory"/>) or unregisters (disables and removes it), records the
    /// marker and reports the outcome.
    /// </summary>
    public static async Task<(string Status, string Detail, bool ObservedRegistered, string? Mechanism)> ApplyAsync(
        SupervisorServiceAction action,
        string dataDirectory,
        string supervisorPath,
        CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsLinux())
            return ("Failed", "Background-service registration is only implemented for Linux.", false, null);

        var (probeExit, probeOutput) = await SystemctlAsync(cancellationToken, "show-environment").ConfigureAwait(false);
        if (probeExit != 0)
        {
            return ("Failed", "systemctl --user is not available here, so the systemd user unit was not "
                + (action == SupervisorServiceAction.Register ? "registered" : "removed") + ": " + probeOutput.Trim(), false, null);
        }

        if (action == SupervisorServiceAction.Register)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(UnitPath)!);
            await File.WriteAllTextAsync(UnitPath,
                "[Unit]\nDescription=NorvaNo supervisor\n\n[Service]\n"
                + $"ExecStart=\"{supervisorPath}\" --data-dir \"{dataDirectory}\"\nRestart=on-failure\n\n"
                + "[Install]\nWantedBy=default.target\n", cancellationToken).ConfigureAwait(false);
            await SystemctlAsync(cancellationToken, "daemon-reload").ConfigureAwait(false);
            var (exit, output) = await SystemctlAsync(cancellationToken, "enable", UnitName).ConfigureAwait(false);
            if (exit != 0)
                return ("Failed", "systemctl --user enable failed: " + output.Trim(), false, Mechanism);
        }
        else
        {
            await SystemctlAsync(cancellationToken, "disable", UnitName).ConfigureAwait(false);
            File.Delete(UnitPath);
            await SystemctlAsync(cancellationToken, "daemon-reload").ConfigureAwait(false);
        }

        var registered = await QueryRegisteredAsync(cancellationToken).ConfigureAwait(false);
        SupervisorServiceFiles.WriteMarker(dataDirectory, registered
            ? new SupervisorServiceMarker(true, Mechanism, null, DateTimeOffset.UtcNow)
            : new SupervisorServiceMarker(false, null, null, null));
        var wanted = action == SupervisorServiceAction.Register;
        return (registered == wanted ? "Applied" : "Failed",
            registered ? $"{UnitName} is enabled for this user." : $"{UnitName} is not registered.",
            registered, registered ? Mechanism : null);
    }

    /// <summary>Runs <c>systemctl --user</c>; a missing systemctl reads as exit 127 with the reason.</summary>
    private static async Task<(int ExitCode, string Output)> SystemctlAsync(CancellationToken cancellationToken, params string[] arguments)
    {
        var start = new ProcessStartInfo("systemctl") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add("--user");
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        try
        {
            using var process = Process.Start(start)!;
            var stdout = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var stderr = process.StandardError.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            return (process.ExitCode, await stdout.ConfigureAwait(false) + await stderr.ConfigureAwait(false));
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            return (127, "systemctl could not be started (" + ex.Message + ")");
        }
    }
}
