/*
 * Creates the per-user Start Menu shortcut on Windows by running a one-line PowerShell script that
 * drives WScript.Shell. It reports success, or the error text, instead of throwing.
 */
using System.Diagnostics;

namespace NorvaNo.Bootstrap.Core.Install;

/// <summary>
/// The per-user Start Menu shortcut (Programs\NorvaNo.lnk), written through the WScript.Shell COM
/// object from PowerShell.
/// </summary>
public static class StartMenuShortcut
{
    public static (bool ok, string? message) Create(string targetExe, string workingDirectory, string iconPath)
    {
        if (!OperatingSystem.IsWindows())
            return (false, "Start Menu shortcuts exist only on Windows.");
        try
        {
            var programs = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Programs);
            var lnk = Path.Combine(programs, "NorvaNo.lnk");
            // Each path becomes a PowerShell single-quoted literal with embedded quotes doubled,
            // so C:\It's Here becomes 'C:\It''s Here' and nothing inside it is expanded.
            static string Quote(string s) => "'" + s.Replace("'", "''") + "'";
            var script =
                $"$s=(New-Object -ComObject WScript.Shell).CreateShortcut({Quote(lnk)});" +
                $"$s.TargetPath={Quote(targetExe)};$s.WorkingDirectory={Quote(workingDirectory)};" +
                $"$s.IconLocation={Quote(iconPath)};$s.Save()";
            var psi = new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
            };
            // ArgumentList passes the whole script as one argument, so its semicolons and spaces
            // need no further quoting.
            foreach (var arg in new[] { "-NoProfile", "-NonInteractive", "-Command", script })
                psi.ArgumentList.Add(arg);
            using var proc = Process.Start(psi);
            if (proc == null) return (false, "Failed to start powershell.exe.");
            // Stderr is read to the end before waiting, so a full error pipe cannot stall the
            // wait. A nonzero exit returns that text trimmed.
            var stderr = proc.StandardError.ReadToEnd();
            proc.WaitForExit();
            return proc.ExitCode == 0 ? (true, null) : (false, stderr.Trim());
        }
        catch (Exception ex)
        {
            // Any exception, including one from a powershell.exe that cannot be started, becomes
            // the returned message.
            return (false, ex.Message);
        }
    }
}
