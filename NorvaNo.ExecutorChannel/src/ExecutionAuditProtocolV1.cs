/*
 * Encodes execution-audit messages into a fixed big-endian binary layout with an authentication
 * tag at the end, and decodes them with strict checks. Issue validates a message and writes a
 * common header of magic, version, algorithm, kind, roles, epoch, issue and expiry times, and
 * receipt id. It then writes a body that depends on the kind, and a tag over everything before it.
 * Verify runs the same steps in reverse: size bounds, tag, header fields, body, field and time
 * validation, and finally a re-issue of the parsed message that must match the input byte for
 * byte. WriteBody and ReadBody, and WriteLifecycleIdentity and ReadLifecycleIdentity, must keep
 * the same field order.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace NorvaNo.ExecutorChannel;

public static class ExecutionAuditProtocolV1
{
    private const uint Magic = 0x4c5a4152; // LZAR

    /// <summary>
    /// ValidateMessage runs first, so invalid fields throw before any byte is written. The fixed
    /// header is 74 bytes: 4 magic + 2 version + 1 algorithm + 1 kind + 2 roles + 16 epoch + 8 + 8
    /// times + 32 receipt id. Example: an AcceptedAttempt with a 10-byte correlation id has a
    /// 118-byte body (32 capability + 2+10 correlation + 32 action hash + 2 tool/action + 32 prior
    /// digest + 8 deadline). That gives 74 + 118 + the 32-byte tag = 224 bytes.
    /// </summary>
    public static byte[] Issue(ExecutionAuditMessageV1 message, OwnedSecretKey key)
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(key);
        ValidateMessage(message);
        var writer = new ArrayBufferWriter<byte>();
        // Declared outside the try so the finally block can wipe it; it stays null if the tag was
        // never created.
        byte[]? tag = null;
        try
        {
            WriteUInt32(writer, Magic);
            WriteUInt16(writer, ExecutorChannelConstants.ProtocolVersion);
            WriteByte(writer, ExecutorChannelConstants.AlgorithmHmacSha256);
            WriteByte(writer, (byte)message.Kind);
            // Roles come from the kind and not from the message, so each kind always carries the
            // same sender and recipient bytes.
            var (sender, recipient) = RolesFor(message.Kind);
            WriteByte(writer, (byte)sender);
            WriteByte(writer, (byte)recipient);
            WriteRaw(writer, message.Epoch);
            WriteInt64(writer, message.IssuedAtUnixMilliseconds);
            WriteInt64(writer, message.ExpiresAtUnixMilliseconds);
            WriteRaw(writer, message.ReceiptId);
            WriteBody(writer, message);
            // The check counts the tag that is still to come, so every message Issue returns fits
            // the upper bound that Verify enforces.
            if (writer.WrittenCount + ExecutorChannelConstants.MacSize
                > ExecutorChannelConstants.MaximumAuditMessageSize)
            {
                throw new InvalidOperationException("The execution-audit message exceeds its size limit.");
            }
            // The tag covers every byte written so far, header and body alike.
            tag = ChannelAuthenticator.CreateTag(key, writer.WrittenSpan);
            WriteRaw(writer, tag);
            // ToArray makes the returned copy before the finally block clears the writer.
            return writer.WrittenSpan.ToArray();
        }
        finally
        {
            if (tag is not null)
            {
                CryptographicOperations.ZeroMemory(tag);
            }
            // Clears the data written into the writer's buffer after the result has been copied
            // out.
            writer.Clear();
        }
    }

    /// <summary>
    /// Malformed input gives a status rather than an exception, and message stays null unless the
    /// result is Verified. Checks run in this order, and the first one that fails picks the status:
    /// bounds, tag, magic, version, algorithm, kind, roles, epoch, body shape, trailing bytes,
    /// field and time rules, canonical form. expectedEpoch must be exactly 16 bytes or the result
    /// is InvalidEncoding.
    /// </summary>
    public static ExecutionAuditVerificationStatus Verify(
        ReadOnlySpan<byte> encoded,
        OwnedSecretKey key,
        ReadOnlySpan<byte> expectedEpoch,
        long nowUnixMilliseconds,
        out ExecutionAuditMessageV1? message)
    {
        ArgumentNullException.ThrowIfNull(key);
        message = null;
        // A message needs at least one byte beyond the 32-byte tag and may be at most 4096 bytes
        // including it; these bounds also keep the slicing below in range.
        if (expectedEpoch.Length != ExecutorChannelConstants.EpochSize
            || encoded.Length <= ExecutorChannelConstants.MacSize
            || encoded.Length > ExecutorChannelConstants.MaximumAuditMessageSize)
        {
            return ExecutionAuditVerificationStatus.InvalidEncoding;
        }
        var authenticatedLength = encoded.Length - ExecutorChannelConstants.MacSize;
        // The tag is checked before any field is parsed, so bytes that fail authentication never
        // reach the reader.
        if (!ChannelAuthenticator.VerifyTag(
            key,
            encoded[..authenticatedLength],
            encoded[authenticatedLength..]))
        {
            return ExecutionAuditVerificationStatus.InvalidProof;
        }

        try
        {
            // The reader sees only the authenticated part; the tag itself is not parsed.
            var reader = new AuditReader(encoded[..authenticatedLength]);
            if (reader.ReadUInt32() != Magic)
            {
                return ExecutionAuditVerificationStatus.InvalidEncoding;
            }
            if (reader.ReadUInt16() != ExecutorChannelConstants.ProtocolVersion)
            {
                return ExecutionAuditVerificationStatus.UnsupportedVersion;
            }
            if (reader.ReadByte() != ExecutorChannelConstants.AlgorithmHmacSha256)
            {
                return ExecutionAuditVerificationStatus.UnsupportedAlgorithm;
            }
            var kind = (ExecutionAuditMessageKind)reader.ReadByte();
            // Casting an arbitrary byte can give an undefined kind; rejecting it here limits
            // RolesFor and ReadBody to known kinds.
            if (!Enum.IsDefined(kind))
            {
                return ExecutionAuditVerificationStatus.InvalidFields;
            }
            var (sender, recipient) = RolesFor(kind);
            if (reader.ReadByte() != (byte)sender || reader.ReadByte() != (byte)recipient)
            {
                return ExecutionAuditVerificationStatus.WrongRole;
            }
            var epochSpan = reader.ReadExact(ExecutorChannelConstants.EpochSize);
            // Copied out because the span points into the caller's buffer, and the message must
            // own its epoch.
            var epoch = epochSpan.ToArray();
            // Constant-time comparison; a copy that fails the check is wiped before the method
            // returns.
            if (!CryptographicOperations.FixedTimeEquals(epoch, expectedEpoch))
            {
                CryptographicOperations.ZeroMemory(epoch);
                return ExecutionAuditVerificationStatus.WrongEpoch;
            }
            var candidate = new ExecutionAuditMessageV1
            {
                Kind = kind,
                Epoch = epoch,
                IssuedAtUnixMilliseconds = reader.ReadInt64(),
                ExpiresAtUnixMilliseconds = reader.ReadInt64(),
                ReceiptId = reader.ReadExact(ExecutorChannelConstants.Sha256Size).ToArray()
            };
            // ReadBody returns a new instance that reuses candidate's common fields, including the
            // same Epoch and ReceiptId arrays.
            candidate = ReadBody(ref reader, candidate);
            // Bytes left over after the body mean the layout does not match the kind.
            if (!reader.IsAtEnd)
            {
                return ExecutionAuditVerificationStatus.InvalidEncoding;
            }
            // ArgumentOutOfRangeException derives from ArgumentException, so it must be caught
            // first. The time-window checks and the accepted-attempt deadline map to InvalidTime;
            // every other field rule maps to InvalidFields.
            try
            {
                // With a current time given, the message must also satisfy issuedAt <= now <=
                // expiresAt.
                ValidateMessage(candidate, nowUnixMilliseconds);
            }
            catch (ArgumentOutOfRangeException)
            {
                return ExecutionAuditVerificationStatus.InvalidTime;
            }
            catch (ArgumentException)
            {
                return ExecutionAuditVerificationStatus.InvalidFields;
            }
            // Re-encoding the parsed fields with the same key gives the only byte form accepted,
            // so input that decodes to the same fields but differs in bytes fails. FixedTimeEquals
            // returns false when the lengths differ.
            var canonical = Issue(candidate, key);
            try
            {
                if (!CryptographicOperations.FixedTimeEquals(canonical, encoded))
                {
                    return ExecutionAuditVerificationStatus.NonCanonical;
                }
            }
            finally
            {
                // The re-encoded copy holds a tag made with the key and is wiped whether or not it
                // matched.
                CryptographicOperations.ZeroMemory(canonical);
            }
            message = candidate;
            return ExecutionAuditVerificationStatus.Verified;
        }
        catch (Exception exception) when (
            exception is InvalidDataException or DecoderFallbackException or OverflowException)
        {
            return ExecutionAuditVerificationStatus.InvalidEncoding;
        }
    }

    /// <summary>
    /// Hashes the whole encoded message, tag included, into 32 bytes, the same size as the
    /// PriorDigest fields.
    /// </summary>
    public static byte[] ComputeDigest(ReadOnlySpan<byte> encoded)
        => SHA256.HashData(encoded);

    /// <summary>
    /// Each case here must match its reader field for field. Enum fields are narrowed to one byte
    /// (Outcome, Tool, Action, kinds, Disposition) or two bytes (Reason), so their values must fit
    /// those widths.
    /// </summary>
    private static void WriteBody(IBufferWriter<byte> writer, ExecutionAuditMessageV1 message)
    {
        switch (message.Kind)
        {
            case ExecutionAuditMessageKind.AcceptedAttempt:
                WriteLifecycleIdentity(writer, message);
                WriteRaw(writer, message.PriorDigest);
                WriteInt64(writer, message.TerminalDeadlineUnixMilliseconds);
                break;
            case ExecutionAuditMessageKind.TerminalResult:
                WriteLifecycleIdentity(writer, message);
                WriteRaw(writer, message.PriorDigest);
                WriteByte(writer, (byte)message.Outcome);
                WriteUInt16(writer, (ushort)message.Reason);
                WriteInt64(writer, message.DurationMilliseconds);
                break;
            case ExecutionAuditMessageKind.ValidationFailure:
                // The presence flag is 1 when a lifecycle identity follows and 0 when it is left
                // out; ReadValidation rejects any other value.
                WriteByte(writer, (byte)(message.CapabilityId is null ? 0 : 1));
                if (message.CapabilityId is not null)
                {
                    WriteLifecycleIdentity(writer, message);
                }
                WriteUInt16(writer, (ushort)message.Reason);
                break;
            case ExecutionAuditMessageKind.DirectRejectionSummary:
                WriteInt64(writer, message.BucketStartUnixMilliseconds);
                WriteUInt16(writer, (ushort)message.Reason);
                WriteUInt32(writer, message.Count);
                break;
            case ExecutionAuditMessageKind.Acknowledgement:
                WriteByte(writer, (byte)message.AcknowledgedKind);
                WriteRaw(writer, message.PriorDigest);
                WriteByte(writer, (byte)message.Disposition);
                WriteUtf8(writer, message.EventId, 64);
                WriteUtf8(writer, message.EventHash, 128);
                WriteInt64(writer, message.EventSequence);
                WriteInt64(writer, message.CommittedAtUnixMilliseconds);
                break;
            // Not reached after ValidateMessage, which rejects undefined kinds first.
            default:
                throw new ArgumentOutOfRangeException(nameof(message.Kind));
        }
    }

    /// <summary>
    /// Builds a new message from common's header fields plus the body fields. Object initializers
    /// run in textual order, so the reads follow WriteBody's write order. AcknowledgedKind,
    /// Disposition and Reason are cast without checks here; ValidateMessage rejects undefined
    /// values afterwards.
    /// </summary>
    private static ExecutionAuditMessageV1 ReadBody(
        ref AuditReader reader,
        ExecutionAuditMessageV1 common) => common.Kind switch
        {
            ExecutionAuditMessageKind.AcceptedAttempt => ReadAccepted(ref reader, common),
            ExecutionAuditMessageKind.TerminalResult => ReadTerminal(ref reader, common),
            ExecutionAuditMessageKind.ValidationFailure => ReadValidation(ref reader, common),
            ExecutionAuditMessageKind.DirectRejectionSummary => new ExecutionAuditMessageV1
            {
                Kind = common.Kind,
                Epoch = common.Epoch,
                IssuedAtUnixMilliseconds = common.IssuedAtUnixMilliseconds,
                ExpiresAtUnixMilliseconds = common.ExpiresAtUnixMilliseconds,
                ReceiptId = common.ReceiptId,
                BucketStartUnixMilliseconds = reader.ReadInt64(),
                Reason = (ExecutionAuditReason)reader.ReadUInt16(),
                Count = reader.ReadUInt32()
            },
            ExecutionAuditMessageKind.Acknowledgement => new ExecutionAuditMessageV1
            {
                Kind = common.Kind,
                Epoch = common.Epoch,
                IssuedAtUnixMilliseconds = common.IssuedAtUnixMilliseconds,
                ExpiresAtUnixMilliseconds = common.ExpiresAtUnixMilliseconds,
                ReceiptId = common.ReceiptId,
                AcknowledgedKind = (ExecutionAuditMessageKind)reader.ReadByte(),
                PriorDigest = reader.ReadExact(ExecutorChannelConstants.Sha256Size).ToArray(),
                Disposition = (ExecutionAuditAcknowledgementDisposition)reader.ReadByte(),
                EventId = reader.ReadUtf8(64),
                EventHash = reader.ReadUtf8(128),
                EventSequence = reader.ReadInt64(),
                CommittedAtUnixMilliseconds = reader.ReadInt64()
            },
            _ => throw new InvalidDataException("Invalid execution-audit message.")
        };

    /// <summary>
    /// Reads the identity, prior digest, a one-byte outcome, a two-byte reason and the duration, in
    /// the order of the TerminalResult case of WriteBody. Outcome and Reason are cast unchecked and
    /// validated later.
    /// </summary>
    private static ExecutionAuditMessageV1 ReadTerminal(
        ref AuditReader reader,
        ExecutionAuditMessageV1 common)
    {
        var (capability, correlation, actionHash, tool, action) = ReadLifecycleIdentity(ref reader);
        return new ExecutionAuditMessageV1
        {
            Kind = common.Kind,
            Epoch = common.Epoch,
            IssuedAtUnixMilliseconds = common.IssuedAtUnixMilliseconds,
            ExpiresAtUnixMilliseconds = common.ExpiresAtUnixMilliseconds,
            ReceiptId = common.ReceiptId,
            CapabilityId = capability,
            CorrelationId = correlation,
            CanonicalActionHash = actionHash,
            Tool = tool,
            Action = action,
            PriorDigest = reader.ReadExact(ExecutorChannelConstants.Sha256Size).ToArray(),
            Outcome = (ExecutionTerminalOutcome)reader.ReadByte(),
            Reason = (ExecutionAuditReason)reader.ReadUInt16(),
            DurationMilliseconds = reader.ReadInt64()
        };
    }

    /// <summary>
    /// Reads in the order of the AcceptedAttempt case of WriteBody. Terminal fields keep their
    /// defaults, which ValidateUnusedTerminal then requires.
    /// </summary>
    private static ExecutionAuditMessageV1 ReadAccepted(
        ref AuditReader reader,
        ExecutionAuditMessageV1 common)
    {
        var (capability, correlation, actionHash, tool, action) = ReadLifecycleIdentity(ref reader);
        return new ExecutionAuditMessageV1
        {
            Kind = common.Kind,
            Epoch = common.Epoch,
            IssuedAtUnixMilliseconds = common.IssuedAtUnixMilliseconds,
            ExpiresAtUnixMilliseconds = common.ExpiresAtUnixMilliseconds,
            ReceiptId = common.ReceiptId,
            CapabilityId = capability,
            CorrelationId = correlation,
            CanonicalActionHash = actionHash,
            Tool = tool,
            Action = action,
            PriorDigest = reader.ReadExact(ExecutorChannelConstants.Sha256Size).ToArray(),
            TerminalDeadlineUnixMilliseconds = reader.ReadInt64()
        };
    }

    private static ExecutionAuditMessageV1 ReadValidation(
        ref AuditReader reader,
        ExecutionAuditMessageV1 common)
    {
        var flag = reader.ReadByte();
        // Only 0 and 1 are accepted, so each message has exactly one byte form.
        if (flag > 1)
        {
            throw new InvalidDataException("Invalid execution-audit message.");
        }
        // With no identity only the reason follows; CapabilityId, CorrelationId and
        // CanonicalActionHash stay null, which is the absent form ValidateMessage accepts.
        if (flag == 0)
        {
            return new ExecutionAuditMessageV1
            {
                Kind = common.Kind,
                Epoch = common.Epoch,
                IssuedAtUnixMilliseconds = common.IssuedAtUnixMilliseconds,
                ExpiresAtUnixMilliseconds = common.ExpiresAtUnixMilliseconds,
                ReceiptId = common.ReceiptId,
                Reason = (ExecutionAuditReason)reader.ReadUInt16()
            };
        }
        var (capability, correlation, actionHash, tool, action) = ReadLifecycleIdentity(ref reader);
        return new ExecutionAuditMessageV1
        {
            Kind = common.Kind,
            Epoch = common.Epoch,
            IssuedAtUnixMilliseconds = common.IssuedAtUnixMilliseconds,
            ExpiresAtUnixMilliseconds = common.ExpiresAtUnixMilliseconds,
            ReceiptId = common.ReceiptId,
            CapabilityId = capability,
            CorrelationId = correlation,
            CanonicalActionHash = actionHash,
            Tool = tool,
            Action = action,
            Reason = (ExecutionAuditReason)reader.ReadUInt16()
        };
    }

    /// <summary>
    /// Identity block: a 32-byte capability id, a length-prefixed correlation id of at most 128
    /// bytes, a 32-byte action hash, then tool and action as one byte each.
    /// </summary>
    private static void WriteLifecycleIdentity(
        IBufferWriter<byte> writer,
        ExecutionAuditMessageV1 message)
    {
        WriteRaw(writer, message.CapabilityId);
        WriteUtf8(writer, message.CorrelationId, 128);
        WriteRaw(writer, message.CanonicalActionHash);
        WriteByte(writer, (byte)message.Tool);
        WriteByte(writer, (byte)message.Action);
    }

    /// <summary>
    /// Tuple elements are evaluated left to right, which keeps the read order the same as
    /// WriteLifecycleIdentity's write order.
    /// </summary>
    private static (byte[] CapabilityId, string CorrelationId, byte[] ActionHash,
        CapabilityToolCategory Tool, CapabilityToolAction Action) ReadLifecycleIdentity(
        ref AuditReader reader)
        => (
            reader.ReadExact(ExecutorChannelConstants.Sha256Size).ToArray(),
            reader.ReadUtf8(128),
            reader.ReadExact(ExecutorChannelConstants.Sha256Size).ToArray(),
            (CapabilityToolCategory)reader.ReadByte(),
            (CapabilityToolAction)reader.ReadByte());

    /// <summary>
    /// Time problems throw ArgumentOutOfRangeException and other field problems throw
    /// ArgumentException, which Verify maps to different statuses. With no current time, as in
    /// Issue, only the message's own time window is checked.
    /// </summary>
    private static void ValidateMessage(
        ExecutionAuditMessageV1 message,
        long? nowUnixMilliseconds = null)
    {
        if (!Enum.IsDefined(message.Kind))
        {
            throw new ArgumentException("Invalid execution-audit message kind.", nameof(message));
        }
        ValidateFixed(message.Epoch, ExecutorChannelConstants.EpochSize, nameof(message.Epoch));
        ValidateFixed(message.ReceiptId, ExecutorChannelConstants.Sha256Size, nameof(message.ReceiptId));
        // Expiry must be strictly after issuance and at most 30 000 ms later. For example, issued
        // 1 000 with expiry 31 000 passes, while expiry 31 001 fails.
        if (message.IssuedAtUnixMilliseconds < 0
            || message.ExpiresAtUnixMilliseconds <= message.IssuedAtUnixMilliseconds
            || message.ExpiresAtUnixMilliseconds - message.IssuedAtUnixMilliseconds
                > 30_000)
        {
            throw new ArgumentOutOfRangeException(nameof(message.IssuedAtUnixMilliseconds));
        }
        // Both bounds are inclusive: a current time equal to issuedAt or to expiresAt is accepted.
        if (nowUnixMilliseconds is { } now
            && (message.IssuedAtUnixMilliseconds > now || message.ExpiresAtUnixMilliseconds < now))
        {
            throw new ArgumentOutOfRangeException(nameof(nowUnixMilliseconds));
        }

        switch (message.Kind)
        {
            case ExecutionAuditMessageKind.AcceptedAttempt:
                ValidateLifecycle(message);
                ValidateFixed(message.PriorDigest, ExecutorChannelConstants.Sha256Size, nameof(message.PriorDigest));
                // The deadline must come after issuance by at most 660 000 ms.
                if (message.TerminalDeadlineUnixMilliseconds <= message.IssuedAtUnixMilliseconds
                    || message.TerminalDeadlineUnixMilliseconds - message.IssuedAtUnixMilliseconds
                        > 660_000)
                {
                    throw new ArgumentOutOfRangeException(nameof(message.TerminalDeadlineUnixMilliseconds));
                }
                ValidateUnusedTerminal(message);
                break;
            case ExecutionAuditMessageKind.TerminalResult:
                ValidateLifecycle(message);
                ValidateFixed(message.PriorDigest, ExecutorChannelConstants.Sha256Size, nameof(message.PriorDigest));
                // None is refused as an outcome, but Reason may be None as long as it is a defined
                // value. Duration may run from 0 to 660 000 inclusive.
                if (message.Outcome == ExecutionTerminalOutcome.None
                    || !Enum.IsDefined(message.Outcome)
                    || !Enum.IsDefined(message.Reason)
                    || message.DurationMilliseconds < 0
                    || message.DurationMilliseconds > 660_000)
                {
                    throw new ArgumentException("Invalid terminal execution-audit fields.", nameof(message));
                }
                break;
            case ExecutionAuditMessageKind.ValidationFailure:
                if (message.Reason == ExecutionAuditReason.None || !Enum.IsDefined(message.Reason))
                {
                    throw new ArgumentException("A validation reason is required.", nameof(message));
                }
                // A capability id requires the whole identity to be valid; without one, the
                // correlation id and action hash must be absent too.
                if (message.CapabilityId is not null)
                {
                    ValidateLifecycle(message);
                }
                else if (message.CorrelationId is not null || message.CanonicalActionHash is not null)
                {
                    throw new ArgumentException(
                        "Validation identity must be complete or absent.",
                        nameof(message));
                }
                break;
            case ExecutionAuditMessageKind.DirectRejectionSummary:
                // The bucket start must be a non-negative multiple of 60 000 that lies less than
                // 480 000 ms before issuance. Example: issued at 1 000 000 allows buckets 540 000
                // through 960 000, while 480 000 lies 520 000 back and fails.
                if (message.Reason is not (
                    ExecutionAuditReason.RequestRejected or
                    ExecutionAuditReason.GatewayUnavailable)
                    || message.Count == 0
                    || message.BucketStartUnixMilliseconds < 0
                    || message.BucketStartUnixMilliseconds % 60_000 != 0
                    || message.BucketStartUnixMilliseconds > message.IssuedAtUnixMilliseconds
                    || message.IssuedAtUnixMilliseconds - message.BucketStartUnixMilliseconds
                        >= 480_000)
                {
                    throw new ArgumentException(
                        "Invalid direct-rejection summary fields.",
                        nameof(message));
                }
                break;
            case ExecutionAuditMessageKind.Acknowledgement:
                // An acknowledgement may refer to any defined kind except another acknowledgement.
                if (message.AcknowledgedKind == ExecutionAuditMessageKind.Acknowledgement
                    || !Enum.IsDefined(message.AcknowledgedKind)
                    || !Enum.IsDefined(message.Disposition))
                {
                    throw new ArgumentException("Invalid acknowledgement disposition.", nameof(message));
                }
                ValidateFixed(message.PriorDigest, ExecutorChannelConstants.Sha256Size, nameof(message.PriorDigest));
                ValidateText(message.EventId, 64, nameof(message.EventId));
                ValidateText(message.EventHash, 128, nameof(message.EventHash));
                // Sequence numbers start at 1; a commit time of 0 is allowed.
                if (message.EventSequence <= 0 || message.CommittedAtUnixMilliseconds < 0)
                {
                    throw new ArgumentException("Invalid acknowledgement event identity.", nameof(message));
                }
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(message.Kind));
        }
    }

    /// <summary>
    /// Every identity field is required once an identity is present: two 32-byte hashes, a bounded
    /// correlation id, and a defined tool and action.
    /// </summary>
    private static void ValidateLifecycle(ExecutionAuditMessageV1 message)
    {
        ValidateFixed(message.CapabilityId, ExecutorChannelConstants.Sha256Size, nameof(message.CapabilityId));
        ValidateFixed(
            message.CanonicalActionHash,
            ExecutorChannelConstants.Sha256Size,
            nameof(message.CanonicalActionHash));
        ValidateText(
            message.CorrelationId,
            128,
            nameof(message.CorrelationId));
        if (!Enum.IsDefined(message.Tool) || !Enum.IsDefined(message.Action))
        {
            throw new ArgumentException("Invalid lifecycle tool/action.", nameof(message));
        }
    }

    /// <summary>
    /// Only None outcome, None reason and zero duration are accepted, which are the values
    /// ReadAccepted leaves on decode.
    /// </summary>
    private static void ValidateUnusedTerminal(ExecutionAuditMessageV1 message)
    {
        if (message.Outcome != ExecutionTerminalOutcome.None
            || message.Reason != ExecutionAuditReason.None
            || message.DurationMilliseconds != 0)
        {
            throw new ArgumentException("Accepted attempts cannot contain terminal fields.", nameof(message));
        }
    }

    private static void ValidateFixed(byte[]? value, int length, string name)
    {
        // Null counts as a wrong length.
        if (value is null || value.Length != length)
        {
            throw new ArgumentException($"{name} must be {length} bytes.", name);
        }
    }

    private static void ValidateText(string? value, int maximumBytes, string name)
    {
        // Control characters are rejected per UTF-16 char before the bytes are counted.
        if (string.IsNullOrEmpty(value) || value.Any(char.IsControl))
        {
            throw new ArgumentException($"{name} is required and cannot contain control characters.", name);
        }
        try
        {
            // The strict encoding throws on unpaired surrogates instead of replacing them, which
            // becomes the not-valid-UTF-8 error below.
            if (StrictUtf8.GetByteCount(value) > maximumBytes)
            {
                throw new ArgumentException($"{name} exceeds its UTF-8 bound.", name);
            }
        }
        catch (EncoderFallbackException)
        {
            throw new ArgumentException($"{name} is not valid UTF-8 text.", name);
        }
    }

    /// <summary>
    /// Issue writes these role bytes and Verify requires them, so the sender and recipient follow
    /// from the kind alone.
    /// </summary>
    private static (ChannelRole Sender, ChannelRole Recipient) RolesFor(
        ExecutionAuditMessageKind kind)
        => kind == ExecutionAuditMessageKind.Acknowledgement
            ? (ChannelRole.Gateway, ChannelRole.Executor)
            : (ChannelRole.Executor, ChannelRole.Gateway);

    /// <summary>
    /// Writes a big-endian two-byte length and then the bytes, with no terminator. It throws
    /// InvalidOperationException past the limit, though ValidateMessage normally rejects the same
    /// bound earlier.
    /// </summary>
    private static void WriteUtf8(IBufferWriter<byte> writer, string value, int maximumBytes)
    {
        var byteCount = StrictUtf8.GetByteCount(value);
        if (byteCount > maximumBytes || byteCount > ushort.MaxValue)
        {
            throw new InvalidOperationException("Execution-audit text exceeds its size limit.");
        }
        WriteUInt16(writer, checked((ushort)byteCount));
        // GetSpan may return more room than byteCount; Advance commits exactly the encoded count.
        var destination = writer.GetSpan(byteCount);
        StrictUtf8.GetBytes(value.AsSpan(), destination);
        writer.Advance(byteCount);
    }

    private static void WriteByte(IBufferWriter<byte> writer, byte value)
    {
        writer.GetSpan(sizeof(byte))[0] = value;
        writer.Advance(sizeof(byte));
    }

    /// <summary>
    /// Every integer is written big-endian, which matches how AuditReader reads them.
    /// </summary>
    private static void WriteUInt16(IBufferWriter<byte> writer, ushort value)
    {
        BinaryPrimitives.WriteUInt16BigEndian(writer.GetSpan(sizeof(ushort)), value);
        writer.Advance(sizeof(ushort));
    }

    private static void WriteUInt32(IBufferWriter<byte> writer, uint value)
    {
        BinaryPrimitives.WriteUInt32BigEndian(writer.GetSpan(sizeof(uint)), value);
        writer.Advance(sizeof(uint));
    }

    private static void WriteInt64(IBufferWriter<byte> writer, long value)
    {
        BinaryPrimitives.WriteInt64BigEndian(writer.GetSpan(sizeof(long)), value);
        writer.Advance(sizeof(long));
    }

    /// <summary>
    /// Copies the bytes as they are, with no length prefix; the fixed sizes are enforced by
    /// ValidateMessage.
    /// </summary>
    private static void WriteRaw(IBufferWriter<byte> writer, ReadOnlySpan<byte> value)
    {
        value.CopyTo(writer.GetSpan(value.Length));
        writer.Advance(value.Length);
    }

    /// <summary>
    /// No byte-order mark, and exceptions on invalid input in both directions, so text is never
    /// silently replaced when encoded or decoded.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    /// <summary>
    /// Forward-only cursor over a span. Each read advances _offset and throws InvalidDataException
    /// when too few bytes remain, which Verify maps to InvalidEncoding.
    /// </summary>
    private ref struct AuditReader
    {
        private readonly ReadOnlySpan<byte> _encoded;
        private int _offset;
        public AuditReader(ReadOnlySpan<byte> encoded) => _encoded = encoded;

        public bool IsAtEnd => _offset == _encoded.Length;
        public byte ReadByte() => ReadExact(1)[0];
        public ushort ReadUInt16()
            => BinaryPrimitives.ReadUInt16BigEndian(ReadExact(sizeof(ushort)));
        public uint ReadUInt32()
            => BinaryPrimitives.ReadUInt32BigEndian(ReadExact(sizeof(uint)));
        public long ReadInt64()
            => BinaryPrimitives.ReadInt64BigEndian(ReadExact(sizeof(long)));

        /// <summary>
        /// A zero or over-limit length prefix is rejected before any text is decoded; invalid UTF-8
        /// then throws DecoderFallbackException.
        /// </summary>
        public string ReadUtf8(int maximumBytes)
        {
            var length = ReadUInt16();
            if (length == 0 || length > maximumBytes)
            {
                throw new InvalidDataException("Invalid execution-audit message.");
            }
            return StrictUtf8.GetString(ReadExact(length));
        }

        /// <summary>
        /// Returns a slice of the underlying buffer without copying, so callers use ToArray when
        /// the bytes must outlive the span. Comparing against the remaining length avoids overflow
        /// in _offset + length.
        /// </summary>
        public ReadOnlySpan<byte> ReadExact(int length)
        {
            if (length < 0 || length > _encoded.Length - _offset)
            {
                throw new InvalidDataException("Invalid execution-audit message.");
            }
            var result = _encoded.Slice(_offset, length);
            _offset += length;
            return result;
        }
    }
}
