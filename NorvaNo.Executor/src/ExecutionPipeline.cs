/*
 * Carries out one authorized action and turns its ending into an ObservedExecution of result,
 * terminal outcome and audit reason. ExecuteObservedAsync picks a branch from the validated tool
 * and action. Each branch yields a success flag, output and error, which Observe packs together
 * with the elapsed time. Failures become outcomes rather than exceptions. The process's own
 * timeout becomes TimedOut. Cancellation by the caller's token becomes Killed. Listed I/O, HTTP,
 * JSON and platform errors become Failed. ReadCappedAsync serves both HTTP bodies and process
 * output, so every captured stream is bounded in memory.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorvaNo.Common.Canonicalization;
using NorvaNo.Contracts.Tools;
using NorvaNo.Executor.Authorization;
using NorvaNo.ExecutorChannel;

namespace NorvaNo.Executor;

/// <summary>
/// Runs one authorized action and observes how it ended. Files are read, written and listed only
/// through the lease taken during validation; HTTP goes through the "ExecutorHttp" client to the
/// canonical URL; a process runs the pinned program with the canonical argv and working directory,
/// a sanitized environment and capped captured output.
/// </summary>
internal sealed class ExecutionPipeline
{
    /// <summary>
    /// Shared UTF-8 without a byte-order mark. File writes start with no BOM, and file text, HTTP
    /// bodies and process streams all decode the same way.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<ExecutionPipeline> _logger;

    public ExecutionPipeline(IHttpClientFactory httpClientFactory, ILogger<ExecutionPipeline> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// The stopwatch starts before dispatch, and every return path reads it through Observe. The
    /// duration therefore includes any kill-and-wait time after a timeout.
    /// </summary>
    public async Task<ObservedExecution> ExecuteObservedAsync(
        AuthorizedExecutionRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var claims = request.Claims;
        var context = request.ValidationContext;
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // A combination with no branch throws NotSupportedException, which the last filter
            // below turns into a Failed result. Reads and listings always report success when they
            // return.
            var (success, output, error) = (context.Tool, context.Action) switch
            {
                (ToolCategory.Filesystem, ToolAction.ReadText) =>
                    (true, await context.PathLease!.ReadAllTextAsync(Utf8, cancellationToken).ConfigureAwait(false), null),
                (ToolCategory.Filesystem, ToolAction.WriteText) =>
                    await WriteTextAsync(request, cancellationToken).ConfigureAwait(false),
                (ToolCategory.Filesystem, ToolAction.List) =>
                    (true, string.Join('\n', context.PathLease!.ListDirectory()), null),
                (ToolCategory.Network, ToolAction.HttpFetch) =>
                    await FetchAsync(context.CanonicalParameters["url"], cancellationToken).ConfigureAwait(false),
                (ToolCategory.Process, ToolAction.Execute) =>
                    await RunProcessAsync(request, cancellationToken).ConfigureAwait(false),
                _ => throw new NotSupportedException("The authorized action has no executor.")
            };
            return Observe(claims, success, output, error, stopwatch,
                success ? ExecutionTerminalOutcome.Succeeded : ExecutionTerminalOutcome.Failed,
                success ? ExecutionAuditReason.None : ExecutionAuditReason.ExecutionFailed);
        }
        catch (ProcessTimeoutException)
        {
            // Only RunProcessAsync throws this, and only when its own timeout fired while the
            // caller's token was still live.
            return Observe(claims, false, null, "The process timed out and was killed.", stopwatch,
                ExecutionTerminalOutcome.TimedOut, ExecutionAuditReason.DeadlineElapsed);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // This filter is checked before the general one, so caller cancellation is reported as
            // Killed. Other cancellations fall through to Failed, for example an HTTP client
            // timeout.
            return Observe(claims, false, null, "The execution deadline elapsed or the executor is stopping.", stopwatch,
                ExecutionTerminalOutcome.Killed, ExecutionAuditReason.DeadlineElapsed);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidOperationException or
            HttpRequestException or NotSupportedException or System.ComponentModel.Win32Exception or
            JsonException or OperationCanceledException)
        {
            // The log gets only the exception type; its message goes to the caller in the result's
            // Error.
            _logger.LogWarning("Executor action {Tool}/{Action} failed: {ErrorType}", claims.Tool, claims.Action, exception.GetType().Name);
            return Observe(claims, false, null, exception.Message, stopwatch,
                ExecutionTerminalOutcome.Failed, ExecutionAuditReason.ExecutionFailed);
        }
    }

    /// <summary>
    /// ElapsedMilliseconds is read when the result is built, so the recorded duration covers
    /// everything up to this call.
    /// </summary>
    private static ObservedExecution Observe(
        CapabilityClaimsV1 claims,
        bool success,
        string? output,
        string? error,
        Stopwatch stopwatch,
        ExecutionTerminalOutcome outcome,
        ExecutionAuditReason reason) =>
        new(new ExecutionResult
        {
            CorrelationId = claims.CorrelationId,
            Success = success,
            Output = output,
            Error = error,
            DurationMs = stopwatch.ElapsedMilliseconds
        }, outcome, reason);

    /// <summary>
    /// The output counts bytes, not characters. For content "é" it reads "Wrote 2 bytes to"
    /// followed by the snapshot's resolved path.
    /// </summary>
    private static async Task<(bool, string?, string?)> WriteTextAsync(
        AuthorizedExecutionRequest request,
        CancellationToken cancellationToken)
    {
        var context = request.ValidationContext;
        var content = context.CanonicalParameters["content"];
        await context.PathLease!.WriteAllTextAsync(content, Utf8, cancellationToken).ConfigureAwait(false);
        return (true, $"Wrote {Utf8.GetByteCount(content)} bytes to {context.PathSnapshot!.ResolvedPath}", null);
    }

    private async Task<(bool, string?, string?)> FetchAsync(string url, CancellationToken cancellationToken)
    {
        var client = _httpClientFactory.CreateClient("ExecutorHttp");
        // ResponseHeadersRead lets the body stream into ReadCappedAsync instead of being buffered
        // whole by the client.
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        var body = await ReadCappedAsync(
            await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false),
            CapabilityEnvelopeConstants.ProcessOutputBytesPerStream,
            cancellationToken).ConfigureAwait(false);
        // A non-success status keeps the capped body as output and sets the error to the code, for
        // example "HTTP 404".
        return response.IsSuccessStatusCode
            ? (true, body, null)
            : (false, body, $"HTTP {(int)response.StatusCode}");
    }

    private static async Task<(bool, string?, string?)> RunProcessAsync(
        AuthorizedExecutionRequest request,
        CancellationToken cancellationToken)
    {
        var parameters = request.ValidationContext.CanonicalParameters;
        // The restriction supplies this run's timeout and per-stream output cap.
        var restriction = (ProcessCapabilityRestrictionV1)request.Claims.Restriction;
        // UseShellExecute must be false for stream redirection and for editing Environment.
        var startInfo = new ProcessStartInfo(parameters[ArgvNormalizer.ProgramKey])
        {
            WorkingDirectory = parameters[ArgvNormalizer.CwdKey],
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
            StandardOutputEncoding = Utf8,
            StandardErrorEncoding = Utf8
        };
        // The arguments are stored as a JSON array. Adding each to ArgumentList passes them
        // through as separate values with no shell splitting. A JSON null gives no arguments.
        foreach (var argument in JsonSerializer.Deserialize<string[]>(parameters[ArgvNormalizer.ArgsKey]) ?? [])
        {
            startInfo.ArgumentList.Add(argument);
        }
        // SanitizedProcessV1: nothing of the executor's own environment passes on except a fixed
        // PATH (with the managed Node directory first when one is authorized) and locale basics.
        var inherited = startInfo.Environment.ToDictionary(pair => pair.Key, pair => pair.Value);
        startInfo.Environment.Clear();
        // On Windows the inherited PATH, or an empty one, is kept; other systems always get the
        // fixed list.
        var path = OperatingSystem.IsWindows()
            ? inherited.GetValueOrDefault("PATH") ?? string.Empty
            : "/usr/local/bin:/usr/bin:/bin";
        if (!string.IsNullOrEmpty(request.ManagedNodeBinDirectory))
        {
            // On Linux with "/opt/node/bin" this gives
            // "/opt/node/bin:/usr/local/bin:/usr/bin:/bin"; Windows joins with ';'.
            path = request.ManagedNodeBinDirectory + Path.PathSeparator + path;
        }
        startInfo.Environment["PATH"] = path;
        foreach (var name in new[] { "HOME", "USERPROFILE", "SYSTEMROOT", "TEMP", "TMP", "LANG" })
        {
            // A name is copied only when it was inherited with a non-null value.
            if (inherited.TryGetValue(name, out var value) && value is not null) startInfo.Environment[name] = value;
        }

        using var process = new Process { StartInfo = startInfo };
        process.Start();
        // Closing stdin at once means a child that reads input gets end-of-file instead of
        // waiting.
        process.StandardInput.Close();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked token fires on either the caller's cancellation or the restriction's timeout.
        timeout.CancelAfter(restriction.TimeoutMilliseconds);
        // Both readers start before the wait, so a child that fills one pipe is not blocked. They
        // use CancellationToken.None so they drain until the pipes close after exit or kill.
        var stdout = ReadCappedAsync(process.StandardOutput.BaseStream, restriction.MaximumOutputBytes, CancellationToken.None);
        var stderr = ReadCappedAsync(process.StandardError.BaseStream, restriction.MaximumOutputBytes, CancellationToken.None);
        try
        {
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The whole tree is killed and awaited. The caller's token is then checked to decide
            // between rethrowing (Killed) and the private timeout (TimedOut).
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            if (cancellationToken.IsCancellationRequested) throw;
            throw new ProcessTimeoutException();
        }
        var output = await stdout.ConfigureAwait(false);
        var error = await stderr.ConfigureAwait(false);
        // Exit code 0 succeeds, with stderr as the error only when it is non-empty. Exit 2 with
        // empty stderr gives "Exit code 2." because TrimEnd drops the trailing space.
        return process.ExitCode == 0
            ? (true, output, string.IsNullOrEmpty(error) ? null : error)
            : (false, output, $"Exit code {process.ExitCode}. {error}".TrimEnd());
    }

    /// <summary>Reads the whole stream but keeps at most maximumBytes of it.</summary>
    private static async Task<string> ReadCappedAsync(Stream stream, int maximumBytes, CancellationToken cancellationToken)
    {
        // Reading continues past the cap so the source is drained, but extra bytes are dropped.
        // With a cap of 10 and reads of 8 and 8, it keeps 8, then 2, then nothing more.
        using var kept = new MemoryStream();
        var chunk = new byte[16384];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // Once the cap is reached, room is zero and later chunks are discarded.
            var room = maximumBytes - (int)kept.Length;
            if (room > 0) kept.Write(chunk, 0, Math.Min(room, read));
        }
        // GetBuffer skips a copy, and the length bounds it to the written bytes. A multi-byte
        // character cut at the cap decodes as a replacement character.
        return Utf8.GetString(kept.GetBuffer(), 0, (int)kept.Length);
    }

    /// <summary>
    /// Marks the process's own timeout so the caller can tell it apart from cancellation.
    /// </summary>
    private sealed class ProcessTimeoutException : Exception;
}
