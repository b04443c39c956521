namespace NorvaNo.Bootstrap.Core.Install;

/// <summary>
/// What the Add/Remove Programs entry shows and runs.
/// </summary>
public sealed record InstallRegistrationInfo(
    string DisplayName,
    string DisplayVersion,
    string Publisher,
    string InstallLocation,
    string DisplayIcon,
    string UninstallString,
    long EstimatedSizeBytes);
