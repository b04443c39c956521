/*
 * Hardening overrides by key; null, not empty, when the file lacks them.
 */
namespace NorvaNo.GatewayServer.Configuration;

/// <summary>On-disk shape of security-posture.json.</summary>
public sealed record SecurityPostureDocument
{
    public IReadOnlyDictionary<string, HardeningOverride>? HardeningOverrides { get; init; }
}
