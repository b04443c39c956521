using NorvaNo.ExecutorChannel;

namespace NorvaNo.GatewayServer.Security;

/// <summary>A minted one-shot capability: its claims and the signed envelope the executor verifies.</summary>
public sealed record IssuedCapabilityEnvelope(CapabilityClaimsV1 Claims, string EncodedEnvelope);
