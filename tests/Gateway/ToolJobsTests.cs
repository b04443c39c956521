/*
 * Runs governed tool requests against one supervisor process that launches the executor and the
 * gateway on port 5100. ToolsSupervisor writes the workspace and network policy files, starts the
 * host and provides four helpers. AgentAsync signs tool requests as the bridge agent, AdminAsync
 * sends admin-key calls as the tray does, PendingAsync polls for an approval while an agent call
 * is still open, and AuditSummaryAsync builds a support bundle to read the audit chain check.
 * xUnit builds the fixture once for the whole class, so grants, files and audit rows carry over
 * between tests. Tests that change shared state put it back in finally blocks.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using NorvaNo.Bootstrap.Core.Environment;
using NorvaNo.Common.Filesystem;
using NorvaNo.Tests.BootstrapCore.Environment;
using NorvaNo.Tests.Executor;
using NorvaNo.Tests.Supervisor;

namespace NorvaNo.Tests.Gateway;

/// <summary>
/// The built supervisor with its executor and gateway (port 5100): a workspace root and the
/// "localhost" host whitelisted in the policy files, approvals that time out after 6 s, and an
/// agent that signs its AgentAuth requests with the MCP bridge agent's stored secret hash.
/// </summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class ToolsSupervisor : IDisposable
{
    /// <summary>
    /// Everything is written before Host.Start. The constructor blocks on readiness because a
    /// constructor cannot await.
    /// </summary>
    public ToolsSupervisor()
    {
        // Six seconds is longer than PendingAsync's five-second poll, so a held request is found
        // before it expires, yet short enough for the timeout case to wait it out.
        Host.Environment["Gateway__ApprovalTimeoutSeconds"] = "6";
        // ws sits beside the data folder, not inside it; GetFullPath, run after the directory
        // exists, removes the "..", giving the path that the policy and the tests use.
        Workspace = Path.Combine(Host.DataDirectory, "..", "ws");
        Directory.CreateDirectory(Workspace);
        Workspace = Path.GetFullPath(Workspace);
        File.WriteAllText(Path.Combine(Workspace, "note.txt"), "hello from the workspace");
        // outside.txt lands in the workspace's parent and is the target of the "../outside.txt"
        // policy case.
        File.WriteAllText(Path.Combine(Workspace, "..", "outside.txt"), "not in the workspace");
        // Resolved without a lease, only to take the directory's fingerprint for the policy entry.
        using var root = RealPathResolver.Resolve(Workspace, [], PathOperationIntent.DirectoryRoot, acquireLease: false);
        File.WriteAllText(Path.Combine(Host.DataDirectory, "workspace-policy.json"), JsonSerializer.Serialize(new
        {
            schema = "workspace-policy/v3",
            roots = new[] { new { path = Workspace, added_at = DateTimeOffset.UtcNow, identity_fingerprint = root.Snapshot!.Fingerprint } },
        }));
        File.WriteAllText(Path.Combine(Host.DataDirectory, "network-policy.json"),
            """{"schema":"network-policy/v1","allowed_hosts":[{"host":"localhost","added_at":"2026-01-01T00:00:00Z"}]}""");
        Host.Start();
        // Blocks on the ready check, since the tests assume the gateway answers on 5100 from their
        // first call.
        Host.WaitReadyAsync().GetAwaiter().GetResult();
        // The bridge agent's secret, read through the host once it is ready; both AgentAsync and
        // the MCP test use it.
        BridgeSecret = Host.ReadSecret(OpenClawMcpBridgeConfig.McpBridgeSecretId);
    }

    public SupervisorHost Host { get; } = new();
    public string Workspace { get; }
    public string BridgeSecret { get; }
    /// <summary>
    /// The 60 s timeout leaves room for calls that stay open while an approval is pending or
    /// expiring.
    /// </summary>
    public HttpClient Http { get; } = new() { BaseAddress = new Uri("http://127.0.0.1:5100"), Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>An agent tool request signed as AgentAuthHandler checks it.</summary>
    public async Task<(HttpStatusCode Status, JsonElement Body)> AgentAsync(string route, object parameters)
    {
        const string agentId = "openclaw-mcp-bridge";
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        // Each call gets its own timestamp and nonce, so two requests never share a signing input
        // by reuse.
        var nonce = Guid.NewGuid().ToString("N");
        // The HMAC key is the UTF-8 of the lowercase hex SHA-256 of the secret, not the secret
        // itself. The signed message joins agentId, timestamp and nonce with colons, e.g.
        // "openclaw-mcp-bridge:<unix seconds>:<32 hex digits>".
        var secretHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(BridgeSecret)));
        var signature = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secretHash), Encoding.UTF8.GetBytes($"{agentId}:{timestamp}:{nonce}")));
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/tools/" + route)
        {
            Content = new StringContent(JsonSerializer.Serialize(new { correlationId = Guid.NewGuid().ToString("N"), parameters }), Encoding.UTF8, "application/json"),
        };
        request.Headers.Add("X-Agent-Id", agentId);
        request.Headers.Add("X-Agent-Timestamp", timestamp);
        request.Headers.Add("X-Agent-Nonce", nonce);
        request.Headers.Add("X-Agent-Signature", signature);
        using var response = await Http.SendAsync(request);
        // The body is parsed for every status, so each reply (403 and 202 included) must be JSON;
        // Clone keeps the element usable once the response is disposed.
        return (response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone());
    }

    /// <summary>An admin-key request, as the tray sends it.</summary>
    public async Task<JsonElement> AdminAsync(HttpMethod method, string route, object? body = null)
    {
        using var request = new HttpRequestMessage(method, route);
        request.Headers.Add("X-Admin-Key", Host.AdminKey);
        // With no body the request is sent without content, as the GET calls need.
        if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = await Http.SendAsync(request);
        // Any non-2xx status throws, so a refused admin call fails the test at once.
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync();
        // An empty body yields a default JsonElement of Undefined kind, which callers that only
        // want the side effect ignore.
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>Waits until the tray's pending list shows an approval for this correlation-free tool.action.</summary>
    public async Task<JsonElement> PendingAsync(string tool, string action)
    {
        // Up to 50 polls at 100 ms, about 5 s, which stays under the 6 s approval timeout; the
        // first entry matching both tool and action is returned.
        for (var poll = 0; poll < 50; poll++)
        {
            var pending = await AdminAsync(HttpMethod.Get, "/api/approvals/pending");
            foreach (var approval in pending.EnumerateArray())
                if (approval.GetProperty("tool").GetString() == tool && approval.GetProperty("action").GetString() == action) return approval;
            await Task.Delay(100);
        }
        throw new InvalidOperationException("No pending approval appeared.");
    }

    /// <summary>The audit summary of a support bundle: the gateway's chain check.</summary>
    public async Task<JsonElement> AuditSummaryAsync()
    {
        // Starts a bundle; the reply is not used.
        await AdminAsync(HttpMethod.Post, "/api/admin/support-bundle");
        JsonElement status = default;
        // Polls up to 300 times at 100 ms, about 30 s, until the state leaves "running"; if it
        // never does, the last status is used anyway.
        for (var poll = 0; poll < 300; poll++)
        {
            status = await AdminAsync(HttpMethod.Get, "/api/admin/support-bundle");
            if (status.GetProperty("state").GetString() != "running") break;
            await Task.Delay(100);
        }
        // Sent by hand, with the admin key, because AdminAsync parses JSON while the download is a
        // zip stream.
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/admin/support-bundle/download/" + status.GetProperty("fileName").GetString());
        request.Headers.Add("X-Admin-Key", Host.AdminKey);
        using var response = await Http.SendAsync(request);
        using var zip = new ZipArchive(await response.Content.ReadAsStreamAsync());
        // The tests read integrity_verified, event_type_counts and broken_at_sequence from this
        // entry.
        using var summary = zip.GetEntry("facts/audit-summary.json")!.Open();
        return JsonDocument.Parse(summary).RootElement.Clone();
    }

    public void Dispose()
    {
        // The client goes first, then the host that owns the processes and data folder.
        Http.Dispose();
        Host.Dispose();
    }
}

/// <summary>
/// The tool jobs through the built supervisor, executor and gateway: governed tool requests,
/// approvals from the tray's routes, exec grants, HTTP, MCP, host integrity and the audit chain.
/// </summary>
[Collection(EnvironmentCollection.Name)]
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class ToolJobsTests(ToolsSupervisor tools) : IClassFixture<ToolsSupervisor>
{
    [Fact]
    public async Task An_agent_reads_a_workspace_file_through_the_executor()
    {
        // note.txt was written into the workspace by the fixture, and the path is taken relative
        // to it.
        var (status, body) = await tools.AgentAsync("files/readtext", new { path = "note.txt" });

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("hello from the workspace", body.GetProperty("executionResult").GetString());
        var summary = await tools.AuditSummaryAsync();
        Assert.True(summary.GetProperty("integrity_verified").GetBoolean());
        // At least one rather than an exact count, because other tests on the shared fixture add
        // to the same log.
        Assert.True(summary.GetProperty("event_type_counts").GetProperty("execution.succeeded").GetInt32() >= 1);
    }

    [Fact]
    public async Task A_write_is_held_until_approved_a_denied_write_leaves_no_file_and_an_unanswered_one_times_out()
    {
        // Not awaited: the request stays open until the approval is answered, and the test answers
        // it from the tray's routes in the meantime.
        var approvedWrite = tools.AgentAsync("files/writetext", new { path = "approved.txt", content = "after approval" });
        var pending = await tools.PendingAsync("Filesystem", "WriteText");
        Assert.Equal("after approval", pending.GetProperty("canonicalisedArguments").GetProperty("content").GetString());
        // The decision echoes canonicalActionHash from the pending entry, tying it to the exact
        // canonical arguments that were shown.
        await tools.AdminAsync(HttpMethod.Post, $"/api/approvals/{pending.GetProperty("approvalId").GetString()}/approve",
            new { canonicalActionHash = pending.GetProperty("canonicalActionHash").GetString(), reason = "Approved from tray" });
        Assert.Equal(HttpStatusCode.OK, (await approvedWrite).Status);
        Assert.Equal("after approval", File.ReadAllText(Path.Combine(tools.Workspace, "approved.txt")));

        var deniedWrite = tools.AgentAsync("files/writetext", new { path = "denied.txt", content = "never" });
        pending = await tools.PendingAsync("Filesystem", "WriteText");
        await tools.AdminAsync(HttpMethod.Post, $"/api/approvals/{pending.GetProperty("approvalId").GetString()}/deny",
            new { canonicalActionHash = pending.GetProperty("canonicalActionHash").GetString(), reason = "Denied from tray" });
        // A denied write returns 403 and creates no file.
        Assert.Equal(HttpStatusCode.Forbidden, (await deniedWrite).Status);
        Assert.False(File.Exists(Path.Combine(tools.Workspace, "denied.txt")));

        // Awaited directly and never answered: after the 6 s timeout the reply is 202 with the
        // approvalId. Approving it afterwards only reports it as already resolved and writes
        // nothing.
        var (status, body) = await tools.AgentAsync("files/writetext", new { path = "late.txt", content = "late" });
        Assert.Equal(HttpStatusCode.Accepted, status);
        var late = await tools.AdminAsync(HttpMethod.Post, $"/api/approvals/{body.GetProperty("approvalId").GetString()}/approve", new { reason = "too late" });
        Assert.True(late.GetProperty("alreadyResolved").GetBoolean());
        Assert.Equal(3, late.GetProperty("resolution").GetInt32()); // ApprovalStatus.Expired, shown to the chat as TimedOut
        Assert.False(File.Exists(Path.Combine(tools.Workspace, "late.txt")));
    }

    [Fact]
    public async Task An_exec_approval_shows_program_hash_and_argv_and_always_this_binary_is_kept()
    {
        // argv is itself a JSON array string inside the parameters; the pending entry splits it
        // into program and args.
        var run = tools.AgentAsync("process/execute", new { argv = """["/usr/bin/echo","hello","exec"]""", cwd = tools.Workspace });
        var pending = await tools.PendingAsync("Process", "Execute");
        var arguments = pending.GetProperty("canonicalisedArguments");
        Assert.Equal("/usr/bin/echo", arguments.GetProperty("program").GetString());
        // programHash is the lowercase hex SHA-256 of the program file's bytes, recomputed here
        // the same way.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes("/usr/bin/echo"))), arguments.GetProperty("programHash").GetString());
        Assert.Equal("""["hello","exec"]""", arguments.GetProperty("args").GetString());
        Assert.Contains("binary", pending.GetProperty("execGrantTiers").EnumerateArray().Select(t => t.GetString()));
        // Persist with AnyArgs grants this binary for any later argument list, so the second echo
        // below, with different arguments, returns 200 without a new approval.
        await tools.AdminAsync(HttpMethod.Post, $"/api/approvals/{pending.GetProperty("approvalId").GetString()}/approve",
            new { canonicalActionHash = pending.GetProperty("canonicalActionHash").GetString(), scope = "Persist", processTier = "AnyArgs" });
        // echo adds a trailing newline, which the result keeps.
        Assert.Equal("hello exec\n", (await run).Body.GetProperty("executionResult").GetString());

        var (status, body) = await tools.AgentAsync("process/execute", new { argv = """["/usr/bin/echo","again"]""", cwd = tools.Workspace });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("again\n", body.GetProperty("executionResult").GetString());
    }

    [Fact]
    public async Task A_binary_rewritten_after_always_this_binary_needs_approval_again()
    {
        // The script sits outside the workspace in a bin folder beside ws; only the program path
        // leaves the root, while cwd stays inside.
        var greet = Path.GetFullPath(Path.Combine(tools.Workspace, "..", "bin", "greet"));
        Directory.CreateDirectory(Path.GetDirectoryName(greet)!);
        File.WriteAllText(greet, "#!/bin/sh\necho hello\n");
        // Owner read, write and execute (0700) makes the script runnable.
        File.SetUnixFileMode(greet, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var run = tools.AgentAsync("process/execute", new { argv = $"""["{greet}"]""", cwd = tools.Workspace });
        var pending = await tools.PendingAsync("Process", "Execute");
        await tools.AdminAsync(HttpMethod.Post, $"/api/approvals/{pending.GetProperty("approvalId").GetString()}/approve",
            new { canonicalActionHash = pending.GetProperty("canonicalActionHash").GetString(), scope = "Persist", processTier = "AnyArgs" });
        Assert.Equal("hello\n", (await run).Body.GetProperty("executionResult").GetString());

        // Same path, new bytes: the persisted grant no longer applies, and the fresh pending entry
        // carries the new file's hash.
        File.WriteAllText(greet, "#!/bin/sh\necho changed\n");
        run = tools.AgentAsync("process/execute", new { argv = $"""["{greet}"]""", cwd = tools.Workspace });
        pending = await tools.PendingAsync("Process", "Execute");
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(greet))), pending.GetProperty("canonicalisedArguments").GetProperty("programHash").GetString());
        await tools.AdminAsync(HttpMethod.Post, $"/api/approvals/{pending.GetProperty("approvalId").GetString()}/deny",
            new { canonicalActionHash = pending.GetProperty("canonicalActionHash").GetString() });
        Assert.Equal(HttpStatusCode.Forbidden, (await run).Status);
    }

    [Fact]
    public async Task Http_fetch_of_a_domain_not_allowed_is_denied_and_an_allowed_local_server_answers()
    {
        // Serves 200 with "served " plus the request path, reached through the localhost entry in
        // network-policy.json.
        using var server = new LoopbackServer((path, _) => Task.FromResult((200, Encoding.UTF8.GetBytes("served " + path))));

        // example.com is not in the allowed hosts, so the fetch returns 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await tools.AgentAsync("http/fetch", new { url = "https://example.com/" })).Status);
        var (status, body) = await tools.AgentAsync("http/fetch", new { url = $"http://localhost:{server.Port}/page" });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("served /page", body.GetProperty("executionResult").GetString());
    }

    [Fact]
    public async Task Mcp_initializes_lists_the_tools_and_reads_a_file_with_the_bridge_token_and_refuses_a_wrong_one()
    {
        string? session = null;
        // This local function captures session, so once initialize returns a session id every
        // later call sends it in Mcp-Session-Id.
        async Task<HttpResponseMessage> McpAsync(string token, string json)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/mcp") { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // Both JSON and event-stream are accepted, as the streamable HTTP transport of MCP
            // requires from clients.
            request.Headers.Accept.ParseAdd("application/json");
            request.Headers.Accept.ParseAdd("text/event-stream");
            if (session is not null) request.Headers.Add("Mcp-Session-Id", session);
            return await tools.Http.SendAsync(request);
        }
        static async Task<JsonElement> ResultAsync(HttpResponseMessage response)
        {
            var text = await response.Content.ReadAsStringAsync();
            // A streamed reply carries the JSON after "data: " on its last data line; a plain JSON
            // reply has no such line and is parsed whole. For "event: message\ndata: {...}" the
            // parsed text is "{...}".
            var json = text.Split('\n').Where(line => line.StartsWith("data: ", StringComparison.Ordinal)).Select(line => line[6..]).LastOrDefault() ?? text;
            return JsonDocument.Parse(json).RootElement.GetProperty("result").Clone();
        }

        var initialize = await McpAsync(tools.BridgeSecret, """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"test","version":"1"}}}""");
        Assert.Equal("NorvaNo.GatewayServer", (await ResultAsync(initialize)).GetProperty("serverInfo").GetProperty("name").GetString());
        // If the server sends no session header, later calls go without one.
        session = initialize.Headers.TryGetValues("Mcp-Session-Id", out var ids) ? ids.Single() : null;
        // The initialized notification has no id, so its reply is not read.
        await McpAsync(tools.BridgeSecret, """{"jsonrpc":"2.0","method":"notifications/initialized"}""");
        var list = await ResultAsync(await McpAsync(tools.BridgeSecret, """{"jsonrpc":"2.0","id":2,"method":"tools/list"}"""));
        // Order() sorts the names, so the check does not depend on the server's listing order.
        Assert.Equal(["norvano_http_fetch", "norvano_list_files", "norvano_read_file", "norvano_write_file"],
            list.GetProperty("tools").EnumerateArray().Select(t => t.GetProperty("name").GetString()).Order());
        var read = await ResultAsync(await McpAsync(tools.BridgeSecret, """{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"norvano_read_file","arguments":{"path":"note.txt"}}}"""));
        Assert.Equal("hello from the workspace", read.GetProperty("content")[0].GetProperty("text").GetString());

        // A wrong bearer token gets 401 even though the valid session id is still sent.
        Assert.Equal(HttpStatusCode.Unauthorized, (await McpAsync("wrong-token", """{"jsonrpc":"2.0","id":4,"method":"tools/list"}""")).StatusCode);
    }

    [Fact]
    public async Task A_low_host_trust_report_holds_a_read_for_approval_until_a_clean_report_arrives()
    {
        // The low report changes state that every later test shares, so the clean report sits in
        // finally.
        try
        {
            var report = await tools.AdminAsync(HttpMethod.Post, "/api/admin/host-integrity/report",
                new { signals = new { debuggerAttached = true, privilegedProcess = true }, capturedAtUtc = DateTimeOffset.UtcNow });
            // Reporting both signals is expected to give a score of 20.
            Assert.Equal(20, report.GetProperty("score").GetInt32());

            var (status, body) = await tools.AgentAsync("files/readtext", new { path = "note.txt" });
            Assert.Equal(HttpStatusCode.Accepted, status);
            // A read that otherwise succeeds is held: 202, with host-trust-low among the reason
            // codes.
            Assert.Contains("host-trust-low", body.GetProperty("reasonCodes").EnumerateArray().Select(r => r.GetString()));
        }
        finally
        {
            // Runs even if an assertion above fails, so the shared fixture is never left at low
            // trust; this report omits capturedAtUtc.
            await tools.AdminAsync(HttpMethod.Post, "/api/admin/host-integrity/report", new { signals = new { debuggerAttached = false, privilegedProcess = false } });
        }

        // After the clean report the same read returns 200 without approval.
        Assert.Equal(HttpStatusCode.OK, (await tools.AgentAsync("files/readtext", new { path = "note.txt" })).Status);
    }

    [Fact]
    public async Task Tampering_one_audit_row_makes_the_chain_check_report_where_it_breaks()
    {
        // Adds audit rows before the chain is checked and row 2 is rewritten.
        await tools.AgentAsync("files/list", new { path = "." });
        Assert.True((await tools.AuditSummaryAsync()).GetProperty("integrity_verified").GetBoolean());

        // Row 2's Details is changed in the database; the check then fails and names sequence 2 as
        // the break.
        var original = SetDetails(2, "rewritten");
        try
        {
            var summary = await tools.AuditSummaryAsync();
            Assert.False(summary.GetProperty("integrity_verified").GetBoolean());
            Assert.Equal(2, summary.GetProperty("broken_at_sequence").GetInt64());
        }
        finally
        {
            // Puts the saved Details back even if an assertion failed, so later tests see an
            // intact chain.
            SetDetails(2, original);
        }
        Assert.True((await tools.AuditSummaryAsync()).GetProperty("integrity_verified").GetBoolean());
    }

    /// <summary>Rewrites one audit row's Details behind the gateway's back; returns what it held.</summary>
    private string SetDetails(long sequence, string details)
    {
        // Pooling=False closes the connection to gateway.db on dispose instead of keeping it
        // pooled while the gateway also uses the file.
        using var db = new SqliteConnection($"Data Source={Path.Combine(tools.Host.DataDirectory, "gateway.db")};Pooling=False");
        db.Open();
        using var read = db.CreateCommand();
        read.CommandText = "SELECT Details FROM AuditEvents WHERE SequenceNumber = $sequence";
        read.Parameters.AddWithValue("$sequence", sequence);
        // The cast needs the row to exist with non-null Details.
        var original = (string)read.ExecuteScalar()!;
        using var write = db.CreateCommand();
        write.CommandText = "UPDATE AuditEvents SET Details = $details WHERE SequenceNumber = $sequence";
        write.Parameters.AddWithValue("$details", details);
        write.Parameters.AddWithValue("$sequence", sequence);
        // Exactly one row must change, which confirms the sequence number matched.
        Assert.Equal(1, write.ExecuteNonQuery());
        return original;
    }

    /// <summary>Policy decisions on the workspace roots, the domain list and exec scope.</summary>
    [Theory]
    [InlineData("files/list", """{"path":"."}""", HttpStatusCode.OK)]
    [InlineData("files/readtext", """{"path":"/etc/hostname"}""", HttpStatusCode.Forbidden)]
    [InlineData("files/readtext", """{"path":"../outside.txt"}""", HttpStatusCode.Forbidden)]
    [InlineData("http/fetch", """{"url":"http://127.0.0.1:5100/healthz"}""", HttpStatusCode.Forbidden)]
    [InlineData("process/execute", """{"argv":"[\"/usr/bin/cat\",\"/etc/passwd\"]","cwd":"WORKSPACE"}""", HttpStatusCode.Forbidden)]
    public async Task Policy_allows_inside_the_roots_and_refuses_what_reaches_outside(string route, string parameters, HttpStatusCode expected)
    {
        // Deserialised to strings so argv stays a JSON array string, as in the other exec calls;
        // WORKSPACE is replaced with the real path before parsing.
        var values = JsonSerializer.Deserialize<Dictionary<string, string>>(parameters.Replace("WORKSPACE", tools.Workspace))!;
        // Only the status is checked, against the expected policy decision for each case.
        Assert.Equal(expected, (await tools.AgentAsync(route, values)).Status);
    }
}
