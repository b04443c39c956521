using System.Diagnostics;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Asks the session bus whether a tray host (a StatusNotifierItem watcher) is running, with
/// <c>dbus-send</c>. No bus, no dbus-send or no answer counts as no tray host.
/// </summary>
public sealed class DBusTrayCapabilityProbe
{
    public const string WatcherName = "org.kde.StatusNotifierWatcher";

    public bool IsTrayHostAvailable()
    {
        var psi = new ProcessStartInfo("dbus-send")
        {
            ArgumentList =
            {
                "--session", "--print-reply", "--dest=org.freedesktop.DBus", "--type=method_call",
                "/org/freedesktop/DBus", "org.freedesktop.DBus.NameHasOwner", "string:" + WatcherName,
            },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        try
        {
            using var process = Process.Start(psi);
            if (process is null)
                return false;
            var output = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(5000))
            {
                try { process.Kill(); } catch { }
                return false;
            }

            return process.ExitCode == 0 && output.Result.Contains("boolean true", StringComparison.Ordinal);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }
}
