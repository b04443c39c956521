using System.Diagnostics;
using System.Security.Principal;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Opens the Server Mode public port on the host firewall while Server Mode runs, and closes it
/// when it stops, so inbound connections can reach NorvaNo's built-in listener. Windows uses
/// <c>netsh advfirewall</c>, elevated through UAC with a consent prompt. Linux hosts with
/// <c>ufw</c> or <c>firewall-cmd</c> use that tool, elevated through polkit (<c>pkexec</c>).
/// macOS needs no rule at all: its application firewall prompts the user on the first listen.
/// </summary>
public static class ServerModeFirewall
{
    /// <summary>Stable firewall rule name; never random entropy because a failed removal could leave an orphan.</summary>
    public const string RuleName = "NorvaNo Server Mode";

    /// <summary>Test seam: substitutes the elevated command runner so unit tests never spawn a real elevation process.</summary>
    internal static Func<ElevatedFirewallCommand, CancellationToken, Task<FirewallCommandOutcome>>? RunnerOverride { get; set; }

    /// <summary>Test seam: substitutes the firewall-tool detector so command-set tests do not depend on the host's installed tools.</summary>
    internal static Func<string, bool>? LinuxToolDetectorOverride { get; set; }

    /// <summary>
    /// Whether opening the Server Mode port on this OS goes through a system authorization prompt:
    /// always on Windows (UAC <c>runas</c>), and on Linux when <c>ufw</c> or <c>firewall-cmd</c>
    /// is detected (polkit <c>pkexec</c>). macOS opens its rule through the per-app firewall prompt
    /// on first listen instead.
    /// </summary>
    public static bool RequiresElevationPromptOnThisOs()
    {
        if (OperatingSystem.IsWindows())
        {
            return true;
        }

        if (OperatingSystem.IsMacOS())
        {
            return false;
        }

        Func<string, bool> detect = LinuxToolDetectorOverride ?? IsLinuxToolPresent;
        return detect("ufw") || detect("firewall-cmd");
    }

    /// <summary>Opens <paramref name="publicPort"/> for inbound TCP. Callers must not report an open listener when they do not receive success.</summary>
    public static Task<FirewallHelperResult> AddRuleAsync(int publicPort, CancellationToken ct = default)
        => RunAsync(publicPort, add: true, ct);

    /// <summary>Closes <paramref name="publicPort"/>. Failures are reported, never swallowed.</summary>
    public static Task<FirewallHelperResult> RemoveRuleAsync(int publicPort, CancellationToken ct = default)
        => RunAsync(publicPort, add: false, ct);

    /// <summary>
    /// The port is validated before any OS branch, so an out-of-range port throws even on macOS,
    /// where nothing else would happen.
    /// </summary>
    private static async Task<FirewallHelperResult> RunAsync(int publicPort, bool add, CancellationToken ct)
    {
        ValidatePort(publicPort);

        if (OperatingSystem.IsMacOS())
        {
            return new FirewallHelperResult(
                FirewallHelperStatus.NotRequired,
                "macOS needs no firewall rule: the application firewall prompts per-app on first listen.");
        }

        IReadOnlyList<ElevatedFirewallCommand> commands;
        if (OperatingSystem.IsWindows())
        {
            // Windows removal matches the rule by RuleName alone, not by port, so only the stable
            // name lets a later stop find the rule that an earlier start created.
            commands = [add ? BuildWindowsAddCommand(publicPort) : BuildWindowsRemoveCommand()];
        }
        else
        {
            Func<string, bool> detect = LinuxToolDetectorOverride ?? IsLinuxToolPresent;
            // ufw is preferred when both tools exist. This order must match
            // RequiresElevationPromptOnThisOs, so that the preflight promises the prompt this
            // branch will raise.
            if (detect("ufw"))
            {
                commands = [add ? BuildUfwAddCommand(publicPort) : BuildUfwRemoveCommand(publicPort)];
            }
            else if (detect("firewall-cmd"))
            {
                // firewalld needs two commands, and they run in list order: the permanent change
                // first, then the reload that applies it.
                commands = add ? BuildFirewalldAddCommands(publicPort) : BuildFirewalldRemoveCommands(publicPort);
            }
            else
            {
                return new FirewallHelperResult(
                    FirewallHelperStatus.NoFirewallDetected,
                    "No host firewall detected (neither ufw nor firewalld); no rule is needed to accept connections.");
            }
        }

        return await ExecuteAsync(commands, ct).ConfigureAwait(false);
    }

    /// <summary>UAC-elevated (runas); public for command-set tests.</summary>
    public static ElevatedFirewallCommand BuildWindowsAddCommand(int publicPort)
    {
        ValidatePort(publicPort);
        return new ElevatedFirewallCommand(
            "netsh",
            ["advfirewall", "firewall", "add", "rule", $"name={RuleName}", "dir=in", "action=allow", "protocol=TCP", $"localport={publicPort}"],
            WindowsRunas: true);
    }

    /// <summary>UAC-elevated (runas); public for command-set tests.</summary>
    public static ElevatedFirewallCommand BuildWindowsRemoveCommand()
        => new(
            "netsh",
            ["advfirewall", "firewall", "delete", "rule", $"name={RuleName}"],
            WindowsRunas: true);

    /// <summary>polkit-elevated (pkexec); public for command-set tests.</summary>
    public static ElevatedFirewallCommand BuildUfwAddCommand(int publicPort)
    {
        ValidatePort(publicPort);
        return new ElevatedFirewallCommand("pkexec", ["ufw", "allow", $"{publicPort}/tcp"], WindowsRunas: false);
    }

    /// <summary>polkit-elevated (pkexec); public for command-set tests.</summary>
    public static ElevatedFirewallCommand BuildUfwRemoveCommand(int publicPort)
    {
        ValidatePort(publicPort);
        return new ElevatedFirewallCommand("pkexec", ["ufw", "delete", "allow", $"{publicPort}/tcp"], WindowsRunas: false);
    }

    /// <summary>Permanent rule plus a reload so the rule survives reboots and takes effect immediately.</summary>
    public static IReadOnlyList<ElevatedFirewallCommand> BuildFirewalldAddCommands(int publicPort)
    {
        ValidatePort(publicPort);
        return
        [
            new ElevatedFirewallCommand("pkexec", ["firewall-cmd", "--permanent", $"--add-port={publicPort}/tcp"], WindowsRunas: false),
            new ElevatedFirewallCommand("pkexec", ["firewall-cmd", "--reload"], WindowsRunas: false)
        ];
    }

    /// <summary>Permanent removal plus a reload so the port closes immediately.</summary>
    public static IReadOnlyList<ElevatedFirewallCommand> BuildFirewalldRemoveCommands(int publicPort)
    {
        ValidatePort(publicPort);
        return
        [
            new ElevatedFirewallCommand("pkexec", ["firewall-cmd", "--permanent", $"--remove-port={publicPort}/tcp"], WindowsRunas: false),
            new ElevatedFirewallCommand("pkexec", ["firewall-cmd", "--reload"], WindowsRunas: false)
        ];
    }

    private static void ValidatePort(int publicPort)
    {
        // The range is 1024 through 65535, so privileged ports are refused. For example, 80 and
        // 70000 throw, while 8080 passes.
        if (publicPort is < 1024 or > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(publicPort), publicPort, $"Public port must be between {1024} and {ushort.MaxValue}.");
        }
    }

    private static async Task<FirewallHelperResult> ExecuteAsync(IReadOnlyList<ElevatedFirewallCommand> commands, CancellationToken ct)
    {
        // Commands run one at a time. The first start failure, declined prompt or non-zero exit
        // ends the run, so a firewalld reload is never attempted after its permanent change fails.
        Func<ElevatedFirewallCommand, CancellationToken, Task<FirewallCommandOutcome>> run = RunnerOverride ?? RunElevatedAsync;
        foreach (ElevatedFirewallCommand command in commands)
        {
            FirewallCommandOutcome outcome;
            try
            {
                // Cancellation by the caller's token propagates. Any other exception, including a
                // cancellation not caused by ct, is reported as a start failure.
                outcome = await run(command, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception e)
            {
                return new FirewallHelperResult(FirewallHelperStatus.Failed, $"{command.FileName} could not be started: {e.Message}");
            }

            // Declined prompts also carry non-zero exit codes (126, 127 or 1223), so this check
            // must come before the exit-code check to report Denied rather than Failed.
            if (outcome.ElevationDeclined)
            {
                return new FirewallHelperResult(FirewallHelperStatus.Denied, "The elevation prompt was declined; the firewall rule was not changed.");
            }

            if (outcome.ExitCode != 0)
            {
                string detail = string.IsNullOrWhiteSpace(outcome.StdErrTail) ? string.Empty : $": {outcome.StdErrTail}";
                return new FirewallHelperResult(FirewallHelperStatus.Failed, $"{command.FileName} exited with code {outcome.ExitCode}{detail}");
            }
        }

        return new FirewallHelperResult(FirewallHelperStatus.Succeeded, null);
    }

    private static async Task<FirewallCommandOutcome> RunElevatedAsync(ElevatedFirewallCommand command, CancellationToken ct)
    {
        // The runas verb needs UseShellExecute, and .NET refuses redirection when UseShellExecute
        // is true. That is why only the pkexec commands redirect their streams.
        ProcessStartInfo startInfo = new(command.FileName)
        {
            UseShellExecute = command.WindowsRunas,
            CreateNoWindow = true,
            RedirectStandardError = !command.WindowsRunas,
            RedirectStandardOutput = !command.WindowsRunas
        };
        if (command.WindowsRunas)
        {
            startInfo.Verb = "runas";
        }

        // ArgumentList keeps each entry as one argument, so "name=NorvaNo Server Mode" stays whole
        // despite its spaces.
        foreach (string argument in command.Arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        Process? process = null;
        try
        {
            process = Process.Start(startInfo);
            if (process is null)
            {
                return new FirewallCommandOutcome(false, -1, "The process could not be started.");
            }

            // UAC (runas) supplies no redirected streams, so only redirected output is drained.
            Task<string> stderrTask = command.WindowsRunas ? Task.FromResult(string.Empty) : process.StandardError.ReadToEndAsync(ct);
            // stdout is read and discarded so that a full pipe cannot stall the child before it
            // exits.
            if (!command.WindowsRunas)
            {
                _ = process.StandardOutput.ReadToEndAsync(ct);
            }

            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Two minutes covers the time the user spends answering the prompt. The filter below
            // catches only this timeout; cancellation by the caller propagates.
            timeout.CancelAfter(TimeSpan.FromMinutes(2));
            try
            {
                await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                try
                {
                    // Kill errors are ignored because the process may exit on its own between the
                    // timeout and the kill.
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                }

                return new FirewallCommandOutcome(false, -1, "The elevated command timed out.");
            }

            string stderr = (await stderrTask.ConfigureAwait(false)).Trim();
            // Only the last 400 characters are kept. For example, a 1000-character stderr keeps
            // characters 600 through 999.
            string tail = stderr.Length > 400 ? stderr[^400..] : stderr;

            // pkexec exits with 126 or 127 when the authorization was dismissed or not granted,
            // so that is reported as a declined elevation rather than a tool failure.
            if (!command.WindowsRunas && process.ExitCode is 126 or 127)
            {
                return new FirewallCommandOutcome(true, process.ExitCode, tail);
            }

            // An empty tail becomes null, so runas commands, which have no redirected stderr,
            // always report a null tail.
            return new FirewallCommandOutcome(false, process.ExitCode, tail.Length == 0 ? null : tail);
        }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
        {
            // ERROR_CANCELLED: the UAC consent prompt was dismissed; reported as a declined elevation.
            return new FirewallCommandOutcome(true, 1223, null);
        }
        finally
        {
            process?.Dispose();
        }
    }

    /// <summary>True when the tool exists on PATH or in one of the well-known system binary directories.</summary>
    private static bool IsLinuxToolPresent(string toolName)
    {
        // A missing PATH gives an empty list, and the well-known directories are still searched.
        // This matters because sbin directories may be absent from a desktop user's PATH.
        string[] searchPath = (System.Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(System.IO.Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        string[] wellKnownSbins = ["/usr/sbin", "/sbin", "/usr/local/sbin", "/usr/bin", "/bin"];
        return searchPath.Concat(wellKnownSbins).Any(dir => System.IO.File.Exists(System.IO.Path.Combine(dir, toolName)));
    }
}

/// <summary>
/// Asks — before Server Mode runs, never after — whether enabling it can open the firewall port
/// and whether an authorization prompt will appear, for the Settings → Server Mode notice. Probe
/// only: it opens no socket and elevates nothing.
/// </summary>
public static class ServerModeFirewallPreflight
{
    /// <summary>Test seam: substitutes "is this process elevated" so unit tests never depend on the real token.</summary>
    internal static Func<bool>? WindowsIsAdministratorOverride { get; set; }

    /// <summary>
    /// Test seam: substitutes the EnableLUA registry probe. Unlike elevation, this is a host's
    /// durable UAC policy (0 = disabled), not a per-process fact, so it is stubbable too.
    /// </summary>
    internal static Func<bool>? WindowsUacEnabledOverride { get; set; }

    /// <summary>The outcome of a firewall preflight probe.</summary>
    /// <param name="CanAttempt">False means enabling Server Mode will be refused because the
    /// firewall rule cannot be created.</param>
    /// <param name="PromptExpected">True when the OS will raise an authorization prompt the user
    /// must answer before the rule exists.</param>
    /// <param name="Detail">A user-facing explanation of the outcome.</param>
    public sealed record FirewallPreflight(
        bool CanAttempt,
        bool PromptExpected,
        string Detail
    );

    /// <summary>
    /// Probes the real host. Safe to call from a settings screen: it only reads an identity/token,
    /// the registry, or PATH, never spawning a firewall helper.
    /// </summary>
    public static FirewallPreflight Probe()
    {
        if (OperatingSystem.IsMacOS())
        {
            // The application firewall prompts per-app on first listen; no rule is added ahead of time.
            return new FirewallPreflight(
                CanAttempt: true,
                PromptExpected: false,
                Detail: "macOS needs no firewall rule: the application firewall prompts per-app on first listen.");
        }

        if (OperatingSystem.IsWindows())
        {
            return ProbeWindows();
        }

        // Linux: use the same firewall-tool detection the elevated helper uses.
        if (ServerModeFirewall.RequiresElevationPromptOnThisOs())
        {
            return new FirewallPreflight(
                CanAttempt: true,
                PromptExpected: true,
                Detail: "Enabling triggers one authorization (polkit) prompt to add the firewall rule.");
        }

        // CanAttempt stays true: with no ufw or firewalld, RunAsync returns NoFirewallDetected
        // without running anything.
        return new FirewallPreflight(
            CanAttempt: true,
            PromptExpected: false,
            Detail: "No host firewall was detected; no rule is needed to accept connections.");
    }

    /// <summary>
    /// The Windows branch alone, with the process identity and EnableLUA registry probes as
    /// seams, so a test can run it on a non-Windows CI host — the same seam pattern as
    /// <see cref="ServerModeFirewall.RunnerOverride"/>.
    /// </summary>
    internal static FirewallPreflight ProbeWindows()
    {
        // An already-elevated process runs netsh without any UAC prompt, so promise no prompt.
        if (IsWindowsAdministrator())
        {
            return new FirewallPreflight(
                CanAttempt: true,
                PromptExpected: false,
                Detail: "NorvaNo already runs with administrative rights; the firewall rule is added without a prompt.");
        }

        // A non-elevated process elevates through UAC only when that machine policy is still
        // enabled. EnableLUA=0 turns consent.exe off entirely: runas then fails with Win32Exception
        // 1223 and no prompt ever appears, so it is blocked outright and the prompt must NOT be promised.
        if (IsWindowsUacEnabled())
        {
            return new FirewallPreflight(
                CanAttempt: true,
                PromptExpected: true,
                Detail: "Enabling triggers one Windows elevation (UAC) prompt to add the firewall rule.");
        }

        // This is the only outcome with CanAttempt false. Neither elevation nor a prompt is
        // available here.
        return new FirewallPreflight(
            CanAttempt: false,
            PromptExpected: false,
            Detail: "UAC is disabled on this host (EnableLUA=0) and NorvaNo does not run with administrative rights, so no elevation prompt can appear and the firewall rule cannot be created. "
                + "Enabling Server Mode will be refused and rolled back.");
    }

    /// <summary>
    /// True only when the current Windows process is already elevated (a member of the
    /// administrators role). Probe-only; nothing is spawned or changed.
    /// </summary>
    private static bool IsWindowsAdministrator()
    {
        // The seam is checked before the OS check, so tests on non-Windows hosts reach the stubbed
        // value.
        if (WindowsIsAdministratorOverride is not null)
        {
            return WindowsIsAdministratorOverride();
        }

        // Without the seam, non-Windows hosts count as not elevated.
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception)
        {
            // Cannot read the identity (some remote/host sessions). Assume not elevated.
            return false;
        }
    }

    /// <summary>
    /// Reads <c>EnableLUA</c>, the machine's UAC enable/disable switch: 1 (the Windows default)
    /// keeps UAC on; 0 disables it outright, in which case a non-elevated process's runas has no
    /// consent.exe to launch and fails with 1223 instead of prompting. When the value cannot be
    /// read, UAC is assumed to be enabled, as on a default Windows install.
    /// </summary>
    private static bool IsWindowsUacEnabled()
    {
        if (WindowsUacEnabledOverride is not null)
        {
            return WindowsUacEnabledOverride();
        }

        // Without the seam, non-Windows hosts report UAC as off, so ProbeWindows there with no
        // seams returns CanAttempt false.
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System");

            // No EnableLUA value at all is the Windows default (UAC enabled); only an explicit 0
            // disables it.
            return key?.GetValue("EnableLUA") is not int value || value != 0;
        }
        catch (Exception)
        {
            // A failed read falls back to enabled, matching the default when the value is absent.
            return true;
        }
    }
}
