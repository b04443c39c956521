/*
 * Whether a checked workspace folder path may be added or is rejected.
 */
namespace NorvaNo.GatewayServer.Configuration;

public enum WorkspaceRootValidationKind
{
    Ok,
    Reject
}
