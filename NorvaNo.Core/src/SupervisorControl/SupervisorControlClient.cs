using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.ExecutorChannel;

namespace NorvaNo.Core.SupervisorControl;

/// <summary>Tray-side loopback client for the distinct supervisor control endpoint.</summary>
public sealed class SupervisorControlClient : IDisposable
{
    private const int MaximumBodyBytes = 1024 * 1024;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static readonly TimeSpan LongPollHold = TimeSpan.FromSeconds(20);

    private readonly HttpClient _http;
    private readonly SupervisorControlKeys _keys;
    private readonly BoundedReplayCache _responseReplay = new();

    public SupervisorControlClient(string dataRoot, string adminKey)
        : this(ResolveEndpoint(dataRoot), adminKey)
    {
    }

    public SupervisorControlClient(ChannelEndpointDescriptor endpoint, string adminKey)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        ArgumentException.ThrowIfNullOrWhiteSpace(adminKey);

        _keys = SupervisorControlProtocol.DeriveKeys(adminKey);
        // The host is a placeholder; every connection goes through ConnectCallback to the pipe or
        // socket.
        _http = new HttpClient(CreateHandler(endpoint))
        {
            BaseAddress = new Uri("http://norvano-supervisor.invalid"),

            // LongPollHold governs normal desktop-action waits. Restart and stop
            // must wait for a complete graceful drain or suppression timeout.
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };
    }

    private static ChannelEndpointDescriptor ResolveEndpoint(string dataRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        if (OperatingSystem.IsWindows())
        {
            return new ChannelEndpointDescriptor(
                ChannelTransportKind.NamedPipe,
                SupervisorControlProtocol.WindowsPipeName(dataRoot));
        }

        // Off Windows the supervisor must have published a socket path; without one, construction
        // throws.
        string? socketPath = SupervisorRuntimeFile.TryRead(dataRoot)?.SocketPath;
        if (string.IsNullOrEmpty(socketPath))
        {
            throw new InvalidOperationException(
                "No supervisor control endpoint is published for this data root.");
        }

        return new ChannelEndpointDescriptor(
            ChannelTransportKind.UnixDomainSocket,
            socketPath);
    }

    /// <summary>
    /// True only for a verified, successful, non-empty status reply within the timeout; every other
    /// failure gives false.
    /// </summary>
    public async Task<bool> ProbeAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            return await GetStatusAsync(cts.Token).ConfigureAwait(false) is not null;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The probe deadline is the ct seen inside SendAsync, so it is rethrown there. This
            // filter turns it into false while the caller's own cancellation still propagates.
            return false;
        }
    }

    public Task<SupervisorStatusSnapshot?> GetStatusAsync(CancellationToken ct = default)
        => SendAsync<SupervisorStatusSnapshot>(
            HttpMethod.Get,
            SupervisorControlProtocol.StatusRoute,
            null,
            TimeSpan.FromSeconds(5),
            ct);

    public Task<SupervisorRestartResult?> RestartAsync(
        string target,
        CancellationToken ct = default)
        => SendAsync<SupervisorRestartResult>(
            HttpMethod.Post,
            SupervisorControlProtocol.RestartRoute,
            new SupervisorRestartRequest(target),
            TimeSpan.FromMinutes(3),
            ct);

    /// <summary>
    /// Long-poll for the next queued desktop action. Returns null on timeout
    /// (no actions pending) or transport failure — caller should re-call
    /// immediately, except on transport failure where it should back off to
    /// avoid hot-looping when the supervisor is unreachable.
    /// </summary>
    public Task<SupervisorDesktopAction?> WaitForDesktopActionAsync(
        CancellationToken ct = default)
        => SendAsync<SupervisorDesktopAction>(
            HttpMethod.Get,
            SupervisorControlProtocol.PendingDesktopActionsRoute,
            null,
            LongPollHold + TimeSpan.FromSeconds(10),
            ct);

    /// <summary>
    /// True only when a verified 2xx reply with a non-empty body arrives.
    /// </summary>
    public async Task<bool> ReportDesktopActionResultAsync(
        SupervisorDesktopActionResult result,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(result);
        JsonElement? response = await SendAsync<JsonElement?>(
            HttpMethod.Post,
            SupervisorControlProtocol.DesktopActionResultRoute,
            result,
            TimeSpan.FromSeconds(10),
            ct).ConfigureAwait(false);
        return response is not null;
    }

    public async Task<bool> StopAsync(CancellationToken ct = default)
    {
        JsonElement? response = await SendAsync<JsonElement?>(
            HttpMethod.Post,
            SupervisorControlProtocol.StopRoute,
            new { },
            TimeSpan.FromMinutes(2),
            ct).ConfigureAwait(false);
        return response is not null;
    }

    private async Task<T?> SendAsync<T>(
        HttpMethod method,
        string route,
        object? body,
        TimeSpan timeout,
        CancellationToken ct)
    {
        // A null body signs the SHA-256 of zero bytes with length 0. StopAsync passes an empty
        // object, so it sends and signs "{}".
        byte[] bodyBytes = body is null
            ? []
            : JsonSerializer.SerializeToUtf8Bytes(body, JsonOptions);
        // A fresh 32-byte id per request; the reply must echo it, which ties each reply to one
        // request.
        byte[] requestId = RandomNumberGenerator.GetBytes(ExecutorChannelConstants.NonceSize);
        long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        byte[] digest = SHA256.HashData(bodyBytes);
        // The MAC binds epoch, both roles, method, route, timestamp, request id, body length and
        // body digest. Altering any of them invalidates the tag.
        byte[] transcript = ChannelTranscriptEncoder.Encode(new RequestTranscript(
            _keys.Epoch,
            ChannelRole.Tray,
            ChannelRole.Supervisor,
            method.Method,
            route,
            "application/json",
            timestamp,
            requestId,
            bodyBytes.LongLength,
            digest));
        byte[] mac = ChannelAuthenticator.CreateTag(_keys.TrayRequestKey, transcript);

        try
        {
            // HTTP/1.1 is required exactly, so no other version is negotiated over the pipe or
            // socket.
            using var request = new HttpRequestMessage(method, route)
            {
                Version = HttpVersion.Version11,
                VersionPolicy = HttpVersionPolicy.RequestVersionExact
            };
            // Only requests with a body carry a Content-Type header, but the transcript always
            // names application/json, including for bodiless GETs.
            if (body is not null)
            {
                request.Content = new ByteArrayContent(bodyBytes);
                request.Content.Headers.ContentType =
                    new MediaTypeHeaderValue(SupervisorControlProtocol.MediaType);
            }

            AddHeader(request, "X-NorvaNo-Channel-Version", "1");
            AddHeader(request, "X-NorvaNo-Channel-Algorithm", "hmac-sha256");
            AddHeader(request, "X-NorvaNo-Channel-Epoch", Base64Url.Encode(_keys.Epoch.Span));
            AddHeader(request, "X-NorvaNo-Channel-Issuer", "tray");
            AddHeader(request, "X-NorvaNo-Channel-Audience", "supervisor");
            AddHeader(request, "X-NorvaNo-Channel-Timestamp", timestamp.ToString(CultureInfo.InvariantCulture));
            AddHeader(request, "X-NorvaNo-Channel-Request-Id", Base64Url.Encode(requestId));
            AddHeader(request, "X-NorvaNo-Channel-Mac", Base64Url.Encode(mac));

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // This per-call deadline stands in for HttpClient.Timeout, which is infinite. Status
            // gets 5 s, restart 3 min, stop 2 min, and the long-poll 30 s (20 s hold plus 10 s
            // margin).
            cts.CancelAfter(timeout);
            using HttpResponseMessage response = await _http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                .ConfigureAwait(false);
            // ResponseHeadersRead leaves the body unbuffered, so this read is what enforces the
            // size cap.
            byte[] responseBody = await ReadBoundedAsync(response.Content, cts.Token)
                .ConfigureAwait(false);
            try
            {
                // Verification runs before the status check, so error replies must authenticate
                // too. A reply that fails any check yields null, exactly like a transport failure.
                if (!VerifyResponse(response, responseBody, requestId))
                    return default;
                if (!response.IsSuccessStatusCode || responseBody.Length == 0)
                    return default;
                return JsonSerializer.Deserialize<T>(responseBody, JsonOptions);
            }
            finally
            {
                // Zeroed only after deserialization has finished reading it.
                CryptographicOperations.ZeroMemory(responseBody);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            // Everything except the caller's own cancellation becomes null. This includes the
            // per-call deadline, since it cancels the linked token, not ct. Callers cannot tell a
            // timeout from a refused or forged reply.
            return default;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(transcript);
            CryptographicOperations.ZeroMemory(mac);
            CryptographicOperations.ZeroMemory(digest);
        }
    }

    private bool VerifyResponse(
        HttpResponseMessage response,
        byte[] body,
        byte[] requestId)
    {
        // Missing or duplicated channel headers make the response unverifiable.
        // Checking TryAddWithoutValidation success alone is insufficient because
        // duplicate values can remain stored under one header name.
        if (!TryGetSingle(response, "X-NorvaNo-Channel-Version", out string? version)
            || version != "1"
            || !TryGetSingle(response, "X-NorvaNo-Channel-Algorithm", out string? algorithm)
            || algorithm != "hmac-sha256"
            || !TryGetSingle(response, "X-NorvaNo-Channel-Issuer", out string? issuer)
            || issuer != "supervisor"
            || !TryGetSingle(response, "X-NorvaNo-Channel-Audience", out string? audience)
            || audience != "tray"
            || !TryGetSingle(response, "X-NorvaNo-Channel-Epoch", out string? epochText)
            || !Base64Url.TryDecodeFixed(epochText, ExecutorChannelConstants.EpochSize, out byte[] epoch)
            || !TryGetSingle(response, "X-NorvaNo-Channel-Request-Id", out string? requestIdText)
            || !Base64Url.TryDecodeFixed(requestIdText, ExecutorChannelConstants.NonceSize, out byte[] responseRequestId)
            || !TryGetSingle(response, "X-NorvaNo-Channel-Response-Nonce", out string? nonceText)
            || !Base64Url.TryDecodeFixed(nonceText, ExecutorChannelConstants.NonceSize, out byte[] responseNonce)
            || !TryGetSingle(response, "X-NorvaNo-Channel-Timestamp", out string? timestampText)
            || !long.TryParse(timestampText, NumberStyles.None, CultureInfo.InvariantCulture, out long timestamp)
            || !string.Equals(
                timestamp.ToString(CultureInfo.InvariantCulture),
                timestampText,
                StringComparison.Ordinal)
            || !TryGetSingle(response, "X-NorvaNo-Channel-Mac", out string? macText)
            || !Base64Url.TryDecodeFixed(macText, ExecutorChannelConstants.MacSize, out byte[] responseMac))
        {
            return false;
        }

        // The fixed Base64Url widths enforce canonical lengths, while the
        // timestamp round trip rejects forms such as leading plus signs.
        try
        {
            // The epoch must match this key set and the request id must match the one sent,
            // compared in constant time. A reply meant for another request fails here.
            if (!CryptographicOperations.FixedTimeEquals(_keys.Epoch.Span, epoch)
                || !CryptographicOperations.FixedTimeEquals(requestId, responseRequestId)
                || !new ChannelTimestampValidator().IsAccepted(timestamp))
            {
                return false;
            }

            byte[] responseDigest = SHA256.HashData(body);
            // The locally generated request id and the numeric status are both signed, so a valid
            // MAC also authenticates the status code. The content type is fixed regardless of the
            // reply header.
            byte[] transcript = ChannelTranscriptEncoder.Encode(new ResponseTranscript(
                _keys.Epoch,
                ChannelRole.Supervisor,
                ChannelRole.Tray,
                requestId,
                (int)response.StatusCode,
                "application/json",
                timestamp,
                responseNonce,
                body.LongLength,
                responseDigest));
            try
            {
                if (!ChannelAuthenticator.VerifyTag(
                    _keys.SupervisorResponseKey,
                    transcript,
                    responseMac))
                {
                    return false;
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(responseDigest);
                CryptographicOperations.ZeroMemory(transcript);
            }

            // The nonce is recorded only after the MAC verifies, so unauthenticated replies never
            // enter the replay cache. A repeated nonce fails here even when its MAC is valid.
            return _responseReplay.TryAccept(responseNonce, timestamp)
                == ReplayCacheResult.Accepted;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(epoch);
            CryptographicOperations.ZeroMemory(responseRequestId);
            CryptographicOperations.ZeroMemory(responseNonce);
            CryptographicOperations.ZeroMemory(responseMac);
        }
    }

    /// <summary>
    /// With no redirects, cookies or proxy, requests only reach the local endpoint. Connecting is
    /// capped at 3 s.
    /// </summary>
    private static SocketsHttpHandler CreateHandler(ChannelEndpointDescriptor endpoint)
        => new()
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
            ConnectTimeout = TimeSpan.FromSeconds(3),
            ConnectCallback = async (_, ct) =>
            {
                if (endpoint.Kind == ChannelTransportKind.NamedPipe)
                {
                    // CurrentUserOnly refuses a pipe whose server runs as a different user.
                    var pipe = new NamedPipeClientStream(
                        ".",
                        endpoint.Address,
                        PipeDirection.InOut,
                        PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    try
                    {
                        await pipe.ConnectAsync(ct).ConfigureAwait(false);
                        return pipe;
                    }
                    catch
                    {
                        // On failure the handler receives no stream, so the pipe is released here.
                        await pipe.DisposeAsync().ConfigureAwait(false);
                        throw;
                    }
                }

                var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                try
                {
                    await socket.ConnectAsync(new UnixDomainSocketEndPoint(endpoint.Address), ct)
                        .ConfigureAwait(false);
                    // ownsSocket ties the socket's lifetime to the returned stream.
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
            }
        };

    private static async Task<byte[]> ReadBoundedAsync(
        HttpContent content,
        CancellationToken ct)
    {
        long? contentLength = content.Headers.ContentLength;
        // A declared length over the limit is rejected early. The length may be absent or
        // understate the body, so the loop also counts actual bytes against 1,048,576.
        if (contentLength is not null && contentLength.Value > MaximumBodyBytes)
        {
            throw new InvalidDataException("Control response exceeds its size limit.");
        }

        await using Stream stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int total = 0;
        while (true)
        {
            int read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false);
            if (read == 0)
                break;

            total = checked(total + read);
            if (total > MaximumBodyBytes)
                throw new InvalidDataException("Control response exceeds its size limit.");
            buffer.Write(chunk, 0, read);
        }

        return buffer.ToArray();
    }

    private static void AddHeader(
        HttpRequestMessage request,
        string name,
        string value)
    {
        if (!request.Headers.TryAddWithoutValidation(name, value))
            throw new InvalidOperationException("Could not add a control channel header.");
    }

    /// <summary>
    /// Absent, repeated or empty headers all fail, so each channel field has exactly one value.
    /// </summary>
    private static bool TryGetSingle(
        HttpResponseMessage response,
        string name,
        out string? value)
    {
        value = null;
        if (!response.Headers.TryGetValues(name, out IEnumerable<string>? headerValues))
            return false;

        string[] values = headerValues.ToArray();
        if (values.Length != 1 || string.IsNullOrEmpty(values[0]))
            return false;

        value = values[0];
        return true;
    }

    /// <summary>
    /// After Dispose, key access throws ObjectDisposedException before any request is built.
    /// </summary>
    public void Dispose()
    {
        _http.Dispose();
        _keys.Dispose();
    }
}
