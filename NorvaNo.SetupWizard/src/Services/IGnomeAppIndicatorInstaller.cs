using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorvaNo.SetupWizard.Services;

/// <summary>
/// Installs native GNOME tray support outside of the wizard's presentation layer.
/// </summary>
internal interface IGnomeAppIndicatorInstaller
{
    /// <summary>
    /// Installs the tray hosts and enables their shell extensions.
    /// </summary>
    Task<TrayExtensionInstallResult> InstallAndEnableAsync(Action<string> onOutput, CancellationToken ct);
}

/// <summary>
/// Result kinds for the tray install; only Installed means the shell extensions were set up.
/// </summary>
internal enum TrayExtensionInstallOutcome
{
    /// <summary>The tray hosts were installed.</summary>
    Installed,
    /// <summary>The user declined.</summary>
    Declined,
    /// <summary>Elevation could not be obtained.</summary>
    ElevationUnavailable,
    /// <summary>Installation failed.</summary>
    Failed,
    /// <summary>The host is not supported.</summary>
    Unsupported,
}
