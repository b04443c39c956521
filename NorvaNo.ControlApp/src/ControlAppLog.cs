using NorvaNo.Core.Diagnostics;

namespace NorvaNo.ControlApp;

/// <summary>
/// Single ControlApp log helper. Writes through the shared
/// NorvaNo.Core.Diagnostics.MinimalFileLog under the "controlapp" name.
/// </summary>
internal static class ControlAppLog
{
    /// <summary>
    /// Created once per process, so every Write call from any part of the ControlApp goes to the
    /// same "controlapp" log.
    /// </summary>
    private static readonly MinimalFileLog Log = new("controlapp");

    public static void Write(string message)
    {
        Log.Write(message);
    }
}
