/*
 * Sends an issued capability envelope and its parameters to the executor as a JSON POST to
 * /internal/run and turns the reply into an ExecutionResult stamped with the capability's
 * correlation id. JSON replies are deserialized whatever their status, other 2xx bodies become
 * plain UTF-8 output, and other statuses, channel authentication errors and transport errors
 * become generic failure results. Cancellation by the caller is rethrown. Request and response
 * byte buffers are zeroed when the call ends.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorvaNo.ExecutorChannel;
using NorvaNo.Contracts.Tools;
using NorvaNo.GatewayServer.ExecutorChannel;
using NorvaNo.GatewayServer.Security;
using Microsoft.Extensions.Logging;
using MediaTypeHeaderValue = System.Net.Http.Headers.MediaTypeHeaderValue;

namespace NorvaNo.GatewayServer.Decisioning;

/// <summary>
/// HTTP client implementation for <see cref="IExecutorClient"/>.
/// </summary>
public sealed class ExecutorClient(
    IHttpClientFactory httpClientFactory,
    ILogger<ExecutorClient> logger) : IExecutorClient
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when reading the
    /// executor's JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <inheritdoc />
    public async Task<ExecutionResult> ExecuteAsync(
        IssuedCapabilityEnvelope capability,
        IReadOnlyDictionary<string, string> parameters,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(capability);
        ArgumentNullException.ThrowIfNull(parameters);

        var claims = capability.Claims;
        var httpClient = httpClientFactory.CreateClient("Executor");

        var request = new ExecutionRunRequestV1 {
            CapabilityEnvelope = capability.EncodedEnvelope,
            Parameters = parameters
        };

        // Both buffers start as empty arrays so the finally block can zero them even when
        // serialization or sending throws before they are filled.
        var payloadBytes = Array.Empty<byte>();
        var bodyBytes = Array.Empty<byte>();

        try {
            payloadBytes = JsonSerializer.SerializeToUtf8Bytes(request, JsonOptions);

            // The relative URI resolves against the named client's base address;
            // RequestVersionExact pins HTTP/1.1 with no upgrade or downgrade.
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, "/internal/run") {
                Content = new ByteArrayContent(payloadBytes),
                Version = System.Net.HttpVersion.Version11,
                VersionPolicy = HttpVersionPolicy.RequestVersionExact
            };

            httpRequest.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            // ResponseHeadersRead returns once headers arrive; the body is read in full on the
            // next line.
            using var response = await httpClient.SendAsync(
                httpRequest,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);

            bodyBytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);

            // A JSON reply (the executor's ExecutionResult) must deserialize to a structured result
            // whatever the HTTP status; raw text is never passed through.
            if (response.Content.Headers.ContentType?.MediaType == "application/json") {
                try {
                    var result = JsonSerializer.Deserialize<ExecutionResult>(bodyBytes, JsonOptions);
                    if (result is not null) {
                        // The with-expression copies the executor's result and overwrites its
                        // correlation id with the one from the capability claims.
                        return result with { CorrelationId = claims.CorrelationId };
                    }
                }
                catch (JsonException) {
                    logger.LogWarning("Executor returned an invalid authenticated {Tool} result.", claims.Tool);
                }

                // Reached when the JSON body deserializes to null or throws; the numeric status,
                // such as 500, is put in the error text.
                return Failed(claims.CorrelationId, $"Executor returned an invalid authenticated response ({(int)response.StatusCode}).");
            }

            // Any other reply returns its body as plain UTF-8 output only on a 2xx status.
            if (response.IsSuccessStatusCode) {
                return new ExecutionResult {
                    CorrelationId = claims.CorrelationId,
                    Success = true,
                    Output = Encoding.UTF8.GetString(bodyBytes)
                };
            }

            logger.LogWarning("Executor returned authenticated failure status {StatusCode}.", (int)response.StatusCode);
            return Failed(claims.CorrelationId, $"Executor returned failure status {(int)response.StatusCode}.");
        }
        catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested) {
            throw;
        }
        catch (ExecutorChannelAuthenticationException) {
            logger.LogWarning("Executor channel rejected an unauthenticated or invalid peer response.");
            return Failed(claims.CorrelationId, "Executor service unavailable.");
        }
        catch (Exception) {
            logger.LogError("Failed to reach the authenticated Executor channel.");
            // The client does not receive raw internal transport or protocol details.
            return Failed(claims.CorrelationId, "Executor service unavailable.");
        }
        finally {
            // Zeroing runs on every exit path, including returns from inside the try.
            CryptographicOperations.ZeroMemory(payloadBytes);
            CryptographicOperations.ZeroMemory(bodyBytes);
        }
    }

    /// <summary>
    /// Every failure result carries the correlation id, Success false and a short error message.
    /// </summary>
    private static ExecutionResult Failed(string correlationId, string error) =>
        new() {
            CorrelationId = correlationId,
            Success = false,
            Error = error
        };
}
