/*
 * Checks whether the Gateway and the Executor are up by sending each a MAC-signed GET of the
 * health route, and trusts a reply only when its own MAC verifies under the matching response key.
 * The Gateway is reached over loopback TCP at the given port; the Executor is reached through a
 * connect callback that opens a named pipe or a Unix domain socket from its endpoint descriptor.
 * The two WaitFor methods repeat the single-shot probes every half second until one passes or the
 * timeout would be overrun. The Executor probe also parses the verified body and hands any
 * reported socket identity to the callback given at construction. Dispose zeroes the epoch copy
 * and disposes the key copies, so the instance is unusable afterwards.
 */
using System.Globalization;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using NorvaNo.ExecutorChannel;

namespace NorvaNo.Core;

/// <summary>
/// The supervisor's side of the authenticated health channel: a signed
/// <c>GET /internal/health</c> to the Executor over its private endpoint and to the Gateway on
/// loopback, each answer accepted only when its response MAC verifies for this generation.
/// </summary>
internal sealed class CoreChannelHealthClient : IDisposable
{
    private const string HealthRoute = "/internal/health";
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    private readonly byte[] _epoch;
    private readonly OwnedSecretKey _gatewayRequestKey;
    private readonly OwnedSecretKey _gatewayResponseKey;
    private readonly OwnedSecretKey _executorRequestKey;
    private readonly OwnedSecretKey _executorResponseKey;
    /// <summary>
    /// Called only after an Executor reply has verified and its body holds a complete numeric
    /// socket object.
    /// </summary>
    private readonly Action<UnixFileIdentity> _recordUnixSocketIdentity;
    private readonly HttpClient _gatewayClient;
    private readonly HttpClient _executorClient;

    /// <summary>The epoch and keys are copied; the caller keeps ownership of what it passed.</summary>
    public CoreChannelHealthClient(
        int gatewayPort,
        ChannelEndpointDescriptor executorEndpoint,
        byte[] epoch,
        OwnedSecretKey supervisorGatewayRequest,
        OwnedSecretKey gatewaySupervisorResponse,
        OwnedSecretKey supervisorExecutorRequest,
        OwnedSecretKey executorSupervisorResponse,
        Action<UnixFileIdentity> recordUnixSocketIdentity)
    {
        ArgumentNullException.ThrowIfNull(executorEndpoint);
        // ToArray makes a private array, so zeroing it in Dispose never touches the caller's
        // bytes, and later changes by the caller cannot alter the signed transcripts.
        _epoch = epoch.ToArray();
        _gatewayRequestKey = supervisorGatewayRequest.Copy();
        _gatewayResponseKey = gatewaySupervisorResponse.Copy();
        _executorRequestKey = supervisorExecutorRequest.Copy();
        _executorResponseKey = executorSupervisorResponse.Copy();
        _recordUnixSocketIdentity = recordUnixSocketIdentity;
        _gatewayClient = new HttpClient
        {
            BaseAddress = new Uri($"http://127.0.0.1:{gatewayPort}"),
            Timeout = TimeSpan.FromSeconds(5)
        };
        // The host in BaseAddress is never resolved: ConnectCallback ignores its context argument
        // and dials the descriptor's address, so every request on this client goes to the Executor
        // endpoint.
        _executorClient = new HttpClient(new SocketsHttpHandler
        {
            ConnectCallback = (_, ct) => ConnectExecutorAsync(executorEndpoint, ct)
        })
        {
            BaseAddress = new Uri("http://executor"),
            Timeout = TimeSpan.FromSeconds(5)
        };
    }

    public Task<bool> WaitForGatewayAsync(TimeSpan timeout, CancellationToken ct)
        => WaitAsync(IsGatewayHealthyAsync, timeout, ct);

    public Task<bool> WaitForExecutorAsync(TimeSpan timeout, CancellationToken ct)
        => WaitAsync(IsExecutorHealthyAsync, timeout, ct);

    /// <summary>
    /// For the Gateway a verified reply is enough; its body is not inspected.
    /// </summary>
    public async Task<bool> IsGatewayHealthyAsync(CancellationToken ct)
        => await ProbeAsync(_gatewayClient, ChannelRole.Gateway, ChannelHeaderNames.GatewayRoleValue, _gatewayRequestKey, _gatewayResponseKey, ct)
            .ConfigureAwait(false) is not null;

    public async Task<bool> IsExecutorHealthyAsync(CancellationToken ct)
    {
        var body = await ProbeAsync(_executorClient, ChannelRole.Executor, ChannelHeaderNames.ExecutorRoleValue, _executorRequestKey, _executorResponseKey, ct)
            .ConfigureAwait(false);
        // A body that verified but is not valid JSON counts as unhealthy; valid JSON without a
        // full device, inode and mode triple still counts as healthy, just without recording an
        // identity.
        if (body is null)
            return false;
        // The Executor reports the socket it bound; the generation keeps that identity so its
        // cleanup deletes only that object.
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("socket", out var socket) &&
                socket.TryGetProperty("device", out var device) && device.ValueKind == JsonValueKind.Number &&
                socket.TryGetProperty("inode", out var inode) && inode.ValueKind == JsonValueKind.Number &&
                socket.TryGetProperty("mode", out var mode) && mode.ValueKind == JsonValueKind.Number)
            {
                _recordUnixSocketIdentity(new UnixFileIdentity(device.GetInt64(), inode.GetInt64(), mode.GetInt32()));
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException)
        {
            return false;
        }
        return true;
    }

    private static async Task<bool> WaitAsync(Func<CancellationToken, Task<bool>> probe, TimeSpan timeout, CancellationToken ct)
    {
        // A zero or negative timeout gives exactly one probe. With a 2-second timeout, probes run
        // near 0, 0.5, 1.0 and 1.5 s; after the last one, now plus 0.5 s is past the deadline, so
        // the method returns false. A slow probe (up to the 5-second client timeout) can push the
        // total past the timeout.
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            if (await probe(ct).ConfigureAwait(false))
                return true;
            if (DateTime.UtcNow + PollInterval > deadline)
                return false;
            // Cancellation during the delay throws instead of returning false.
            await Task.Delay(PollInterval, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Returns the verified response body, or null when the peer is absent or unproven.</summary>
    private async Task<byte[]?> ProbeAsync(
        HttpClient client,
        ChannelRole audience,
        string audienceValue,
        OwnedSecretKey requestKey,
        OwnedSecretKey responseKey,
        CancellationToken ct)
    {
        // A fresh random id per probe goes into both the request transcript and the expected
        // response transcript, so a reply made for another request fails verification.
        var requestId = RandomNumberGenerator.GetBytes(ExecutorChannelConstants.NonceSize);
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The transcript binds epoch, issuer, audience, method, route, timestamp and request id;
        // the headers below carry the same values so the peer can rebuild and check it.
        var transcript = ChannelTranscriptEncoder.Encode(new HealthRequestTranscript(
            _epoch, ChannelRole.Supervisor, audience, "GET", HealthRoute, timestamp, requestId));
        using var request = new HttpRequestMessage(HttpMethod.Get, HealthRoute);
        request.Headers.Add(ChannelHeaderNames.Version, ChannelHeaderNames.VersionValue);
        request.Headers.Add(ChannelHeaderNames.Algorithm, ChannelHeaderNames.AlgorithmValue);
        request.Headers.Add(ChannelHeaderNames.Epoch, Base64Url.Encode(_epoch));
        request.Headers.Add(ChannelHeaderNames.Issuer, ChannelHeaderNames.SupervisorRoleValue);
        request.Headers.Add(ChannelHeaderNames.Audience, audienceValue);
        request.Headers.Add(ChannelHeaderNames.Timestamp, timestamp.ToString(CultureInfo.InvariantCulture));
        request.Headers.Add(ChannelHeaderNames.RequestId, Base64Url.Encode(requestId));
        request.Headers.Add(ChannelHeaderNames.Mac, Base64Url.Encode(ChannelAuthenticator.CreateTag(requestKey, transcript)));
        // The transcript is wiped as soon as the tag exists, before the request is sent.
        CryptographicOperations.ZeroMemory(transcript);

        try
        {
            using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            // The body is read before any check. Any non-200 status, a missing or repeated header,
            // a timestamp with signs or spaces (NumberStyles.None allows digits only), or a nonce
            // or MAC that Base64Url.TryDecode rejects ends the probe as unproven.
            if (response.StatusCode != System.Net.HttpStatusCode.OK ||
                !TryHeader(response, ChannelHeaderNames.Timestamp, out var responseTimestamp) ||
                !long.TryParse(responseTimestamp, NumberStyles.None, CultureInfo.InvariantCulture, out var responseUnixMilliseconds) ||
                !TryHeader(response, ChannelHeaderNames.ResponseNonce, out var nonceText) ||
                !Base64Url.TryDecode(nonceText, 64, out var nonce) ||
                !TryHeader(response, ChannelHeaderNames.Mac, out var macText) ||
                !Base64Url.TryDecode(macText, 64, out var mac))
            {
                return null;
            }

            // The expected response transcript binds this probe's request id, the status, the
            // response timestamp and nonce, and the body length plus SHA-256, so a changed body or
            // status breaks the MAC.
            var responseTranscript = ChannelTranscriptEncoder.Encode(new HealthResponseTranscript(
                _epoch, audience, ChannelRole.Supervisor, requestId, (int)response.StatusCode,
                responseUnixMilliseconds, nonce, body.Length, SHA256.HashData(body)));
            try
            {
                return ChannelAuthenticator.VerifyTag(responseKey, responseTranscript, mac) ? body : null;
            }
            finally
            {
                // The finally block wipes the response transcript whether verification passes,
                // fails or throws.
                CryptographicOperations.ZeroMemory(responseTranscript);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or SocketException or OperationCanceledException)
        {
            // Not listening yet, gone, or timed out: unhealthy for this probe.
            return null;
        }
    }

    /// <summary>
    /// A header sent more than once is treated as absent, so a response cannot offer two candidate
    /// values.
    /// </summary>
    private static bool TryHeader(HttpResponseMessage response, string name, out string value)
    {
        value = string.Empty;
        if (!response.Headers.TryGetValues(name, out var values))
            return false;
        var all = values.ToArray();
        if (all.Length != 1)
            return false;
        value = all[0];
        return true;
    }

    private static async ValueTask<Stream> ConnectExecutorAsync(ChannelEndpointDescriptor endpoint, CancellationToken ct)
    {
        if (endpoint.Kind == ChannelTransportKind.NamedPipe)
        {
            // The "." server name restricts the pipe to the local machine.
            var pipe = new NamedPipeClientStream(".", endpoint.Address, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(ct).ConfigureAwait(false);
            return pipe;
        }

        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            await socket.ConnectAsync(new UnixDomainSocketEndPoint(endpoint.Address), ct).ConfigureAwait(false);
            // With ownsSocket set, disposing the stream closes the socket; if the connect fails,
            // no stream exists yet, so the catch disposes the socket itself.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        _gatewayClient.Dispose();
        _executorClient.Dispose();
        CryptographicOperations.ZeroMemory(_epoch);
        _gatewayRequestKey.Dispose();
        _gatewayResponseKey.Dispose();
        _executorRequestKey.Dispose();
        _executorResponseKey.Dispose();
    }
}
