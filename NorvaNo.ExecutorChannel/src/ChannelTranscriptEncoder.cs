/*
 * Turns the four channel transcript types into a fixed binary layout. Each Encode overload
 * validates its input, has Start write a shared header, and then appends its own fields in a fixed
 * order before copying the buffer into a new array. Multi-byte integers are big-endian. Variable
 * fields carry a 4-byte length prefix, so concatenated fields stay unambiguous. Field order is the
 * layout itself: moving a write call changes every encoded byte.
 */
using System.Buffers;
using System.Buffers.Binary;

namespace NorvaNo.ExecutorChannel;

public static class ChannelTranscriptEncoder
{
    /// <summary>
    /// Written big-endian by Start as the first four bytes of every header.
    /// </summary>
    private const uint Magic = 0x4C5A4543;
    /// <summary>
    /// No byte-order mark is emitted, and throwOnInvalidBytes makes GetBytes throw on a lone
    /// surrogate instead of silently substituting a replacement character.
    /// </summary>
    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    /// <summary>
    /// Request bodies are capped at 8L * 1024 * 1024 = 8,388,608 bytes. After the header come
    /// method, route, media type, timestamp, request id, body length and digest.
    /// </summary>
    public static byte[] Encode(RequestTranscript value)
    {
        ArgumentNullException.ThrowIfNull(value);
        ValidateCommon(
            value.Epoch.Span,
            value.Issuer,
            value.Audience,
            value.TimestampUnixMilliseconds,
            value.RequestId.Span);
        ValidateBody(
            value.BodyLength,
            value.BodySha256.Span,
            8L * 1024 * 1024);

        var writer = Start(
            (byte)ChannelMessageKind.Request,
            value.Epoch.Span,
            value.Issuer,
            value.Audience);
        // Text limits are checked here while writing, not in the earlier validation, so a bad text
        // field throws after the header is already in the writer; that writer is then simply
        // discarded.
        WriteUtf8(writer, value.Method, 32);
        WriteUtf8(
            writer,
            value.Route,
            1024);
        WriteUtf8(
            writer,
            value.MediaType,
            256);
        WriteInt64(writer, value.TimestampUnixMilliseconds);
        WriteBytes(
            writer,
            value.RequestId.Span);
        WriteInt64(writer, value.BodyLength);
        WriteBytes(writer, value.BodySha256.Span);
        return writer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Responses allow bodies up to 32 MiB and also require a 32-byte response nonce. The request
    /// id is written right after the header, ahead of the status code, unlike in requests.
    /// </summary>
    public static byte[] Encode(ResponseTranscript value)
    {
        ArgumentNullException.ThrowIfNull(value);
        ValidateCommon(
            value.Epoch.Span,
            value.Issuer,
            value.Audience,
            value.TimestampUnixMilliseconds,
            value.RequestId.Span);
        ValidateNonce(value.ResponseNonce.Span);
        ValidateBody(
            value.BodyLength,
            value.BodySha256.Span,
            32L * 1024 * 1024);

        var writer = Start(
            (byte)ChannelMessageKind.Response,
            value.Epoch.Span,
            value.Issuer,
            value.Audience);
        WriteBytes(writer, value.RequestId.Span);
        // The status code is written as a signed 32-bit value with no range check.
        WriteInt32(writer, value.StatusCode);
        WriteUtf8(
            writer,
            value.MediaType,
            256);
        WriteInt64(writer, value.TimestampUnixMilliseconds);
        WriteBytes(
            writer,
            value.ResponseNonce.Span);
        WriteInt64(writer, value.BodyLength);
        WriteBytes(writer, value.BodySha256.Span);
        return writer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Health requests carry no body, so there is no body validation and no length or digest field.
    /// </summary>
    public static byte[] Encode(HealthRequestTranscript value)
    {
        ArgumentNullException.ThrowIfNull(value);
        ValidateCommon(
            value.Epoch.Span,
            value.Issuer,
            value.Audience,
            value.TimestampUnixMilliseconds,
            value.RequestId.Span);

        var writer = Start(
            (byte)ChannelMessageKind.HealthRequest,
            value.Epoch.Span,
            value.Issuer,
            value.Audience);
        WriteUtf8(writer, value.Method, 32);
        WriteUtf8(
            writer,
            value.Route,
            1024);
        WriteInt64(writer, value.TimestampUnixMilliseconds);
        WriteBytes(
            writer,
            value.RequestId.Span);
        return writer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Same shape as a response, but without a media type field.
    /// </summary>
    public static byte[] Encode(HealthResponseTranscript value)
    {
        ArgumentNullException.ThrowIfNull(value);
        ValidateCommon(
            value.Epoch.Span,
            value.Issuer,
            value.Audience,
            value.TimestampUnixMilliseconds,
            value.RequestId.Span);
        ValidateNonce(value.ResponseNonce.Span);
        ValidateBody(
            value.BodyLength,
            value.BodySha256.Span,
            32L * 1024 * 1024);

        var writer = Start(
            (byte)ChannelMessageKind.HealthResponse,
            value.Epoch.Span,
            value.Issuer,
            value.Audience);
        WriteBytes(writer, value.RequestId.Span);
        WriteInt32(writer, value.StatusCode);
        WriteInt64(writer, value.TimestampUnixMilliseconds);
        WriteBytes(
            writer,
            value.ResponseNonce.Span);
        WriteInt64(writer, value.BodyLength);
        WriteBytes(writer, value.BodySha256.Span);
        return writer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Header layout is magic (4), the constant 1 (2 bytes), the constant 1 (1 byte), the kind
    /// byte, a length-prefixed epoch, then the issuer and audience bytes. Its size is 14 plus the
    /// epoch length.
    /// </summary>
    private static ArrayBufferWriter<byte> Start(
        byte messageKind,
        ReadOnlySpan<byte> epoch,
        ChannelRole issuer,
        ChannelRole audience)
    {
        var writer = new ArrayBufferWriter<byte>();
        WriteUInt32(writer, Magic);
        WriteUInt16(writer, 1);
        WriteByte(writer, 1);
        WriteByte(writer, messageKind);
        WriteBytes(writer, epoch);
        WriteByte(writer, (byte)issuer);
        WriteByte(writer, (byte)audience);
        return writer;
    }

    /// <summary>
    /// The epoch check is delegated to ChannelKeyDerivation. Roles must be defined enum values and
    /// must differ, the timestamp must be zero or more, and the request id must be exactly 32
    /// bytes.
    /// </summary>
    private static void ValidateCommon(
        ReadOnlySpan<byte> epoch,
        ChannelRole issuer,
        ChannelRole audience,
        long timestamp,
        ReadOnlySpan<byte> requestId)
    {
        ChannelKeyDerivation.ValidateEpoch(epoch);

        if (!Enum.IsDefined(issuer)
            || !Enum.IsDefined(audience)
            || issuer == audience)
        {
            throw new ArgumentException(
                "Transcript roles must be distinct and defined.");
        }

        if (timestamp < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(timestamp));
        }

        ValidateNonce(requestId);
    }

    private static void ValidateNonce(ReadOnlySpan<byte> nonce)
    {
        if (nonce.Length != 32)
        {
            throw new ArgumentException(
                "A channel nonce must be 32 bytes.");
        }
    }

    /// <summary>
    /// The length range is inclusive: with the request cap, 8,388,608 passes and 8,388,609 throws.
    /// Only the digest's size is checked, not its content.
    /// </summary>
    private static void ValidateBody(
        long length,
        ReadOnlySpan<byte> hash,
        long maximum)
    {
        if (length < 0 || length > maximum)
        {
            throw new ArgumentOutOfRangeException(
                nameof(length));
        }

        if (hash.Length
            != 32)
        {
            throw new ArgumentException(
                "A body digest must be SHA-256.",
                nameof(hash));
        }
    }

    /// <summary>
    /// Null and empty strings both throw. The limit counts UTF-8 bytes, not characters: the 32-byte
    /// method limit fits 32 ASCII letters but only 16 of a two-byte character such as "é".
    /// </summary>
    private static void WriteUtf8(
        IBufferWriter<byte> writer,
        string value,
        int maximumBytes)
    {
        ArgumentNullException.ThrowIfNull(value);
        var bytes = StrictUtf8.GetBytes(value);

        if (bytes.Length == 0 || bytes.Length > maximumBytes)
        {
            throw new ArgumentException(
                "Transcript text field has an invalid length.",
                nameof(value));
        }

        WriteBytes(writer, bytes);
    }

    /// <summary>
    /// Writes a 4-byte big-endian length and then the raw bytes. For example, a 32-byte nonce
    /// becomes 00 00 00 20 followed by its 32 bytes, 36 bytes in all.
    /// </summary>
    private static void WriteBytes(
        IBufferWriter<byte> writer,
        ReadOnlySpan<byte> value)
    {
        WriteUInt32(writer, checked((uint)value.Length));
        // GetSpan may return more room than asked for, so Advance commits exactly value.Length
        // bytes; an empty value writes only its prefix.
        var span = writer.GetSpan(value.Length);
        value.CopyTo(span);
        writer.Advance(value.Length);
    }

    private static void WriteByte(IBufferWriter<byte> writer, byte value)
    {
        writer.GetSpan(1)[0] = value;
        writer.Advance(1);
    }

    /// <summary>
    /// Each fixed-width writer asks for a span of at least its size, writes big-endian and advances
    /// by that size, so the output does not depend on host byte order.
    /// </summary>
    private static void WriteUInt16(IBufferWriter<byte> writer, ushort value)
    {
        BinaryPrimitives.WriteUInt16BigEndian(writer.GetSpan(2), value);
        writer.Advance(2);
    }

    private static void WriteUInt32(IBufferWriter<byte> writer, uint value)
    {
        BinaryPrimitives.WriteUInt32BigEndian(writer.GetSpan(4), value);
        writer.Advance(4);
    }

    private static void WriteInt32(IBufferWriter<byte> writer, int value)
    {
        BinaryPrimitives.WriteInt32BigEndian(writer.GetSpan(4), value);
        writer.Advance(4);
    }

    /// <summary>
    /// For example, a timestamp of 1 becomes seven zero bytes followed by 01.
    /// </summary>
    private static void WriteInt64(IBufferWriter<byte> writer, long value)
    {
        BinaryPrimitives.WriteInt64BigEndian(writer.GetSpan(8), value);
        writer.Advance(8);
    }
}
