namespace NorvaNo.SetupWizard.Services;

/// <summary>
/// What the tray install came to, with a line for the user where the outcome needs one.
/// </summary>
internal sealed record TrayExtensionInstallResult(TrayExtensionInstallOutcome Outcome, string? Detail);
