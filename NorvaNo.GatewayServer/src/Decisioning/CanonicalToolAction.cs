using NorvaNo.ExecutorChannel;

namespace NorvaNo.GatewayServer.Decisioning;

/// <summary>
/// One request in the executor's terms: the parameters it is sent, the canonical action hash (hex)
/// it will recompute, and the authorities and restriction the capability carries. ResolvedPath is
/// the file target; ProgramPath and Args describe a process run.
/// </summary>
internal sealed record CanonicalToolAction(
    CapabilityToolCategory Tool,
    CapabilityToolAction Action,
    IReadOnlyDictionary<string, string> ExecutorParameters,
    byte[] CanonicalActionHash,
    IReadOnlyList<CapabilityPathAuthorityV1> PathAuthorities,
    IReadOnlyList<CapabilityDomainAuthorityV1> DomainAuthorities,
    CapabilityToolRestrictionV1 Restriction,
    string? ResolvedPath = null,
    string? ProgramPath = null,
    IReadOnlyList<string>? Args = null)
{
    public string CanonicalActionHashHex => Convert.ToHexStringLower(CanonicalActionHash);
}
