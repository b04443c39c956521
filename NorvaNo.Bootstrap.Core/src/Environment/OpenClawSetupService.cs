namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// The Setup Wizard's OpenClaw configuration step: writes and verifies NorvaNo's part of
/// openclaw.json through <see cref="OpenClawConfigManager"/>.
/// </summary>
public sealed class OpenClawSetupService
{
    public static string GetDefaultGatewayUrl() => OpenClawService.GetDefaultGatewayUrl();

    public (bool Success, string? ConfigPath, string? Error) Configure(string gatewayUrl, OpenClawInstallMode mode)
        => OpenClawConfigManager.WriteConfig(gatewayUrl, mode);

    public (bool Passed, string? ConfigPath, string Message) VerifyConfig(OpenClawInstallMode mode, string gatewayUrl)
        => OpenClawConfigManager.VerifyConfig(gatewayUrl, mode);
}
