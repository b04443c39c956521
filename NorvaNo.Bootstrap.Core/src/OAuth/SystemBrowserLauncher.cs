using System.Diagnostics;

namespace NorvaNo.Bootstrap.Core.OAuth;

/// <summary>
/// Opens the system default browser via <see cref="Process.Start(ProcessStartInfo)"/>
/// with <see cref="ProcessStartInfo.UseShellExecute"/> = true.
/// </summary>
public sealed class SystemBrowserLauncher : IOAuthBrowserLauncher
{
    public void Open(string url)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(url);
        // UseShellExecute hands the URL to the OS so it opens in the default browser instead of
        // being run as a program.
        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true,
        });
    }
}
