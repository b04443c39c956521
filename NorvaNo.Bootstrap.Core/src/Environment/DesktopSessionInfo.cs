namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>The Linux desktop session this process runs in, from the XDG session variables.</summary>
public static class DesktopSessionInfo
{
    /// <summary>XDG_SESSION_TYPE is wayland, or a Wayland display is set.</summary>
    public static bool IsWayland =>
        string.Equals(System.Environment.GetEnvironmentVariable("XDG_SESSION_TYPE"), "wayland", StringComparison.OrdinalIgnoreCase)
        || !string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));

    /// <summary>XDG_CURRENT_DESKTOP names GNOME (e.g. "ubuntu:GNOME").</summary>
    public static bool IsGnome =>
        (System.Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP") ?? string.Empty)
            .Split(':', StringSplitOptions.TrimEntries)
            .Any(part => string.Equals(part, "GNOME", StringComparison.OrdinalIgnoreCase));
}
