using System.Diagnostics;
using System.Runtime.InteropServices;

namespace NorvaNo.Bootstrap.Core.HostIntegrity;

/// <summary>
/// Gathers the host facts the tray reports to the Gateway's host-integrity endpoint: platform,
/// privilege, debugger and uptime, read from this process's view of the machine.
/// </summary>
public static class HostSignalCollector
{
    public static IReadOnlyDictionary<string, object?> CollectAll() => new Dictionary<string, object?>
    {
        ["os"] = RuntimeInformation.OSDescription,
        ["architecture"] = RuntimeInformation.OSArchitecture.ToString(),
        ["runtime"] = RuntimeInformation.FrameworkDescription,
        ["privilegedProcess"] = System.Environment.IsPrivilegedProcess,
        ["debuggerAttached"] = Debugger.IsAttached,
        ["uptimeSeconds"] = System.Environment.TickCount64 / 1000,
    };
}
