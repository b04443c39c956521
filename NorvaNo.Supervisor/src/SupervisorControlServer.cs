/*
 * Runs the supervisor's local HTTP/1.1 control endpoint once the control keys are available, and
 * removes it on shutdown. Each request is refused if it carries a query string, then has its body
 * read up to a size limit and is authenticated from its method, path, headers and body. It is then
 * routed to a status, restart, desktop-action or stop verb, and the reply is signed for the same
 * signer. Start-up order matters: keys are awaited, the listener is built and started, the socket
 * is restricted, and only then is the runtime record published. SupervisorState is the shared
 * source of keys, orchestrator, broker and logs.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

using System.Runtime.Versioning;
using NorvaNo.Core.SupervisorControl;

namespace NorvaNo.Supervisor;

/// <summary>
/// The supervisor's local command channel: hosts a Kestrel listener on a named pipe (Windows) or on a Unix
/// socket inside a per-process directory. Both listeners use the same empty Kestrel configuration and only
/// serve the supervisor control verbs.
/// </summary>
public sealed class SupervisorControlServer : BackgroundService
{
    private readonly SupervisorState State;
    private readonly IHostApplicationLifetime Lifetime;
    private readonly ILogger Log;
    /// <summary>
    /// Request bodies above 65536 bytes are refused with 413.
    /// </summary>
    private const int MaximumBodyBytes = 1 << 16;
    private WebApplication? _app;
    private string? _unixSocketDirectory;

    /// <summary>
    /// Replies are written in camelCase, while incoming property names match regardless of case.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// The logger is optional and falls back to a no-op logger, so logging calls need no null
    /// checks.
    /// </summary>
    public SupervisorControlServer(SupervisorState state, IHostApplicationLifetime lifetime, ILogger<SupervisorControlServer>? logger = null)
    {
        this.State = state;
        this.Lifetime = lifetime;
        this.Log = logger ?? NullLogger<SupervisorControlServer>.Instance;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Nothing is bound until the keys exist; if stopping is requested first, the wait
            // throws and the cancellation filter below swallows it.
            var keys = await this.State.ControlKeysReady.WaitAsync(stoppingToken).ConfigureAwait(false);
            using var auth = new SupervisorControlServerAuth(keys, null);
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            // No URLs are passed, so the explicit listener configured below is the only endpoint.
            builder.WebHost.UseUrls();
            string? socketPath = null;
            if (OperatingSystem.IsWindows())
            {
                var pipeName = SupervisorControlProtocol.WindowsPipeName(this.State.DataRoot);
                builder.WebHost.ConfigureKestrel(options =>
                {
                    // An empty configuration is given to Kestrel, so no endpoint can come from
                    // application settings, and reload on change is off.
                    options.Configure(new ConfigurationBuilder().Build(), false);
                    options.ListenNamedPipe(pipeName, listen => listen.Protocols = HttpProtocols.Http1);
                });
            }
            else
            {
                socketPath = CreateUnixSocketPath();
                builder.WebHost.ConfigureKestrel(options =>
                {
                    options.Configure(new ConfigurationBuilder().Build(), false);
                    options.ListenUnixSocket(socketPath, listen => listen.Protocols = HttpProtocols.Http1);
                });
            }
            var app = builder.Build();
            // Stored so the finally block can stop and dispose the app; a failure before this
            // point leaves the field null and skips that step.
            this._app = app;
            app.Run(context => this.HandleAsync(context, auth));
            await app.StartAsync(stoppingToken).ConfigureAwait(false);
            if (!OperatingSystem.IsWindows() && socketPath is not null)
            {
                // The socket file only exists once Kestrel has bound it, so its mode is set after
                // StartAsync, limiting it to owner read and write.
                File.SetUnixFileMode(socketPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                // The path goes into shared state only after its mode is restricted, and before
                // PublishRuntimeRecord runs.
                this.State.SocketPath = socketPath;
            }
            this.State.PublishRuntimeRecord();
            this.State.Log.Write(OperatingSystem.IsWindows()
                ? "Control channel listening on pipe " + SupervisorControlProtocol.WindowsPipeName(this.State.DataRoot) + "."
                : "Control channel listening on " + socketPath + ".");
            this.Log.LogInformation("Control channel listening ({EndpointKind})", OperatingSystem.IsWindows() ? "named pipe" : "unix socket");
            // Keeps the service alive until shutdown; the resulting cancellation is caught by the
            // filtered handler and treated as a normal exit.
            await Task.Delay(Timeout.InfiniteTimeSpan, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Other failures are logged to both logs and not rethrown, so the service ends
            // quietly.
            this.State.Log.Write("Control channel failed: " + exception);
            this.Log.LogError(exception, "Control channel failed");
        }
        finally
        {
            if (this._app is { } app)
            {
                try
                {
                    // Stop and dispose each swallow their own errors, so disposal and socket
                    // cleanup still run if stopping fails.
                    await app.StopAsync().ConfigureAwait(false);
                }
                catch
                {
                }

                try
                {
                    await app.DisposeAsync().ConfigureAwait(false);
                }
                catch
                {
                }
            }
            // Runs on every exit path; on Windows no directory was recorded, so it returns at
            // once.
            this.CleanupUnixSocket();
        }
    }

    private async Task HandleAsync(HttpContext context, SupervisorControlServerAuth auth)
    {
        // TryAuthenticate below receives no query string, so any request carrying one is refused
        // before its body is read.
        if (context.Request.QueryString.HasValue)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }

        string? Header(string name)
        {
            // Yields a value only when the header occurs exactly once; a missing or repeated
            // header gives null.
            return context.Request.Headers.TryGetValue(name, out var values) && values.Count == 1 ? values[0] : null;
        }

        byte[] body;
        try
        {
            body = await ReadBoundedBodyAsync(context.Request, context.RequestAborted).ConfigureAwait(false);
        }
        catch (InvalidDataException)
        {
            // Oversized bodies are answered with 413 and no signed reply.
            context.Response.StatusCode = StatusCodes.Status413PayloadTooLarge;
            return;
        }

        // The signer found here is used later to sign the response.
        if (!auth.TryAuthenticate(context.Request.Method, context.Request.Path.Value ?? string.Empty, Header, body, out var signer))
        {
            // The request bytes are wiped before returning on this path as well.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(body);
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }

        int status;
        byte[] payload;
        try
        {
            (status, payload) = await this.DispatchAsync(context.Request.Method, context.Request.Path.Value ?? string.Empty, body, context.RequestAborted).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation, such as a client disconnect, propagates to Kestrel instead of becoming
            // a signed 500.
            throw;
        }
        catch (Exception exception)
        {
            this.State.Log.Write("Control verb failed: " + exception.Message);
            this.Log.LogWarning(exception, "Control verb failed");
            // A failing verb still yields a signed reply: status 500 with an empty payload.
            payload = Array.Empty<byte>();
            status = StatusCodes.Status500InternalServerError;
        }
        finally
        {
            // Wipes the body on success and on failure once dispatch no longer needs it.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(body);
        }

        // The signature covers status and payload, and its headers are added before any body byte
        // is written.
        var responseHeaders = auth.SignResponse(signer, status, payload);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        foreach (var (name, value) in responseHeaders)
        {
            context.Response.Headers[name] = value;
        }

        // Content-Length is set even for an empty payload, so a zero-length reply is explicit.
        context.Response.ContentLength = payload.Length;
        if (payload.Length > 0)
        {
            await context.Response.Body.WriteAsync(payload, context.RequestAborted).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Method and route must match exactly; any other pair falls through to 404 with an empty body.
    /// </summary>
    private async Task<(int Status, byte[] Body)> DispatchAsync(string method, string route, byte[] body, CancellationToken ct)
    {
        if (method == HttpMethods.Get && route == "/supervisor/status")
        {
            return (200, ToJson(this.State.BuildSnapshot()));
        }

        if (method == HttpMethods.Post && route == "/supervisor/restart")
        {
            var request = FromJson<SupervisorRestartRequest>(body);
            // A missing, unparsable or empty target gives 400.
            if (request?.Target is not { Length: > 0 } target)
            {
                return (400, Array.Empty<byte>());
            }

            this.Log.LogInformation("Restart requested over the control channel: {RestartTarget}", target);
            var result = await this.RestartAsync(target, ct).ConfigureAwait(false);
            // RestartAsync returns null only for an unknown target, which becomes 400.
            return result is null ? (400, Array.Empty<byte>()) : (200, ToJson(result));
        }

        if (method == HttpMethods.Get && route == "/supervisor/pending-desktop-actions")
        {
            // Long-polls the broker; if no action arrives within the hold, the reply is 200 with
            // an empty body.
            var action = await this.State.Broker.TryTakeNextAsync(SupervisorControlClient.LongPollHold, ct).ConfigureAwait(false);
            return (200, action is null ? Array.Empty<byte>() : ToJson(action));
        }

        if (method == HttpMethods.Post && route == "/supervisor/desktop-action-result")
        {
            var result = FromJson<SupervisorDesktopActionResult>(body);
            // An ActionId is required, and FirewallStatus must parse as a FirewallHelperStatus
            // member, case-sensitively by default.
            if (result?.ActionId is not { Length: > 0 } id || !Enum.TryParse<NorvaNo.Bootstrap.Core.Environment.FirewallHelperStatus>(result.FirewallStatus, out var status))
            {
                return (400, Array.Empty<byte>());
            }

            var matched = this.State.Broker.CompleteFirewall(result.ActionId, new NorvaNo.Bootstrap.Core.Environment.FirewallHelperResult(status, result.FirewallDetail));
            // ok reports whether the broker matched the action id.
            return (200, ToJson(new { ok = matched }));
        }

        if (method == HttpMethods.Post && route == "/supervisor/stop")
        {
            this.State.Log.Write("Stop requested over the control channel.");
            this.Log.LogInformation("Stop requested over the control channel");
            // Shutdown starts 250 ms later on a detached task, so this reply can be signed and
            // written before the host begins stopping.
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromMilliseconds(250)).ConfigureAwait(false);
                this.Lifetime.StopApplication();
            }, CancellationToken.None);
            return (200, ToJson(new { ok = true }));
        }

        return (404, Array.Empty<byte>());
    }

    private async Task<SupervisorRestartResult?> RestartAsync(string target, CancellationToken ct)
    {
        var orchestrator = this.State.Orchestrator;
        // Before boot completes, the caller gets a 200 reply whose status is Failed, not a 400.
        if (orchestrator is null)
        {
            return new SupervisorRestartResult("Failed", "The supervisor has not finished booting.");
        }

        switch (target)
        {
            case "gateway":
            {
                var outcome = await orchestrator.RestartGatewayAsync(ct).ConfigureAwait(false);
                return new SupervisorRestartResult(outcome.Status.ToString(), outcome.Detail);
            }
            case "executor":
            {
                var outcome = await orchestrator.RestartExecutorAsync(ct).ConfigureAwait(false);
                return new SupervisorRestartResult(outcome.Status.ToString(), outcome.Detail);
            }
            case "mcp-bridge":
            {
                var stopped = orchestrator.RestartMcpBridge();
                // A negative count means a restart is already in progress; otherwise it is the
                // number of bridge processes stopped.
                return stopped < 0
                    ? new SupervisorRestartResult("SkippedAlreadyInProgress", null)
                    : new SupervisorRestartResult("RestartedHealthy", $"Stopped {stopped} MCP bridge process(es); the agent respawns one on demand.");
            }
            case "all":
            {
                var outcome = await orchestrator.RestartAllAsync(ct).ConfigureAwait(false);
                // Only the gateway outcome is reported for all; a missing gateway result reads as
                // Failed.
                return outcome.SkippedAlreadyInProgress
                    ? new SupervisorRestartResult("SkippedAlreadyInProgress", null)
                    : new SupervisorRestartResult((outcome.Gateway?.Status.ToString() ?? "Failed"), outcome.Gateway?.Detail);
            }
            default:
                return null;
        }
    }

    /// <summary>Creates a fresh <c>0700</c> directory under the temp path for the Unix socket, records that
    /// directory for cleanup and returns the socket path inside it.</summary>
    [UnsupportedOSPlatform("windows")]
    private string CreateUnixSocketPath()
    {
        // 8 random bytes become 16 lowercase hex characters, giving a directory name of the prefix
        // plus 16 characters.
        var token = Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8));
        var directory = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "lz-sup-" + token));
        NorvaNo.ExecutorChannel.UnixFileIdentityReader.CreateDirectoryExclusive(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Recorded here so CleanupUnixSocket can remove the directory later.
        this._unixSocketDirectory = directory;
        return Path.Combine(directory, "control.sock");
    }

    private void CleanupUnixSocket()
    {
        if (this._unixSocketDirectory is not { } directory)
        {
            return;
        }

        try
        {
            var socket = Path.Combine(directory, "control.sock");
            if (File.Exists(socket))
            {
                File.Delete(socket);
            }
            // Non-recursive, so any other entry left in the directory makes this throw, and the
            // error is ignored.
            Directory.Delete(directory);
        }
        catch
        {
        }
    }

    private static async Task<byte[]> ReadBoundedBodyAsync(HttpRequest request, CancellationToken ct)
    {
        // A declared length over the limit is refused before reading; requests with no declared
        // length are still capped by the loop below.
        if (request.ContentLength is > MaximumBodyBytes)
        {
            throw new InvalidDataException();
        }
        using var output = new MemoryStream();
        var buffer = new byte[1 << 14];
        while (true)
        {
            var read = await request.Body.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }
            // The running total is checked before each write: 4 reads of 16384 bytes reach exactly
            // 65536 and are accepted, but one more byte gives 65537 and throws.
            if (output.Length + read > MaximumBodyBytes)
            {
                throw new InvalidDataException();
            }
            await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
        }
        return output.ToArray();
    }

    private static byte[] ToJson<T>(T value)
    {
        return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);
    }

    private static T? FromJson<T>(byte[] body) where T : class
    {
        try
        {
            // An empty body, a JSON null and malformed JSON all yield null, which callers answer
            // with 400.
            return body.Length == 0 ? null : System.Text.Json.JsonSerializer.Deserialize<T>(body, JsonOptions);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
