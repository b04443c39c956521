/*
 * Two immutable records hold the fields of a health request and a health response, both sharing
 * Epoch, issuer and audience roles, RequestId and a Unix-millisecond timestamp.
 */
using System;

namespace NorvaNo.ExecutorChannel;

public sealed record HealthRequestTranscript(
    ReadOnlyMemory<byte> Epoch,
    ChannelRole Issuer,
    ChannelRole Audience,
    string Method,
    string Route,
    long TimestampUnixMilliseconds,
    ReadOnlyMemory<byte> RequestId);

/// <summary>
/// Record equality compares the byte fields by buffer and range, not by byte content.
/// </summary>
public sealed record HealthResponseTranscript(
    ReadOnlyMemory<byte> Epoch,
    ChannelRole Issuer,
    ChannelRole Audience,
    ReadOnlyMemory<byte> RequestId,
    int StatusCode,
    long TimestampUnixMilliseconds,
    ReadOnlyMemory<byte> ResponseNonce,
    long BodyLength,
    ReadOnlyMemory<byte> BodySha256);
