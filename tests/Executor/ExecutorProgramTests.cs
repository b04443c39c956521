/*
 * Runs a built executor process through a test host: each test builds signed requests or
 * capability envelopes with the host, sends them over the host's client, and checks the status,
 * the JSON body and the effect on disk. xUnit's class fixture shares one host across all tests in
 * the class, so a setting changed on it carries over to later tests. The constructor sets
 * GatewayAcknowledges back to true on every test because one test turns it off. Each test gets its
 * own temporary workspace and outside directory, and Dispose deletes both. The last test starts a
 * separate host tied to a sleep process, then kills that process to check that the executor exits.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorvaNo.ExecutorChannel;

namespace NorvaNo.Tests.Executor;

/// <summary>The built executor, started with a bootstrap on stdin and driven over its Unix socket.</summary>
public sealed class ExecutorProgramTests : IClassFixture<ExecutorHost>, IDisposable
{
    /// <summary>
    /// The class fixture gives every test in the class this same instance, so state set on it
    /// outlives a single test.
    /// </summary>
    private readonly ExecutorHost _host;
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets an empty directory; the
    /// file capabilities use it as their granted root.
    /// </summary>
    private readonly string _workspace = Directory.CreateTempSubdirectory("norvano-workspace-").FullName;
    /// <summary>
    /// A directory kept apart from the workspace, so a file inside it can show that reads outside
    /// the granted root are refused.
    /// </summary>
    private readonly string _outside = Directory.CreateTempSubdirectory("norvano-outside-").FullName;

    public ExecutorProgramTests(ExecutorHost host)
    {
        _host = host;
        // Reset here because Run_WithoutAGatewayAcknowledgement sets this to false on the shared
        // host, and every other test expects its runs to be acknowledged.
        _host.GatewayAcknowledges = true;
    }

    public void Dispose()
    {
        // Recursive delete also removes what the tests wrote, such as note.txt and secret.txt.
        Directory.Delete(_workspace, recursive: true);
        Directory.Delete(_outside, recursive: true);
    }

    /// <summary>
    /// Checks one good health request, then three that must be refused: one unsigned, one with a
    /// changed timestamp and one that reuses a request id.
    /// </summary>
    [Fact]
    public async Task Health_AnswersSignedStatusAndSocket_AndRefusesUnsignedTamperedAndReplayed()
    {
        // This id is sent again further down to show that a replayed request is refused.
        var requestId = RandomNumberGenerator.GetBytes(32);
        using var response = await _host.Client.SendAsync(_host.Health(requestId));
        var body = await response.Content.ReadAsByteArrayAsync();
        using var json = JsonDocument.Parse(body);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("healthy", json.RootElement.GetProperty("status").GetString());
        // A socket node (S_IFSOCK) with mode 0600.
        Assert.Equal(0xC000 | 0b110_000_000, json.RootElement.GetProperty("socket").GetProperty("mode").GetInt32());
        // Gets the raw body bytes read above rather than the parsed JSON, so the check covers the
        // body exactly as it arrived.
        Assert.True(_host.VerifyHealthResponse(response, requestId, body));

        // A bare GET carries none of the channel headers that the signed requests have.
        using var unsigned = await _host.Client.GetAsync("/internal/health");
        var tamperedRequest = _host.Health();
        // The timestamp is moved back by one (T becomes T - 1), so it stays near the present and
        // only the mismatch with the signature can cause the refusal.
        var signedTimestamp = long.Parse(tamperedRequest.Headers.GetValues(ChannelHeaderNames.Timestamp).Single());
        // Removed before adding, because Add appends and the header would otherwise carry two
        // values.
        tamperedRequest.Headers.Remove(ChannelHeaderNames.Timestamp);
        tamperedRequest.Headers.Add(ChannelHeaderNames.Timestamp, (signedTimestamp - 1).ToString());
        using var tampered = await _host.Client.SendAsync(tamperedRequest);
        // A newly built request with the first request id, so the refusal can only come from the
        // id being seen before.
        using var replayed = await _host.Client.SendAsync(_host.Health(requestId));
        Assert.Equal(HttpStatusCode.Unauthorized, unsigned.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, tampered.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, replayed.StatusCode);
    }

    [Fact]
    public async Task Files_WriteReadAndList_InsideTheRoot_AndAPathOutsideIsRefused()
    {
        var file = Path.Combine(_workspace, "note.txt");
        var write = _host.FileCapability(CapabilityToolAction.WriteText, _workspace, file, "hello executor");
        Assert.Equal(HttpStatusCode.OK, (await _host.RunAsync(write.Envelope, write.Parameters)).Status);
        Assert.Equal("hello executor", File.ReadAllText(file));
        // The last two receipts must be an accepted attempt followed by a terminal result, in that
        // order.
        Assert.Equal([ExecutionAuditMessageKind.AcceptedAttempt, ExecutionAuditMessageKind.TerminalResult], _host.ReceivedReceipts.TakeLast(2));

        var read = _host.FileCapability(CapabilityToolAction.ReadText, _workspace, file);
        Assert.Equal("hello executor", Output(await _host.RunAsync(read.Envelope, read.Parameters)));

        var list = _host.FileCapability(CapabilityToolAction.List, _workspace, _workspace);
        // Only note.txt is listed, because the workspace is created empty for each test.
        Assert.Equal("note.txt", Output(await _host.RunAsync(list.Envelope, list.Parameters)));

        var secret = Path.Combine(_outside, "secret.txt");
        File.WriteAllText(secret, "not yours");
        // The workspace is still passed as the root, but resolveRoot points at _outside where the
        // target file lives, and the run must answer 403.
        var outside = _host.FileCapability(CapabilityToolAction.ReadText, _workspace, secret, resolveRoot: _outside);
        Assert.Equal(HttpStatusCode.Forbidden, (await _host.RunAsync(outside.Envelope, outside.Parameters)).Status);
    }

    [Fact]
    public async Task Process_RunsThePinnedProgramAndReturnsItsOutput()
    {
        // echo prints its three arguments joined by spaces plus a newline, which gives "hello from
        // echo\n".
        var run = _host.ProcessCapability(_workspace, "/usr/bin/echo", ["hello", "from", "echo"], 10);
        Assert.Equal("hello from echo\n", Output(await _host.RunAsync(run.Envelope, run.Parameters)));
    }

    [Fact]
    public async Task Http_GetsFromANamedLocalHost()
    {
        // The server answers 200 with "served " plus the request path, so the output shows which
        // path was fetched.
        using var server = new LoopbackServer((path, _) => Task.FromResult((200, Encoding.UTF8.GetBytes("served " + path))));
        var fetch = _host.FetchCapability($"http://localhost:{server.Port}/page", "localhost");
        Assert.Equal("served /page", Output(await _host.RunAsync(fetch.Envelope, fetch.Parameters)));
    }

    [Fact]
    public async Task Run_WithoutAGatewayAcknowledgement_Answers503AndDoesNotAct()
    {
        // Affects the shared host only until the next test's constructor sets it back.
        _host.GatewayAcknowledges = false;
        var file = Path.Combine(_workspace, "never.txt");
        var write = _host.FileCapability(CapabilityToolAction.WriteText, _workspace, file, "x");
        var (status, body) = await _host.RunAsync(write.Envelope, write.Parameters);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, status);
        Assert.Contains("audit is unavailable", body);
        // The file must not exist: a 503 means the write was never carried out.
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task ACapabilityIsSpentOnce()
    {
        // The same envelope and parameters are sent twice; the first run spends the capability and
        // the second gets 403.
        var list = _host.FileCapability(CapabilityToolAction.List, _workspace, _workspace);
        Assert.Equal(HttpStatusCode.OK, (await _host.RunAsync(list.Envelope, list.Parameters)).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await _host.RunAsync(list.Envelope, list.Parameters)).Status);
    }

    [Fact]
    public void Executor_ExitsWhenItsSupervisorDies()
    {
        // A 60-second sleep acts as the supervisor; it stays alive long enough for the host below
        // to start against it.
        using var supervisor = Process.Start(new ProcessStartInfo("/usr/bin/sleep", "60") { UseShellExecute = false })!;
        // A host built for this test alone, separate from the class fixture, given the pid and the
        // start identity of the sleep process.
        using var executor = new ExecutorHost(new SupervisorProcessIdentity(supervisor.Id, SupervisorProcessIdentity.GetStableStartIdentity(supervisor)));
        Assert.False(executor.Process.HasExited);
        supervisor.Kill();
        // Allows up to 15 seconds after the kill for the executor to notice and exit.
        Assert.True(executor.Process.WaitForExit(TimeSpan.FromSeconds(15)));
    }

    /// <summary>
    /// Fails unless the run answered 200 with success true, then returns the output field for the
    /// caller to compare.
    /// </summary>
    private static string? Output((HttpStatusCode Status, string Body) result)
    {
        Assert.Equal(HttpStatusCode.OK, result.Status);
        using var json = JsonDocument.Parse(result.Body);
        Assert.True(json.RootElement.GetProperty("success").GetBoolean());
        return json.RootElement.GetProperty("output").GetString();
    }
}
