using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using NorvaNo.GatewayServer.Configuration;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.Chat;

/// <summary>
/// Hermes's api-server client — <c>/v1/runs</c> (202 + <c>run_id</c>, the pre-warmed
/// async surface), the SSE event stream, stop, and approval, plus
/// features / models / chat-completions.
///
/// Plain snake_case JSON (this is Hermes API, not ACP). One named <see cref="HttpClient"/>
/// (<c>Hermes</c>, registered in <c>Program.cs</c>) with pooling and the gateway TLS
/// stance; the base URL is resolved per call from <see cref="GatewayOptions.HermesUrl" />.
/// Every failure funnels into <see cref="HermesApiResult{T}" /> — callers never see a
/// raw socket/status exception. A connection failure is the "Hermes isn't running"
/// signal the launcher keys its restart affordance off. The API key, when configured,
/// rides every request as a bearer token and never reaches the UI or any log line.
/// </summary>
public sealed class HermesRunsApi
{
    private const string DefaultBaseUrl = "http://127.0.0.1:8642";

    private static readonly JsonSerializerOptions s_jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptions<GatewayOptions> _options;
    private readonly ILogger<HermesRunsApi> _logger;

    public HermesRunsApi(
        IHttpClientFactory httpClientFactory,
        IOptions<GatewayOptions> options,
        ILogger<HermesRunsApi> logger)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
        _logger = logger;
    }

    /// <summary>POST /v1/runs with the same body shape /v1/chat/completions takes.</summary>
    /// <param name="sessionKeyHeader">
    /// The resolved Hermes <c>X-Hermes-Session-Key</c> (<c>HermesSessionBinder.ResolveSessionBindingAsync</c>) —
    /// emitted on <b>every</b> submit, including ToolsDesk's own UI chat (top-level runtime
    /// state is only honored when the header is present, never inferred from the model name). <c>null</c>/blank
    /// omits the header, which Hermes maps to a per-model implicit binding
    /// (<c>RunSessionBinding.FromRequest</c>'s <c>OpenAiModel</c> fallback).
    /// </param>
    public async Task<HermesApiResult<HermesRunSubmitted>> SubmitRunAsync(
        IReadOnlyDictionary<string, object?> body,
        string? sessionKeyHeader,
        CancellationToken ct)
    {
        var request = CreateRequest(HttpMethod.Post, "/v1/runs");
        request.Content = JsonContent.Create(body, options: s_jsonOptions);
        if (!string.IsNullOrWhiteSpace(sessionKeyHeader))
        {
            request.Headers.TryAddWithoutValidation("X-Hermes-Session-Key", sessionKeyHeader);
        }
        return await SendForJsonAsync(request, root =>
        {
            // A blank or missing run_id makes the parser return null, so the submit counts as
            // failed even though the status was 2xx.
            var runId = ReadString(root, "run_id");
            return string.IsNullOrWhiteSpace(runId) ? null : new HermesRunSubmitted(runId);
        }, ct).ConfigureAwait(false);
    }

    public async Task<HermesApiResult<HermesRunStatus>> GetRunAsync(string runId, CancellationToken ct)
    {
        var request = CreateRequest(HttpMethod.Get, $"/v1/runs/{SanitizeId(runId)}");
        return await SendForJsonAsync(request, root =>
        {
            var id = ReadString(root, "run_id");
            var status = ReadString(root, "status");
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(status))
                return null;
            return new HermesRunStatus(id, status, ReadString(root, "output"),
                ReadString(root, "error"), ReadString(root, "session_id"), ReadString(root, "model"));
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// GET the run's SSE event stream. The caller owns the returned
    /// <see cref="HttpResponseMessage"/> (the consume loop reads it with
    /// <c>HttpCompletionOption.ResponseHeadersRead</c> semantics); a non-success status
    /// is a classified failure.
    /// </summary>
    public async Task<HermesApiResult<HttpResponseMessage>> OpenRunEventsAsync(string runId, CancellationToken ct)
    {
        var request = CreateRequest(HttpMethod.Get, $"/v1/runs/{SanitizeId(runId)}/events");
        try
        {
            var client = CreateClient();
            var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            // On success the response is returned undisposed so the caller can keep reading the
            // stream; every other path disposes it here.
            if (response.IsSuccessStatusCode)
                return HermesApiResult<HttpResponseMessage>.Ok(response);

            // The error body is read before disposal, because ReadErrorAsync needs the content.
            var error = await ReadErrorAsync(response, ct).ConfigureAwait(false);
            response.Dispose();
            return HermesApiResult<HttpResponseMessage>.Fail(error);
        }
        catch (HttpRequestException ex) when (IsConnectionFailure(ex))
        {
            return HermesApiResult<HttpResponseMessage>.Fail(UnreachableError(ex));
        }
    }

    /// <summary>POST the operator's approval decision — Hermes resolves its pending request policy agent-side.</summary>
    public async Task<HermesApiResult<HermesApprovalOutcome>> PostApprovalAsync(
        string runId, string choice, CancellationToken ct)
    {
        var request = CreateRequest(HttpMethod.Post, $"/v1/runs/{SanitizeId(runId)}/approval");
        request.Content = JsonContent.Create(new Dictionary<string, object?> { ["choice"] = choice }, options: s_jsonOptions);
        return await SendForJsonAsync(request, root =>
        {
            var outcome = ReadString(root, "choice") ?? "";
            // A missing or non-integer "resolved" value counts as 0 rather than failing the call.
            var resolved = root.TryGetProperty("resolved", out var value) && value.TryGetInt32(out var n) ? n : 0;
            return new HermesApprovalOutcome(outcome, resolved);
        }, ct).ConfigureAwait(false);
    }

    /// <summary>POST /stop — honoured at the next SSE poll; already-complete is idempotent <c>true</c>.</summary>
    public async Task<HermesApiResult<bool>> PostStopAsync(string runId, CancellationToken ct)
    {
        var request = CreateRequest(HttpMethod.Post, $"/v1/runs/{SanitizeId(runId)}/stop");
        // The stop body is parsed but ignored; a 2xx that is valid JSON counts as success, while
        // an empty or non-JSON body still fails as malformed.
        var result = await SendForJsonAsync(request, _ => true, ct).ConfigureAwait(false);
        return result.Success ? HermesApiResult<bool>.Ok(true) : HermesApiResult<bool>.Fail(result.Error);
    }

    public async Task<HermesApiResult<HermesCapabilities>> GetCapabilitiesAsync(CancellationToken ct)
    {
        var request = CreateRequest(HttpMethod.Get, "/v1/capabilities");
        return await SendForJsonAsync(request, root =>
        {
            // When "features" is absent or not an object, every flag reads false instead of
            // failing the whole call.
            var hasFeatures = root.TryGetProperty("features", out var features) && features.ValueKind == JsonValueKind.Object;
            return new HermesCapabilities(
                Feature(features, hasFeatures, "run_submission"),
                Feature(features, hasFeatures, "run_status"),
                Feature(features, hasFeatures, "run_events_sse"),
                Feature(features, hasFeatures, "run_stop"),
                Feature(features, hasFeatures, "run_approval_response"),
                Feature(features, hasFeatures, "tool_progress_events"),
                Feature(features, hasFeatures, "approval_events"),
                Feature(features, hasFeatures, "chat_completions"),
                Feature(features, hasFeatures, "skills_api"));
        }, ct).ConfigureAwait(false);
    }

    /// <summary>GET the runtime's discoverable model catalog (<c>/v1/models</c>) — the
    /// chat-composer model picker's source. A connection failure is the reachability
    /// signal the gateway maps onto an empty catalog; never a crash.</summary>
    public async Task<HermesApiResult<IReadOnlyList<HermesModelInfo>>> GetModelsAsync(CancellationToken ct)
    {
        var request = CreateRequest(HttpMethod.Get, "/v1/models");
        return await SendForJsonAsync<IReadOnlyList<HermesModelInfo>>(request, root =>
        {
            // Each catalog requires a "data" array; without one the parser returns null, which
            // surfaces as an unexpected-payload failure rather than an empty list.
            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
                return null;

            var models = new List<HermesModelInfo>();
            foreach (var item in data.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                    continue;
                var id = ReadString(item, "id");
                if (string.IsNullOrWhiteSpace(id))
                    continue;
                models.Add(new HermesModelInfo(
                    id,
                    ReadString(item, "root"),
                    ReadString(item, "parent")));
            }
            return models;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>GET the real toolset catalog (<c>/v1/toolsets</c>) — what the Capabilities
    /// toggles drive and persist. A connection failure is the reachability signal the
    /// gateway falls back from to its static catalog (labeled as such).</summary>
    public async Task<HermesApiResult<IReadOnlyList<HermesToolsetInfo>>> GetToolsetsAsync(CancellationToken ct)
    {
        var request = CreateRequest(HttpMethod.Get, "/v1/toolsets");
        return await SendForJsonAsync<IReadOnlyList<HermesToolsetInfo>>(request, root =>
        {
            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
                return null;

            var toolsets = new List<HermesToolsetInfo>();
            foreach (var item in data.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                    continue;
                var name = ReadString(item, "name");
                if (string.IsNullOrWhiteSpace(name))
                    continue;
                var tools = new List<string>();
                if (item.TryGetProperty("tools", out var toolsArr) && toolsArr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var tool in toolsArr.EnumerateArray())
                        if (tool.ValueKind == JsonValueKind.String && tool.GetString() is { Length: > 0 } t)
                            tools.Add(t);
                }
                toolsets.Add(new HermesToolsetInfo(
                    name,
                    ReadString(item, "label"),
                    ReadString(item, "description"),
                    ReadBool(item, "enabled"),
                    ReadBool(item, "configured"),
                    tools));
            }
            return toolsets;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Only a JSON true counts; a missing property, "true" as a string, or 1 all read as false.
    /// </summary>
    private static bool ReadBool(JsonElement element, string property)
        => element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>GET the actual installed skill catalog (<c>/v1/skills</c>,
    /// <c>hermes-agent@1.1.7+</c>) — every enabled skill under
    /// <c>~/.hermes/skills/</c> plus any skill registered by an active
    /// ToolsDesk plugin, scanned from Hermes's real filesystem layout instead
    /// of reimplementing that scan in the gateway. A connection failure, or an
    /// older Hermes build that does not expose this route, is the ordinary
    /// fallback to the static catalog; never a crash.</summary>
    public async Task<HermesApiResult<IReadOnlyList<HermesSkillInfo>>> GetSkillsAsync(CancellationToken ct)
    {
        var request = CreateRequest(HttpMethod.Get, "/v1/skills");
        return await SendForJsonAsync<IReadOnlyList<HermesSkillInfo>>(request, root =>
        {
            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
                return null;

            var skills = new List<HermesSkillInfo>();
            foreach (var item in data.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                    continue;
                var name = ReadString(item, "name");
                if (string.IsNullOrWhiteSpace(name))
                    continue;
                skills.Add(new HermesSkillInfo(
                    name,
                    ReadString(item, "description"),
                    ReadString(item, "category")));
            }
            return skills;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// OpenAI-compatible streaming completion, byte-passthrough for chat. Returns the
    /// raw response (chunked <c>text/event-stream</c>, ASCII <c>: keepalive</c> during
    /// the silent tool-execution window). The caller owns and disposes the response.
    /// </summary>
    /// <param name="sessionIdHeader">
    /// The resolved Hermes session id (<c>HermesSessionBinder.ResolveSessionBindingAsync</c>) the gateway
    /// emits on <b>every</b> chat-completions call — including ToolsDesk's own UI chat (Hermes
    /// honors the header independently of any tool call). <c>null</c>/blank omits it.
    /// </param>
    public async Task<HttpResponseMessage> SendChatCompletionsAsync(
        IReadOnlyDictionary<string, object?> body,
        string? sessionIdHeader,
        CancellationToken ct)
    {
        var request = CreateRequest(HttpMethod.Post, "/v1/chat/completions");
        request.Content = JsonContent.Create(body, options: s_jsonOptions);
        if (!string.IsNullOrWhiteSpace(sessionIdHeader))
        {
            request.Headers.TryAddWithoutValidation("X-Hermes-Session-Id", sessionIdHeader);
        }
        var client = CreateClient();
        // Unlike the other calls, this returns any status code as-is and lets HttpRequestException
        // escape, so the caller must check the status, handle exceptions and dispose the response.
        return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
    }

    /// <summary>The resolved Hermes origin — settings override, else the default, without a trailing slash.</summary>
    public string ResolveBaseUrl()
    {
        var configured = _options.Value.HermesUrl;
        var baseUrl = string.IsNullOrWhiteSpace(configured) ? DefaultBaseUrl : configured.Trim();
        return baseUrl.TrimEnd('/');
    }

    /// <summary>True when <paramref name="ex"/> means nothing is listening at the origin.</summary>
    public static bool IsConnectionFailure(HttpRequestException ex)
    {
        // Connection and name-resolution errors both mean no Hermes is answering at the configured
        // origin, so both map to Unreachable rather than Other.
        if (ex.HttpRequestError is HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError)
            return true;
        for (var walk = (Exception?)ex; walk is not null; walk = walk.InnerException)
        {
            if (walk is SocketException se)
            {
                return se.SocketErrorCode is SocketError.NetworkUnreachable
                    or SocketError.TimedOut or SocketError.ConnectionRefused
                    or SocketError.HostUnreachable or SocketError.HostNotFound
                    or SocketError.TryAgain;
            }
        }
        // Message matching is the last resort when neither the error category nor a
        // SocketException identifies the failure; "actively refused" matches the Windows wording
        // of a refused connection.
        return ex.Message.Contains("connection refused", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("actively refused", StringComparison.OrdinalIgnoreCase);
    }

    private HttpClient CreateClient() => _httpClientFactory.CreateClient("Hermes");

    // Reads at send time so a settings-driven URL change (Save + hermes restart) is
    // picked up by the next call without rebuilding the client.
    private HttpRequestMessage CreateRequest(HttpMethod method, string path)
    {
        var request = new HttpRequestMessage(method, ResolveBaseUrl() + path);
        // The key is read again on each request, like the URL, so a changed key applies to the
        // next call.
        var key = _options.Value.HermesApiKey;
        if (!string.IsNullOrWhiteSpace(key))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        }
        return request;
    }

    private async Task<HermesApiResult<T>> SendForJsonAsync<T>(
        HttpRequestMessage request, Func<JsonElement, T?> parse, CancellationToken ct)
    {
        HttpResponseMessage? response = null;
        try
        {
            var client = CreateClient();
            // Without ResponseHeadersRead the whole body is buffered before this returns, so
            // parsing below works on complete JSON.
            response = await client.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var httpError = await ReadErrorAsync(response, ct).ConfigureAwait(false);
                return HermesApiResult<T>.Fail(httpError);
            }

            // Parsing the body as JSON applies to every success, including an empty 2xx body,
            // which throws JsonException and becomes the malformed-response failure.
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            var parsed = parse(doc.RootElement);
            // A parser returning null means the JSON parsed but lacked required fields, which is
            // reported apart from malformed JSON and keeps the real status code.
            return parsed is null
                ? HermesApiResult<T>.Fail(new HermesApiError(
                    HermesApiFailureKind.Other, (int)response.StatusCode, "Hermes returned an unexpected payload.", null))
                : HermesApiResult<T>.Ok(parsed);
        }
        catch (HttpRequestException ex) when (IsConnectionFailure(ex))
        {
            return HermesApiResult<T>.Fail(UnreachableError(ex));
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "Hermes api-server call failed: {Uri}", request.RequestUri?.AbsolutePath);
            var statusCode = ex.StatusCode is { } status ? (int?)status : null;
            return HermesApiResult<T>.Fail(new HermesApiError(HermesApiFailureKind.Other,
                statusCode,
                "Failed to communicate with Hermes. Check logs for details.", null));
        }
        catch (JsonException)
        {
            return HermesApiResult<T>.Fail(new HermesApiError(HermesApiFailureKind.Other,
                response?.StatusCode is { } status ? (int?)status : null, "Hermes returned a malformed response.", null));
        }
        finally
        {
            // Disposal runs on every path, including early returns, which is why the payload is
            // always fully read before this method returns.
            response?.Dispose();
        }
    }

    private HermesApiError UnreachableError(HttpRequestException ex)
    {
        _logger.LogWarning(ex, "Hermes api-server is not reachable at {BaseUrl}", ResolveBaseUrl());
        return new HermesApiError(HermesApiFailureKind.Unreachable, null, "Hermes is not reachable.", null);
    }

    private static async Task<HermesApiError> ReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var status = (int)response.StatusCode;
        string? message = null;
        string? code = null;
        try
        {
            // The error body is parsed only for message and code; when it is unreadable or not
            // JSON, the status still sets the kind.
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            if (doc.RootElement.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Object)
            {
                message = ReadString(err, "message");
                code = ReadString(err, "code");
            }
        }
        catch (Exception ex) when (ex is JsonException or HttpRequestException or IOException)
        {
            // Non-JSON error body — fall through to the status mapping.
        }

        var kind = status switch
        {
            400 => HermesApiFailureKind.BadRequest,
            401 or 403 => HermesApiFailureKind.Unauthorized,
            404 => HermesApiFailureKind.NotFound,
            409 => HermesApiFailureKind.Conflict,
            402 => HermesApiFailureKind.Other,
            429 => HermesApiFailureKind.RateLimited,
            >= 500 => HermesApiFailureKind.ServerError,
            _ => HermesApiFailureKind.Other
        };
        // When the body carries no message, a generic text with the status is used, for example
        // "Hermes returned HTTP 503.".
        return new HermesApiError(kind, status, message ?? $"Hermes returned HTTP {status}.", code);
    }

    private static string? ReadString(JsonElement element, string property)
        => element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// A run id is a UUID, but concatenating it straight into the request path is a
    /// path-traversal foothold if anything ever stops minting it — strip everything but
    /// the UUID/alnum alphabet before it touches a URI.
    /// </summary>
    private static string SanitizeId(string id)
    {
        // Throws ArgumentException on a null or blank id before any request is built, so this is
        // the one failure the GetRun, OpenRunEvents, PostApproval and PostStop methods do not turn
        // into a HermesApiResult.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        // The output can never be longer than the input, so a buffer of the input's length (on the stack up to 256 chars)
        // always fits. Example: "ab/../c" becomes "abc".
        Span<char> buffer = id.Length <= 256 ? stackalloc char[id.Length] : new char[id.Length];
        var length = 0;
        foreach (var ch in id)
        {
            if (char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_')
                buffer[length++] = ch;
        }
        // Every character may be stripped, which yields an empty id and a path such as "/v1/runs/"
        // or "/v1/runs//events"; only null or whitespace input throws.
        return new string(buffer[..length]);
    }

    private static bool Feature(JsonElement features, bool hasFeatures, string name)
        => hasFeatures && features.TryGetProperty(name, out var f) && f.ValueKind == JsonValueKind.True;
}
