/*
 * Configuration steps of OpenClaw's supervised startup: repairing the config with the admin key
 * and data root, verifying or writing it for a gateway URL, and detecting the install mode.
 */
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Core;

/// <summary>OpenClaw configuration steps of the supervised startup.</summary>
internal interface IOpenClawConfigOps
{
    void RepairOpenClawConfig(string adminKey, string dataRoot);

    (bool ok, string message, string filePath) VerifyConfig(string gatewayUrl);

    (bool ok, string message, string filePath) WriteConfig(string gatewayUrl, OpenClawInstallMode mode);

    OpenClawInstallMode DetectInstallMode();
}
