/*
 * Connects the executor HTTP client to a local channel and authenticates both directions of each
 * call. CreateTransport opens a named pipe or Unix domain socket for each connection instead of
 * TCP. SendAsync buffers the request body and has GatewayExecutorChannel sign it. It then sends
 * the request, buffers the reply and verifies it against the request id returned by signing.
 */
using System.IO.Pipes;
using System.Net.Http.Headers;
using System.Net.Sockets;
using NorvaNo.ExecutorChannel;

namespace NorvaNo.GatewayServer.ExecutorChannel;

/// <summary>
/// The "Executor" HTTP client's handler: signs each run request with the channel headers and
/// verifies the executor's signed reply before handing it on; a reply that does not verify throws
/// <see cref="ExecutorChannelAuthenticationException"/>.
/// </summary>
public sealed class ExecutorChannelHandler(GatewayExecutorChannel channel) : DelegatingHandler
{
    /// <summary>The transport to the executor: its Unix socket, or its named pipe on Windows.</summary>
    public static SocketsHttpHandler CreateTransport(ChannelEndpointDescriptor endpoint) => new()
    {
        UseProxy = false,
        AllowAutoRedirect = false,
        ConnectCallback = async (_, cancellationToken) =>
        {
            // The pipe is opened on the local machine (".") with the endpoint address as its name.
            if (endpoint.Kind == ChannelTransportKind.NamedPipe)
            {
                var pipe = new NamedPipeClientStream(".", endpoint.Address, PipeDirection.InOut, PipeOptions.Asynchronous);
                await pipe.ConnectAsync(cancellationToken).ConfigureAwait(false);
                return pipe;
            }

            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            // The socket is disposed if connecting fails; on success the NetworkStream owns it and
            // disposes it along with the stream.
            try
            {
                await socket.ConnectAsync(new UnixDomainSocketEndPoint(endpoint.Address), cancellationToken).ConfigureAwait(false);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }
    };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read fully because its length and SHA-256 go into the signed transcript. A
        // request without content is signed as an empty body.
        var body = request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        var requestId = channel.SignRunRequest(request, body);
        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The reply is read fully before verification because the MAC covers its length and hash.
        var reply = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        if (!channel.VerifyRunResponse(response, requestId, reply))
        {
            response.Dispose();
            throw new ExecutorChannelAuthenticationException("The executor's reply did not verify.");
        }

        var contentType = response.Content.Headers.ContentType;
        // The consumed content is replaced by a buffer of the same bytes so callers can read it.
        // Only the media type and charset of the original content headers are carried over.
        response.Content = new ByteArrayContent(reply);
        response.Content.Headers.ContentType = contentType is null ? null : new MediaTypeHeaderValue(contentType.MediaType!) { CharSet = contentType.CharSet };
        return response;
    }
}
