using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorvaNo.Common.Canonicalization;
using NorvaNo.Common.Filesystem;
using NorvaNo.Executor.Canonicalization;
using NorvaNo.ExecutorChannel;

namespace NorvaNo.Tests.Executor;

/// <summary>
/// Starts the built executor (artifacts/install/executor/NorvaNo.Executor) the way a supervisor
/// would: a 0700 runtime folder, a bootstrap encoded with ChannelBootstrapCodec on stdin, then
/// signed requests over the Unix socket. It also stands in for the gateway's two roles: it issues
/// capability envelopes, and a loopback listener verifies audit receipts and signs
/// acknowledgements with ExecutionAuditProtocolV1.
/// </summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class ExecutorHost : IDisposable
{
    private readonly string _runtimeDirectory;
    private readonly string _dataDirectory = Directory.CreateTempSubdirectory("norvano-executor-data-").FullName;
    private readonly LoopbackServer _gateway;
    private long _eventSequence;

    public ExecutorHost() : this(SupervisorProcessIdentity.Current()) { }

    internal ExecutorHost(SupervisorProcessIdentity supervisor)
    {
        // A fresh 16-byte epoch and key set per host keep envelopes and receipts from one host
        // from verifying on another.
        Epoch = RandomNumberGenerator.GetBytes(16);
        Keys = ChannelKeyDerivation.DeriveKeys(RandomNumberGenerator.GetBytes(32), Epoch);
        _gateway = new LoopbackServer(AcknowledgeReceiptAsync);
        // A short fixed prefix under /tmp keeps the socket path within the Unix socket path limit
        // (108 bytes on Linux), which a deep temp folder could exceed; 8 random bytes give 16 hex
        // characters.
        _runtimeDirectory = "/tmp/lz-exec-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
        // The directory must not already exist; the identity it returns goes into the endpoint
        // descriptor.
        var identity = UnixFileIdentityReader.CreateDirectoryExclusive(_runtimeDirectory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        SocketPath = Path.Combine(_runtimeDirectory, "executor.sock");
        using var bootstrap = new ChannelBootstrapDocument(
            ChannelRole.Executor,
            new ChannelEndpointDescriptor(ChannelTransportKind.UnixDomainSocket, SocketPath, identity),
            supervisor,
            Epoch,
            ChannelBootstrapDocument.RequiredPurposes(ChannelRole.Executor).Select(purpose => KeyValuePair.Create(purpose, Keys.GetKey(purpose))),
            _gateway.Port);

        var startInfo = new ProcessStartInfo(Path.Combine(TestPaths.RepositoryRoot(), "artifacts/install/executor/NorvaNo.Executor"))
        {
            RedirectStandardInput = true,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        // The executor's data and home stay inside the throwaway folder deleted in Dispose.
        startInfo.Environment["NORVANO_DATA_DIR"] = _dataDirectory;
        startInfo.Environment["HOME"] = _dataDirectory;
        Process = Process.Start(startInfo)!;
        // The bootstrap is binary, so it goes to the raw stream rather than through the text
        // writer; stdin stays open.
        Process.StandardInput.BaseStream.Write(ChannelBootstrapCodec.Encode(bootstrap));
        Process.StandardInput.BaseStream.Flush();
        // Output is drained without being awaited, so a full pipe never stalls the executor.
        Process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        Process.StandardError.BaseStream.CopyToAsync(Stream.Null);
        // Waits up to 300 × 100 ms = 30 s, stopping early if the executor has already exited.
        for (var waited = 0; !File.Exists(SocketPath) && !Process.HasExited && waited < 300; waited++) Thread.Sleep(100);
        if (!File.Exists(SocketPath)) throw new InvalidOperationException("The executor did not bind its socket.");

        // Every connection is a new Unix socket to SocketPath; the "executor" host in BaseAddress
        // only fills the request URI and never reaches DNS.
        Client = new HttpClient(new SocketsHttpHandler
        {
            ConnectCallback = async (_, cancellationToken) =>
            {
                var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                await socket.ConnectAsync(new UnixDomainSocketEndPoint(SocketPath), cancellationToken);
                return new NetworkStream(socket, ownsSocket: true);
            }
        }) { BaseAddress = new Uri("http://executor") };
    }

    public byte[] Epoch { get; }
    public OwnedChannelKeys Keys { get; }
    public string SocketPath { get; }
    public Process Process { get; }
    public HttpClient Client { get; }

    /// <summary>When false the gateway stand-in refuses every receipt, as an absent gateway would.</summary>
    public bool GatewayAcknowledges { get; set; } = true;

    public List<ExecutionAuditMessageKind> ReceivedReceipts { get; } = [];

    public void Dispose()
    {
        Client.Dispose();
        // The process is gone before its runtime and data folders are deleted.
        if (!Process.HasExited) Process.Kill();
        Process.WaitForExit();
        _gateway.Dispose();
        Keys.Dispose();
        Directory.Delete(_runtimeDirectory, recursive: true);
        Directory.Delete(_dataDirectory, recursive: true);
    }

    /// <summary>A supervisor health request, signed unless a tamper step changes it after signing.</summary>
    public HttpRequestMessage Health(byte[]? requestId = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/internal/health");
        // Callers pass an existing id to build a replay.
        requestId ??= RandomNumberGenerator.GetBytes(32);
        // The header and the transcript carry this same timestamp, so editing the header after
        // signing breaks the MAC.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var transcript = ChannelTranscriptEncoder.Encode(new HealthRequestTranscript(Epoch, ChannelRole.Supervisor, ChannelRole.Executor, "GET", "/internal/health", timestamp, requestId));
        AddHeaders(request, ChannelHeaderNames.SupervisorRoleValue, timestamp, requestId,
            ChannelAuthenticator.CreateTag(Keys.GetKey(ChannelKeyPurpose.SupervisorToExecutorHealthRequest), transcript));
        return request;
    }

    /// <summary>True when the executor's health response MAC verifies over the body it sent.</summary>
    public bool VerifyHealthResponse(HttpResponseMessage response, byte[] requestId, byte[] body)
    {
        // Single throws when a header is missing or repeated, which fails verification loudly.
        string Header(string name) => response.Headers.GetValues(name).Single();
        // The response MAC binds the request id, status, timestamp, nonce, and the length and
        // SHA-256 of the exact body bytes.
        var transcript = ChannelTranscriptEncoder.Encode(new HealthResponseTranscript(
            Epoch, ChannelRole.Executor, ChannelRole.Supervisor, requestId, (int)response.StatusCode,
            long.Parse(Header(ChannelHeaderNames.Timestamp), CultureInfo.InvariantCulture),
            Base64UrlDecode(Header(ChannelHeaderNames.ResponseNonce)), body.Length, SHA256.HashData(body)));
        return ChannelAuthenticator.VerifyTag(Keys.GetKey(ChannelKeyPurpose.ExecutorToSupervisorHealthResponse), transcript, Base64UrlDecode(Header(ChannelHeaderNames.Mac)));
    }

    /// <summary>Posts a gateway-signed run request and returns the status and body.</summary>
    public async Task<(HttpStatusCode Status, string Body)> RunAsync(string envelope, IReadOnlyDictionary<string, string> parameters)
    {
        // Web defaults give camelCase names; these exact bytes are both hashed and sent, so no
        // re-serialization may happen between the two.
        var body = JsonSerializer.SerializeToUtf8Bytes(new ExecutionRunRequestV1 { CapabilityEnvelope = envelope, Parameters = parameters }, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        using var request = new HttpRequestMessage(HttpMethod.Post, "/internal/run") { Content = new ByteArrayContent(body) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        var requestId = RandomNumberGenerator.GetBytes(32);
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The transcript binds the content type, body length and body hash alongside the epoch,
        // roles, method, path, timestamp and id.
        var transcript = ChannelTranscriptEncoder.Encode(new RequestTranscript(Epoch, ChannelRole.Gateway, ChannelRole.Executor, "POST", "/internal/run", "application/json", timestamp, requestId, body.Length, SHA256.HashData(body)));
        AddHeaders(request, ChannelHeaderNames.GatewayRoleValue, timestamp, requestId,
            ChannelAuthenticator.CreateTag(Keys.GetKey(ChannelKeyPurpose.GatewayRequest), transcript));
        using var response = await Client.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// A filesystem capability as the gateway would issue it: the target resolved against
    /// resolveRoot, the claim naming signedRoot (the two differ only to forge an outside path).
    /// </summary>
    public (string Envelope, Dictionary<string, string> Parameters) FileCapability(
        CapabilityToolAction action, string signedRoot, string path, string? content = null, string? resolveRoot = null)
    {
        // Any action other than ReadText or WriteText is treated as a directory listing.
        var intent = action switch
        {
            CapabilityToolAction.ReadText => PathOperationIntent.ExistingFileRead,
            CapabilityToolAction.WriteText => PathOperationIntent.CreateOrReplaceFile,
            _ => PathOperationIntent.ExistingDirectoryList
        };
        // With no resolveRoot the path is resolved against the root the claim names.
        using var resolved = RealPathResolver.ResolveConstrained(path, [new PathRootConstraint(resolveRoot ?? signedRoot)], intent);
        // A path the resolver refuses throws with the resolver's error instead of issuing an
        // envelope.
        var snapshot = resolved.Snapshot ?? throw new InvalidOperationException(resolved.Error);
        var parameters = new Dictionary<string, string> { [ExecutorCanonicalizer.PathLocatorKey] = snapshot.LocatorPath, ["path"] = snapshot.ResolvedPath };
        if (content is not null) parameters["content"] = content;
        // The snapshot fingerprint is bound into the action hash and the operation-target
        // authority.
        var envelope = Issue(CapabilityToolCategory.Filesystem, action, parameters, snapshot.Fingerprint,
            [CapabilityPathAuthorityV1.CreateResolutionRoot(signedRoot), Authority(CapabilityPathPurpose.OperationTarget, snapshot)], [],
            new FilesystemCapabilityRestrictionV1(ExecutorCanonicalizer.MapIntent(intent)));
        return (envelope, parameters);
    }

    /// <summary>A process capability pinning program, argv, working directory and timeout.</summary>
    public (string Envelope, Dictionary<string, string> Parameters) ProcessCapability(string root, string program, string[] args, int timeoutSeconds)
    {
        PathRootConstraint[] roots = [new PathRootConstraint(root)];
        using var cwd = RealPathResolver.ResolveConstrained(root, roots, PathOperationIntent.ExistingDirectoryCwd);
        // The program is resolved against its own directory, so a binary outside the workspace can
        // still be pinned.
        var programDirectory = Path.GetDirectoryName(program)!;
        using var binary = RealPathResolver.ResolveConstrained(program, [new PathRootConstraint(programDirectory)], PathOperationIntent.ExistingFileRead, acquireLease: false);
        var parameters = new Dictionary<string, string>
        {
            ["program"] = program,
            ["args"] = JsonSerializer.Serialize(args),
            ["cwd"] = cwd.Snapshot!.ResolvedPath,
            [ExecutorCanonicalizer.CwdLocatorKey] = cwd.Snapshot.LocatorPath,
            ["timeoutSeconds"] = timeoutSeconds.ToString(CultureInfo.InvariantCulture)
        };
        var normalized = ArgvNormalizer.NormalizeCanonical(parameters, [root]);
        parameters["programHash"] = normalized.ProgramHash;
        // The canonical set overrides the timeout with its normalized form and pins cwd to the
        // resolved snapshot.
        var canonical = new Dictionary<string, string>(normalized.CanonicalParameters)
        {
            ["timeoutSeconds"] = ArgvNormalizer.NormalizeTimeout(parameters["timeoutSeconds"]),
            [ExecutorCanonicalizer.CwdLocatorKey] = cwd.Snapshot.LocatorPath,
            ["cwd"] = cwd.Snapshot.ResolvedPath
        };
        var analysis = ArgvNormalizer.CollectOutOfScopeAccessesConstrained(normalized.Args, cwd.Snapshot.LocatorPath, roots, []);
        var envelope = Issue(CapabilityToolCategory.Process, CapabilityToolAction.Execute, canonical, analysis.ResolutionFingerprint,
            [CapabilityPathAuthorityV1.CreateResolutionRoot(root), Authority(CapabilityPathPurpose.Executable, binary.Snapshot!), Authority(CapabilityPathPurpose.WorkingDirectory, cwd.Snapshot)], [],
            new ProcessCapabilityRestrictionV1(CapabilityProcessEnvironmentProfile.SanitizedProcessV1, normalized.Args.Count,
                Convert.FromHexString(normalized.ProgramHash), CapabilityRestrictionDigest.ComputeArgvDigestV1(normalized.Args), timeoutSeconds * 1000, 1024 * 1024));
        return (envelope, parameters);
    }

    /// <summary>An HTTP GET capability for one URL on one named host.</summary>
    public (string Envelope, Dictionary<string, string> Parameters) FetchCapability(string url, string host)
    {
        var parameters = new Dictionary<string, string> { ["url"] = url, ["method"] = "GET" };
        // The raw URL is sent, while the action hash covers its canonical form restricted to the
        // one host.
        var canonical = new Dictionary<string, string> { ["url"] = UrlCanonicalizer.Canonicalize(url, [host]), ["method"] = "GET" };
        var envelope = Issue(CapabilityToolCategory.Network, CapabilityToolAction.HttpFetch, canonical, null, [], [new CapabilityDomainAuthorityV1(host)],
            new NetworkCapabilityRestrictionV1(CapabilityHttpMethod.Get, CapabilityRedirectPolicy.Deny, 0));
        return (envelope, parameters);
    }

    private string Issue(
        CapabilityToolCategory tool, CapabilityToolAction action, IReadOnlyDictionary<string, string> canonicalParameters, string? fingerprint,
        IEnumerable<CapabilityPathAuthorityV1> paths, IEnumerable<CapabilityDomainAuthorityV1> domains, CapabilityToolRestrictionV1 restriction)
    {
        // The hash covers the canonical parameters, not the ones sent with the request.
        var hash = ExecutorCanonicalizer.ComputeActionHashBytes(ExecutorCanonicalizer.MapTool(tool), ExecutorCanonicalizer.MapAction(action), canonicalParameters, fingerprint);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Each envelope has a fresh 32-byte id and a unique name and is valid for 30,000 ms from
        // issue.
        var claims = new CapabilityClaimsV1(Epoch, RandomNumberGenerator.GetBytes(32), "test-" + Guid.NewGuid().ToString("N"), now, now + 30_000,
            tool, action, hash, CapabilityAuthorizationBasis.PolicyAllow, 100, paths, domains, restriction);
        return CapabilityEnvelopeV1.IssueBase64Url(claims, Keys.GetKey(ChannelKeyPurpose.CapabilityEnvelopeV1));
    }

    private static CapabilityPathAuthorityV1 Authority(CapabilityPathPurpose purpose, PathResolutionSnapshot snapshot) =>
        CapabilityPathAuthorityV1.CreateSnapshot(purpose, ExecutorCanonicalizer.MapIntent(snapshot.Intent), snapshot.TargetExists,
            ExecutorCanonicalizer.MapEntryKind(snapshot.TargetKind), snapshot.LocatorPath, snapshot.ResolvedPath, snapshot.Fingerprint,
            snapshot.ResolvedRoot, snapshot.NearestExistingAncestor, snapshot.NearestExistingAncestorFingerprint);

    private void AddHeaders(HttpRequestMessage request, string issuer, long timestamp, byte[] requestId, byte[] mac)
    {
        request.Headers.Add(ChannelHeaderNames.Version, ChannelHeaderNames.VersionValue);
        request.Headers.Add(ChannelHeaderNames.Algorithm, ChannelHeaderNames.AlgorithmValue);
        request.Headers.Add(ChannelHeaderNames.Epoch, Base64Url.Encode(Epoch));
        request.Headers.Add(ChannelHeaderNames.Issuer, issuer);
        request.Headers.Add(ChannelHeaderNames.Audience, ChannelHeaderNames.ExecutorRoleValue);
        request.Headers.Add(ChannelHeaderNames.Timestamp, timestamp.ToString(CultureInfo.InvariantCulture));
        request.Headers.Add(ChannelHeaderNames.RequestId, Base64Url.Encode(requestId));
        request.Headers.Add(ChannelHeaderNames.Mac, Base64Url.Encode(mac));
    }

    /// <summary>
    /// Throws FormatException carrying the header text when decoding fails.
    /// </summary>
    private static byte[] Base64UrlDecode(string value) =>
        Base64Url.TryDecode(value, 64, out var decoded) ? decoded : throw new FormatException(value);

    /// <summary>The gateway's side of the audit protocol: verify the receipt, sign an acknowledgement.</summary>
    private Task<(int Status, byte[] Body)> AcknowledgeReceiptAsync(string path, byte[] receipt)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // An acknowledgement off, a wrong path or an unverified receipt all get a bare 503 and are
        // not recorded.
        if (!GatewayAcknowledges || path != "/internal/executor/audit" ||
            ExecutionAuditProtocolV1.Verify(receipt, Keys.GetKey(ChannelKeyPurpose.ExecutorAuditReceiptV1), Epoch, now, out var message) != ExecutionAuditVerificationStatus.Verified)
        {
            return Task.FromResult((503, Array.Empty<byte>()));
        }
        // The listener task adds here while tests read the list.
        lock (ReceivedReceipts) ReceivedReceipts.Add(message!.Kind);
        // Sequences start at 1 and rise by one per acknowledged receipt across the host's life.
        var sequence = Interlocked.Increment(ref _eventSequence);
        var acknowledgement = ExecutionAuditProtocolV1.Issue(new ExecutionAuditMessageV1
        {
            Kind = ExecutionAuditMessageKind.Acknowledgement,
            Epoch = Epoch,
            IssuedAtUnixMilliseconds = now,
            ExpiresAtUnixMilliseconds = now + 30_000,
            ReceiptId = ExecutionAuditMessageV1.CreateReceiptId(),
            AcknowledgedKind = message.Kind,
            PriorDigest = ExecutionAuditProtocolV1.ComputeDigest(receipt),
            Disposition = ExecutionAuditAcknowledgementDisposition.Committed,
            EventId = "evt-" + sequence,
            EventHash = Convert.ToHexStringLower(SHA256.HashData(receipt)),
            EventSequence = sequence,
            CommittedAtUnixMilliseconds = now
        }, Keys.GetKey(ChannelKeyPurpose.GatewayAuditAcknowledgementV1));
        return Task.FromResult((200, acknowledgement));
    }
}

/// <summary>A small HTTP listener on localhost that answers each request through a handler.</summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LoopbackServer(Func<string, byte[], Task<(int Status, byte[] Body)>> handler)
    {
        // Binding port 0 lets the OS pick a free port; the probe is closed before HttpListener
        // takes it.
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        _listener.Prefixes.Add($"http://localhost:{Port}/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            // Requests are handled one at a time, in arrival order.
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                using var body = new MemoryStream();
                await context.Request.InputStream.CopyToAsync(body);
                // The handler sees only the path, never the query.
                var (status, reply) = await handler(context.Request.Url!.AbsolutePath, body.ToArray());
                context.Response.StatusCode = status;
                context.Response.ContentLength64 = reply.Length;
                await context.Response.OutputStream.WriteAsync(reply);
                context.Response.Close();
            }
        });
    }

    public int Port { get; }

    /// <summary>
    /// Closing the listener ends the accept loop.
    /// </summary>
    public void Dispose() => _listener.Close();
}
