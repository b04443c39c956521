namespace NorvaNo.TrayAgent;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Bootstrap.Core.Prerequisites;
using NorvaNo.Core;
using NorvaNo.Core.Diagnostics;
using Microsoft.Extensions.Logging;

/// <summary>
/// Starts NorvaNo.ControlApp, the desktop workspace, and shows the main
/// window. The tray menu reaches the same dashboard actions through this
/// launcher instead of opening a browser tab. If the process cannot start,
/// the launcher falls back to the browser so the dashboard is never
/// unreachable.
/// </summary>
internal static class ControlAppLauncher
{
    private static readonly MinimalFileLog Log = new MinimalFileLog("trayagent");

    /// <summary>
    /// How long the launcher watches a freshly started <c>ControlApp</c> for
    /// a startup failure. Startup problems — most commonly a missing or
    /// incompatible .NET runtime — surface within a second or two, so this
    /// window is long enough to catch them without delaying a healthy launch.
    /// The child process keeps running either way; this watchdog only WATCHES
    /// for an early non-zero exit, it never restarts the child or owns its
    /// lifetime.
    /// </summary>
    private static readonly TimeSpan EarlyExitWindow = TimeSpan.FromSeconds(5);

    private static ILogger? _structuredLog;

    private static ILogger StructuredLog =>
        _structuredLog ??= Program.LogFactory.CreateLogger("NorvaNo.TrayAgent.ControlAppLauncher");

    /// <summary>
    /// Tells the launched ControlApp to read a single bootstrap-ticket line
    /// from its STANDARD INPUT before opening the dashboard — the ticket
    /// travels over a private pipe, never a command-line argument (a
    /// command-line argument is visible to every local process).
    /// </summary>
    internal const string BootstrapStdinFlag = "--bootstrap-ticket-stdin";

    /// <summary>
    /// Asks the gateway for a bootstrap ticket. Blocking — the Avalonia UI
    /// thread can call it synchronously. Null on ANY failure: the caller
    /// falls back to a plain dashboard launch, so a failing ticket exchange
    /// is never harmful.
    /// </summary>
    private static string? RequestBootstrapTicket(string adminKey)
    {
        try
        {
            // Task.Run runs the async exchange on the thread pool so blocking on it from the UI
            // thread cannot deadlock on a captured synchronization context; the 5100 port here
            // must match the port used in the dashboard URIs.
            return Task.Run(() => LocalSessionBootstrapClient.TryGetBootstrapTicketAsync(adminKey, 5100)).GetAwaiter().GetResult();
        }
        catch
        {
            // Swallowing every exception keeps the "null on any failure" rule, so Launch falls
            // back to a launch without a ticket.
            return null;
        }
    }

    /// <summary>
    /// Launches ControlApp with the loopback dashboard URL. Returns false
    /// when the executable is absent; the dashboard is then opened in the
    /// browser instead.
    /// </summary>
    /// <param name="adminKey">
    /// The resolved control-panel admin key. When supplied, a ControlApp that
    /// supports a login screen is opened ALREADY LOGGED IN as the local admin:
    /// the launcher exchanges the key for a gateway bootstrap ticket and hands
    /// it to the child over a private stdin pipe (never a command-line
    /// argument — those are visible to every local process). If the ticket
    /// cannot be obtained the launch still proceeds WITHOUT it — the user
    /// simply signs in as before.
    /// </param>
    public static bool Launch(string? adminKey, string? navigatePath = null)
    {
        var exe = ResolveControlAppExe();
        if (exe is null)
        {
            Log.Write("ControlApp launch: no ControlApp executable found next to TrayAgent; opening the browser instead.");
            OpenBrowserFallback(navigatePath);
            return false;
        }

        try
        {
            var gateway = GatewayUriBuilder.BuildDashboardUri(5100, navigatePath).AbsoluteUri;
            // The ticket is only requested when an admin key is present; with no key the launch
            // goes ahead with no stdin pipe and no bootstrap flag.
            var ticket = adminKey is null ? null : RequestBootstrapTicket(adminKey);
            if (adminKey is not null && ticket is null)
            {
                Log.Write("ControlApp launch: the bootstrap-ticket exchange did not succeed; opening the dashboard without an auto-login session.");
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = ticket is null
                    ? $"--gateway-url \"{gateway}\""
                    : $"--gateway-url \"{gateway}\" {BootstrapStdinFlag}",
                UseShellExecute = false,
                CreateNoWindow = false,
                RedirectStandardInput = ticket is not null,
            };

            // When the bundle ships a private .NET runtime next to the
            // executable, hand it to the child: set DOTNET_ROOT and put the
            // runtime root first on its PATH before Process.Start.
            var dotnetRoot = MacBundleLayout.ResolveDotNetRoot(Path.GetDirectoryName(exe)!);
            if (dotnetRoot is not null)
            {
                startInfo.Environment["DOTNET_ROOT"] = dotnetRoot;
                // This sets PATH only in the child's environment block, with the private runtime
                // root ahead of the inherited PATH, so the child resolves that runtime before any
                // other installed copy.
                startInfo.Environment["PATH"] = $"{dotnetRoot}{Path.PathSeparator}{System.Environment.GetEnvironmentVariable("PATH")}";
            }

            var process = Process.Start(startInfo);
            if (process is null)
            {
                Log.Write("ControlApp launch: Process.Start returned no process for " + exe + "; opening the browser instead.");
                OpenBrowserFallback(navigatePath);
                // This still returns true because a dashboard surface was attempted; false is kept
                // for the single case where no executable exists.
                return true;
            }

            // The flag added to Arguments and RedirectStandardInput both depend on the same ticket
            // check, so a ticket is written only when the child was told to read one and stdin is
            // a pipe.
            if (ticket is not null)
            {
                // Disposing the writer closes the child's stdin once the single ticket line has
                // been written, so the child sees end of input after one line and the pipe never
                // stays open.
                using var stdin = process.StandardInput;
                stdin.WriteLine(ticket);
                stdin.Flush();
            }

            Log.Write($"ControlApp launched: pid {process.Id}, exe {exe}.");
            WatchForEarlyExit(process, navigatePath);
            return true;
        }
        catch (Exception ex)
        {
            Log.Write("ControlApp launch failed before the process started: " + ex + ". Falling back to browser.");
            StructuredLog.LogWarning(ex, "ControlApp launch failed before the process started; falling back to the browser");
            OpenBrowserFallback(navigatePath);
            return true;
        }
    }

    /// <summary>
    /// Fire-and-forget watchdog for the launched ControlApp.
    ///
    /// A normal launch exits ZERO once the user closes the dashboard, so a
    /// non-zero exit within <see cref="EarlyExitWindow"/> of starting is a
    /// startup failure — notably a missing or incompatible .NET runtime. On
    /// such an exit the dashboard is reachable only through the browser, so
    /// this opens it.
    ///
    /// It NEVER restarts <c>ControlApp</c> and NEVER kills it: the child keeps
    /// running after this watchdog times out or finishes.
    /// </summary>
    private static void WatchForEarlyExit(Process child, string? navigatePath)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                // The watchdog takes ownership of the Process handle and disposes it on every
                // path; disposing releases the handle only and leaves the child running.
                using (child)
                {
                    using var window = new CancellationTokenSource(EarlyExitWindow);
                    try
                    {
                        await child.WaitForExitAsync(window.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Still running past the window — a healthy launch. Stop
                        // watching; the process is NOT killed, the using simply
                        // releases our handle.
                        return;
                    }

                    // A zero exit inside the window counts as a normal close, so no browser is
                    // opened.
                    if (child.ExitCode == 0)
                    {
                        return;
                    }

                    Log.Write(
                        $"ControlApp pid {child.Id} exited with code {child.ExitCode} within {EarlyExitWindow.TotalSeconds:0}s of launch. " +
                        "See logs/controlapp/controlapp.log for the ControlApp-side diagnosis. Opening the browser instead.");
                    OpenBrowserFallback(navigatePath);
                }
            }
            catch (Exception ex)
            {
                // The outer catch stops a fault inside the fire-and-forget task from going
                // unobserved; the fault is logged and nothing else happens.
                Log.Write("ControlApp early-exit watchdog failed: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Opens the dashboard in the default browser — the browser is the
    /// surface of last resort for the tray's menu actions when the
    /// ControlApp executable cannot launch.
    /// </summary>
    private static void OpenBrowserFallback(string? navigatePath)
    {
        try
        {
            var gateway = GatewayUriBuilder.BuildBaseUri(5100).AbsoluteUri;
            if (navigatePath is not null)
            {
                gateway = gateway.TrimEnd('/') + navigatePath;
            }

            Process.Start(new ProcessStartInfo(gateway) { UseShellExecute = true });
            Log.Write("Opened the dashboard in the default browser: " + gateway);
        }
        catch (Exception ex)
        {
            Log.Write("Browser fallback also failed: " + ex.Message);
            StructuredLog.LogError(ex, "Browser fallback failed; no dashboard surface could be opened");
        }
    }

    /// <summary>
    /// Locates the ControlApp executable: next to this executable (bundle
    /// root or flat layout), else in the ControlApp project's build output
    /// (development layout).
    /// </summary>
    private static string? ResolveControlAppExe()
    {
        var baseDir = AppContext.BaseDirectory;
        var framework = Path.GetFileName(baseDir.TrimEnd(Path.DirectorySeparatorChar));
        // The configuration and framework are the last two segments of the base directory, e.g.
        // ".../bin/Debug/net11.0/" gives framework "net11.0" and configuration "Debug", which are then
        // reused under the ControlApp project's bin.
        var configuration = Path.GetFileName(Path.GetDirectoryName(baseDir.TrimEnd(Path.DirectorySeparatorChar)!))!;
        var devControlApp = Path.GetFullPath(Path.Combine(
            baseDir, "..", "..", "..", "..", "NorvaNo.ControlApp", "bin", configuration, framework));

        var exeName = OperatingSystem.IsWindows() ? "NorvaNo.ControlApp.exe" : "NorvaNo.ControlApp";
        // The order sets the priority: a bundle or flat layout wins over the development build
        // output, and null comes back only when neither file exists.
        return new[]
            {
                Path.Combine(baseDir, exeName),       // bundle root / flat layout
                Path.Combine(devControlApp, exeName), // dev: sibling agent's build bin
            }
            .Select(Path.GetFullPath)
            .FirstOrDefault(File.Exists);
    }
}
