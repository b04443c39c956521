/*
 * Tests the channel library directly, without any process: the bootstrap codec's round trip and
 * refusals, the issue and verify of capability envelopes, and audit receipts. All tests share one
 * random epoch and one key set as static fields. Every envelope and receipt is issued and verified
 * under those, except where a test uses a fresh random epoch or another purpose's key to get a
 * failure. Bootstrap builds a document for a given role that carries only the keys that role
 * requires.
 */
using System.Security.Cryptography;
using NorvaNo.ExecutorChannel;

namespace NorvaNo.Tests.ExecutorChannel;

/// <summary>The bootstrap codec, capability envelopes and audit receipts of NorvaNo.ExecutorChannel.</summary>
public sealed class ExecutorChannelTests
{
    /// <summary>
    /// 16 random bytes; any other random 16 bytes passed at verify time count as a different epoch.
    /// </summary>
    private static readonly byte[] Epoch = RandomNumberGenerator.GetBytes(16);
    /// <summary>
    /// Derived once from a random 32-byte secret and the epoch; each purpose's key is taken from
    /// this set with GetKey.
    /// </summary>
    private static readonly OwnedChannelKeys Keys = ChannelKeyDerivation.DeriveKeys(RandomNumberGenerator.GetBytes(32), Epoch);

    /// <summary>
    /// The socket path and gateway port 5123 are fixed so the round-trip test can compare them; the
    /// key list depends on the role passed in.
    /// </summary>
    private static ChannelBootstrapDocument Bootstrap(ChannelRole role) => new(
        role,
        new ChannelEndpointDescriptor(ChannelTransportKind.UnixDomainSocket, "/tmp/lz-exec-test/executor.sock"),
        Epoch,
        ChannelBootstrapDocument.RequiredPurposes(role).Select(purpose => KeyValuePair.Create(purpose, Keys.GetKey(purpose))),
        gatewayPort: 5123);

    [Fact]
    public async Task Bootstrap_EncodedForTheChild_ReadsBackWithItsKeys()
    {
        using var sent = Bootstrap(ChannelRole.Executor);
        // Encodes to bytes and reads them back from a MemoryStream as the executor, the same role
        // the document was built for.
        using var read = await ChannelBootstrapCodec.ReadAsync(new MemoryStream(ChannelBootstrapCodec.Encode(sent)), ChannelRole.Executor, CancellationToken.None);

        Assert.Equal(sent.Endpoint, read.Endpoint);
        Assert.Equal(sent.Supervisor, read.Supervisor);
        Assert.Equal(5123, read.GatewayPort);
        Assert.Equal(Epoch, read.Epoch.ToArray());
        // Compares the key bytes for each purpose, because the two documents hold separate key
        // objects.
        Assert.All(sent.KeyPurposes, purpose => Assert.Equal(sent.GetKey(purpose).GetSpan().ToArray(), read.GetKey(purpose).GetSpan().ToArray()));
    }

    [Theory]
    [InlineData("gateway-role", typeof(InvalidDataException))]
    [InlineData("truncated", typeof(EndOfStreamException))]
    public async Task Bootstrap_ForAnotherRoleOrCutShort_IsRefused(string variant, Type expected)
    {
        // For "gateway-role" the document is built for the gateway but read as the executor, which
        // must throw InvalidDataException.
        using var document = Bootstrap(variant == "gateway-role" ? ChannelRole.Gateway : ChannelRole.Executor);
        var encoded = ChannelBootstrapCodec.Encode(document);
        // Drops the last 5 bytes, so the reader runs out of input before the document ends and
        // throws EndOfStreamException.
        if (variant == "truncated") encoded = encoded[..^5];

        await Assert.ThrowsAsync(expected, () => ChannelBootstrapCodec.ReadAsync(new MemoryStream(encoded), ChannelRole.Executor, CancellationToken.None));
    }

    [Fact]
    public void ListCapability_IssuesAndVerifies_AndATamperedOrForeignEnvelopeDoesNot()
    {
        var key = Keys.GetKey(ChannelKeyPurpose.CapabilityEnvelopeV1);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The expiry is now + 30,000 ms, a 30-second window; a resolution root and a directory
        // snapshot both name /work as the directory to list.
        var claims = new CapabilityClaimsV1(Epoch, RandomNumberGenerator.GetBytes(32), "list-1", now, now + 30_000,
            CapabilityToolCategory.Filesystem, CapabilityToolAction.List, RandomNumberGenerator.GetBytes(32), CapabilityAuthorizationBasis.PolicyAllow, 90,
            [CapabilityPathAuthorityV1.CreateResolutionRoot("/work"),
             CapabilityPathAuthorityV1.CreateSnapshot(CapabilityPathPurpose.OperationTarget, CapabilityPathIntent.ExistingDirectoryList, true, CapabilityPathEntryKind.Directory, "/work", "/work", "fp")],
            [], new FilesystemCapabilityRestrictionV1(CapabilityPathIntent.ExistingDirectoryList));
        var envelope = CapabilityEnvelopeV1.IssueBinary(claims, key);

        // Issued as binary but verified from its base64url text, so both forms must carry the same
        // envelope.
        Assert.Equal(CapabilityEnvelopeVerificationStatus.Verified, CapabilityEnvelopeV1.VerifyBase64Url(Base64Url.Encode(envelope), key, Epoch, out var verified));
        Assert.Equal(CapabilityToolAction.List, verified!.Action);
        // Same bytes and key, but a random epoch gives WrongEpoch.
        Assert.Equal(CapabilityEnvelopeVerificationStatus.WrongEpoch, CapabilityEnvelopeV1.VerifyBinary(envelope, key, RandomNumberGenerator.GetBytes(16), out _));
        // Flips one bit 40 bytes from the end; with the right epoch, verification now reports
        // InvalidProof.
        envelope[^40] ^= 1;
        Assert.Equal(CapabilityEnvelopeVerificationStatus.InvalidProof, CapabilityEnvelopeV1.VerifyBinary(envelope, key, Epoch, out _));
    }

    [Fact]
    public void AuditReceipts_DirectRejectionSummaryAndGatewayAcknowledgement_Verify()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // BucketStartUnixMilliseconds rounds now down to a whole minute: for now = 125,000 it is
        // 125,000 - 5,000 = 120,000.
        var summary = ExecutionAuditProtocolV1.Issue(new ExecutionAuditMessageV1
        {
            Kind = ExecutionAuditMessageKind.DirectRejectionSummary, Epoch = Epoch, IssuedAtUnixMilliseconds = now, ExpiresAtUnixMilliseconds = now + 30_000,
            ReceiptId = ExecutionAuditMessageV1.CreateReceiptId(), BucketStartUnixMilliseconds = now - now % 60_000, Reason = ExecutionAuditReason.RequestRejected, Count = 3
        }, Keys.GetKey(ChannelKeyPurpose.ExecutorAuditReceiptV1));
        // Tied to the summary through PriorDigest and signed with the gateway acknowledgement key,
        // not the executor receipt key.
        var acknowledgement = ExecutionAuditProtocolV1.Issue(new ExecutionAuditMessageV1
        {
            Kind = ExecutionAuditMessageKind.Acknowledgement, Epoch = Epoch, IssuedAtUnixMilliseconds = now, ExpiresAtUnixMilliseconds = now + 30_000,
            ReceiptId = ExecutionAuditMessageV1.CreateReceiptId(), AcknowledgedKind = ExecutionAuditMessageKind.DirectRejectionSummary,
            PriorDigest = ExecutionAuditProtocolV1.ComputeDigest(summary), Disposition = ExecutionAuditAcknowledgementDisposition.Committed,
            EventId = "evt-1", EventHash = "abc", EventSequence = 1, CommittedAtUnixMilliseconds = now
        }, Keys.GetKey(ChannelKeyPurpose.GatewayAuditAcknowledgementV1));

        // Verify also takes the current time; the same now used at issue falls inside the
        // 30-second window.
        Assert.Equal(ExecutionAuditVerificationStatus.Verified, ExecutionAuditProtocolV1.Verify(summary, Keys.GetKey(ChannelKeyPurpose.ExecutorAuditReceiptV1), Epoch, now, out var received));
        Assert.Equal(3u, received!.Count);
        Assert.Equal(ExecutionAuditVerificationStatus.Verified, ExecutionAuditProtocolV1.Verify(acknowledgement, Keys.GetKey(ChannelKeyPurpose.GatewayAuditAcknowledgementV1), Epoch, now, out _));
        // The acknowledgement checked with the executor receipt key fails, so a key for one
        // purpose does not verify the other purpose's messages.
        Assert.Equal(ExecutionAuditVerificationStatus.InvalidProof, ExecutionAuditProtocolV1.Verify(acknowledgement, Keys.GetKey(ChannelKeyPurpose.ExecutorAuditReceiptV1), Epoch, now, out _));
    }
}
