using System;

namespace NorvaNo.ExecutorChannel;

/// <summary>
/// Record equality compares ReadOnlyMemory fields by their underlying buffer and range, not byte
/// contents.
/// </summary>
public sealed record RequestTranscript(
    ReadOnlyMemory<byte> Epoch,
    ChannelRole Issuer,
    ChannelRole Audience,
    string Method,
    string Route,
    string MediaType,
    long TimestampUnixMilliseconds,
    ReadOnlyMemory<byte> RequestId,
    long BodyLength,
    ReadOnlyMemory<byte> BodySha256);
