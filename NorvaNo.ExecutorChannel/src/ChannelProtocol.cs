/*
 * Names fixed protocol values for the channel among supervisor, gateway, executor and tray roles:
 * transport kinds, roles, key purposes, header names with their accepted values, and the outcomes
 * of a replay check.
 */
using System.Security.Cryptography;

namespace NorvaNo.ExecutorChannel;

public enum ChannelTransportKind : byte
{
    NamedPipe = 1,
    UnixDomainSocket = 2
}

public enum ChannelRole : byte
{
    Supervisor = 1,
    Gateway = 2,
    Executor = 3,
    Tray = 4
}

public enum ChannelKeyPurpose : byte
{
    GatewayRequest = 1,
    ExecutorResponse = 2,
    SupervisorToGatewayHealthRequest = 3,
    GatewayToSupervisorHealthResponse = 4,
    SupervisorToExecutorHealthRequest = 5,
    ExecutorToSupervisorHealthResponse = 6,
    /// <summary>
    /// Values from 64 sit apart from the channel purposes 1 to 6 and cover the V1 capability and
    /// audit messages.
    /// </summary>
    CapabilityEnvelopeV1 = 64,
    ExecutorAuditReceiptV1 = 65,
    GatewayAuditAcknowledgementV1 = 66
}

public static class ChannelHeaderNames
{
    public const string Version = "X-NorvaNo-Channel-Version";
    public const string Algorithm = "X-NorvaNo-Channel-Algorithm";
    public const string Epoch = "X-NorvaNo-Channel-Epoch";
    public const string Issuer = "X-NorvaNo-Channel-Issuer";
    public const string Audience = "X-NorvaNo-Channel-Audience";
    public const string Timestamp = "X-NorvaNo-Channel-Timestamp";
    public const string RequestId = "X-NorvaNo-Channel-Request-Id";
    public const string ResponseNonce = "X-NorvaNo-Channel-Response-Nonce";
    public const string Mac = "X-NorvaNo-Channel-Mac";
    public const string VersionValue = "1";
    public const string AlgorithmValue = "hmac-sha256";
    /// <summary>
    /// Header role strings exist for three roles only; ChannelRole.Tray has none here.
    /// </summary>
    public const string GatewayRoleValue = "gateway";
    public const string ExecutorRoleValue = "executor";
    public const string SupervisorRoleValue = "supervisor";
}

/// <summary>
/// No underlying type or numbers are given, so this is int-backed with Accepted = 0, and reordering
/// members changes their values.
/// </summary>
public enum ReplayCacheResult
{
    Accepted,
    InvalidNonce,
    StaleTimestamp,
    Duplicate,
    CapacityExceeded
}
