/*
 * One immutable record holds a response's fields: the same fields as the health response plus a
 * MediaType.
 */
using System;

namespace NorvaNo.ExecutorChannel;

public sealed record ResponseTranscript(
    ReadOnlyMemory<byte> Epoch,
    ChannelRole Issuer,
    ChannelRole Audience,
    ReadOnlyMemory<byte> RequestId,
    int StatusCode,
    string MediaType,
    long TimestampUnixMilliseconds,
    ReadOnlyMemory<byte> ResponseNonce,
    long BodyLength,
    ReadOnlyMemory<byte> BodySha256);
