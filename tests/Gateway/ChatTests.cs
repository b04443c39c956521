/*
 * Tests the chat API in two setups. Most tests start a supervisor, which runs the gateway at a
 * fixed local address, and sign in with the supervisor's admin key; Mistakes_are_refused and the
 * no-OpenClaw test start a gateway host alone. A turn posts a message and then reads the session's
 * server-sent event stream, where StreamAsync yields each data line as a JSON element until the
 * stream ends or its token cancels. The tests check text deltas, proposed actions, attachments and
 * errors in those events, and then reread the saved messages to confirm what was stored.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using NorvaNo.Tests.Supervisor;

namespace NorvaNo.Tests.Gateway;

/// <summary>
/// The chat through the built supervisor (which starts the gateway and the `openclaw`/`hermes`
/// stand-ins from PATH) with a local admin session; the mistakes through the built gateway alone.
/// </summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class ChatTests
{
    /// <summary>
    /// Fixed address that every client from SignInAsync uses as its base address.
    /// </summary>
    private static readonly Uri Gateway = new("http://127.0.0.1:5100");

    [Fact]
    public async Task OpenClaw_turn_streams_deltas_then_the_reply_is_saved_and_a_hung_up_turn_keeps_its_part()
    {
        using var supervisor = await StartAsync();
        using var client = await SignInAsync(supervisor);
        var id = await CreateSessionAsync(client, "openclaw");

        var events = await SendAndStreamAsync(client, id, "hello there openclaw");
        // Joins the text_delta pieces in order to rebuild the whole reply.
        var reply = string.Concat(events.Where(e => e.GetProperty("type").GetString() == "text_delta").Select(e => e.GetProperty("textDelta").GetString()));
        // More than one delta shows the reply came in pieces rather than all at once.
        Assert.True(events.Count(e => e.GetProperty("type").GetString() == "text_delta") > 1);
        // "hello there openclaw" has 3 words, so the reply reports 3.
        Assert.Equal("You said \"hello there openclaw\" (3 words).", reply);
        Assert.Equal("done", events[^1].GetProperty("type").GetString());
        var usage = await client.GetFromJsonAsync<JsonElement>($"/api/chat/sessions/{id}/usage");
        // The usage session key is agent:main:norvano: followed by the chat session id.
        Assert.Equal("agent:main:norvano:" + id, usage.GetProperty("sessionKey").GetString());

        // A second turn, hung up after its first delta: OpenClaw is told to abort and the part shown is kept.
        await client.PostAsJsonAsync($"/api/chat/sessions/{id}/messages", new { content = "a second and much longer message to answer word by word" });
        // Cancelling inside the loop, right after the first event, ends StreamAsync and disposes
        // its response, which closes the connection during the turn.
        using (var hangUp = new CancellationTokenSource())
        {
            await foreach (var _ in StreamAsync(client, id, hangUp.Token))
            {
                hangUp.Cancel();
            }
        }

        // Two seconds for the gateway to save the partial reply before the messages are fetched.
        await Task.Delay(2000);
        var messages = await client.GetFromJsonAsync<JsonElement>($"/api/chat/sessions/{id}/messages");
        var contents = messages.EnumerateArray().Select(m => m.GetProperty("content").GetString()).ToList();
        // The first three saved messages are the first turn's question and reply, then the second
        // question.
        Assert.Equal(["hello there openclaw", reply, "a second and much longer message to answer word by word"], contents.Take(3));
        Assert.Equal(4, contents.Count);
        Assert.StartsWith("You", contents[3]);
        // The full answer would read You said "…" (11 words)., since the second message has 11
        // words; the kept part must be shorter than that.
        Assert.True(contents[3]!.Length < "You said \"a second and much longer message to answer word by word\" (11 words).".Length, contents[3]);
    }

    /// <summary>
    /// Runs once to allow and once to deny the proposed command, expecting the matching status and
    /// reply text.
    /// </summary>
    [Theory]
    [InlineData("allow", "Executed", "ran `echo hi`")]
    [InlineData("deny", "Denied", "was denied")]
    public async Task Hermes_run_waiting_on_an_approval_goes_on_when_allowed_and_ends_when_denied(string decision, string status, string replyPart)
    {
        using var supervisor = await StartAsync();
        using var client = await SignInAsync(supervisor);
        var id = await CreateSessionAsync(client, "hermes");
        await client.PostAsJsonAsync($"/api/chat/sessions/{id}/messages", new { content = "please run echo hi" });

        var events = new List<JsonElement>();
        await foreach (var evt in StreamAsync(client, id, CancellationToken.None))
        {
            events.Add(evt);
            // Answers only the pending proposal; later proposed_action events with other statuses
            // are just collected.
            if (evt.GetProperty("type").GetString() == "proposed_action" && evt.GetProperty("proposedAction").GetProperty("status").GetString() == "PendingApproval")
            {
                var action = evt.GetProperty("proposedAction");
                Assert.Equal("echo hi", action.GetProperty("arguments").GetProperty("command").GetString());
                // A body with a length: the decision is read only from one.
                var submitted = await client.PostAsync($"/api/chat/actions/{action.GetProperty("actionId").GetString()}/submit",
                    new StringContent($$"""{"decision":"{{decision}}"}""", System.Text.Encoding.UTF8, "application/json"));
                // The submit reply gives the resolved status: Executed for allow, Denied for deny.
                Assert.Equal(status, (await submitted.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("status").GetString());
            }
        }

        var reply = string.Concat(events.Where(e => e.GetProperty("type").GetString() == "text_delta").Select(e => e.GetProperty("textDelta").GetString()));
        Assert.Contains(replyPart, reply);
        // Index 1 is the assistant's reply, which follows the user's message at index 0.
        var saved = (await client.GetFromJsonAsync<JsonElement>($"/api/chat/sessions/{id}/messages"))[1];
        Assert.Equal(reply, saved.GetProperty("content").GetString());
        // Saved messages store the status as a number, so it is cast to the enum and compared by
        // name.
        Assert.Equal(status, ((NorvaNo.Contracts.Chat.ProposedActionStatus)saved.GetProperty("proposedActions")[0].GetProperty("status").GetInt32()).ToString());
    }

    [Fact]
    public async Task A_Hermes_reply_naming_a_cached_image_as_MEDIA_brings_the_image()
    {
        using var supervisor = await StartAsync();
        using var client = await SignInAsync(supervisor);
        var id = await CreateSessionAsync(client, "hermes");
        // The image file goes into the Hermes image cache under the supervisor's home before the
        // turn starts.
        var image = Path.Combine(supervisor.Home, ".hermes", "cache", "images", "chart.png");
        Directory.CreateDirectory(Path.GetDirectoryName(image)!);
        File.WriteAllBytes(image, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="));

        // The message gives the file's absolute path after MEDIA:, and exactly one attachment
        // event named chart.png must follow.
        var events = await SendAndStreamAsync(client, id, "here is MEDIA:" + image);

        var attachment = Assert.Single(events, e => e.GetProperty("type").GetString() == "attachment").GetProperty("attachment");
        Assert.Equal("chart.png", attachment.GetProperty("fileName").GetString());
    }

    [Fact]
    public async Task A_resolved_Hermes_action_keeps_its_command()
    {
        using var supervisor = await StartAsync();
        using var client = await SignInAsync(supervisor);
        var id = await CreateSessionAsync(client, "hermes");
        await client.PostAsJsonAsync($"/api/chat/sessions/{id}/messages", new { content = "please run ls -la /srv/photos" });

        var actions = new List<JsonElement>();
        await foreach (var evt in StreamAsync(client, id, CancellationToken.None))
        {
            if (evt.GetProperty("type").GetString() != "proposed_action") continue;
            actions.Add(evt.GetProperty("proposedAction"));
            // Only the first proposal is approved; the next proposed_action event reports the
            // result, Executed.
            if (actions.Count == 1)
                await client.PostAsync($"/api/chat/actions/{actions[0].GetProperty("actionId").GetString()}/submit",
                    new StringContent("""{"decision":"allow"}""", System.Text.Encoding.UTF8, "application/json"));
        }

        Assert.Equal(["PendingApproval", "Executed"], actions.Select(a => a.GetProperty("status").GetString()));
        Assert.Equal("ls -la /srv/photos", actions[1].GetProperty("arguments").GetProperty("command").GetString());
        // The resolved event still carries the command, both in its arguments and in its
        // description text.
        Assert.Equal("Run shell command: ls -la /srv/photos", actions[1].GetProperty("description").GetString());
        // The saved message keeps the command as well, not only the streamed event.
        var saved = (await client.GetFromJsonAsync<JsonElement>($"/api/chat/sessions/{id}/messages"))[1].GetProperty("proposedActions")[0];
        Assert.Equal("ls -la /srv/photos", saved.GetProperty("arguments").GetProperty("command").GetString());
    }

    [Fact]
    public async Task Session_options_reach_the_agents_and_sessions_are_renamed_and_deleted()
    {
        using var supervisor = await StartAsync();
        using var client = await SignInAsync(supervisor);
        var openclaw = await CreateSessionAsync(client, "openclaw");
        var hermes = await CreateSessionAsync(client, "hermes");

        // OpenClaw sessions support turn options and Hermes sessions do not, which is also why the
        // Hermes turn-options case in Mistakes_are_refused gets 409.
        Assert.True((await client.GetFromJsonAsync<JsonElement>($"/api/chat/sessions/{openclaw}/chat-controls")).GetProperty("supportsTurnOptions").GetBoolean());
        Assert.False((await client.GetFromJsonAsync<JsonElement>($"/api/chat/sessions/{hermes}/chat-controls")).GetProperty("supportsTurnOptions").GetBoolean());
        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsJsonAsync($"/api/chat/sessions/{openclaw}/turn-options", new { thinkingLevel = "High", fastMode = "fast" })).StatusCode);
        // A model picked before any turn is accepted but reported as not yet applied.
        var pending = await (await client.PutAsJsonAsync($"/api/chat/sessions/{openclaw}/model", new { model = "openai/gpt-5" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(pending.GetProperty("applied").GetBoolean());

        // Events without textDelta add null, which string.Concat treats as empty.
        var reply = string.Concat((await SendAndStreamAsync(client, openclaw, "options")).Select(e => e.TryGetProperty("textDelta", out var t) ? t.GetString() : null));
        // The reply echoes the options set above: thinking level High shows as high, and fastMode
        // fast shows as true.
        Assert.Equal("You said \"options\" (1 words), thinking high, fast mode true.", reply);
        // One second for the pending model to be applied after the turn, before the flag is
        // checked.
        await Task.Delay(1000);
        Assert.False((await client.GetFromJsonAsync<JsonElement>($"/api/chat/sessions/{openclaw}/chat-controls")).GetProperty("overrides").GetProperty("modelPendingApply").GetBoolean());
        // After the turn a change reports its provider, taken from the part before the slash.
        var applied = await (await client.PutAsJsonAsync($"/api/chat/sessions/{openclaw}/model", new { model = "anthropic/claude-sonnet-4-5" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("anthropic", applied.GetProperty("resolvedProvider").GetString());
        // An id that is not among the configured models is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync($"/api/chat/sessions/{openclaw}/model", new { model = "nope/none" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync($"/api/chat/sessions/{hermes}/model", new { model = "hermes-agent" })).StatusCode);

        var openclawModels = await client.GetFromJsonAsync<JsonElement>("/api/chat/agents/openclaw/models");
        // The two ids come from the openclaw.json written in StartAsync: the primary model first,
        // then the one extra entry.
        Assert.Equal(["anthropic/claude-sonnet-4-5", "openai/gpt-5"], openclawModels.GetProperty("models").EnumerateArray().Select(m => m.GetProperty("id").GetString()));
        Assert.Contains((await client.GetFromJsonAsync<JsonElement>("/api/chat/agents/hermes/models")).GetProperty("models").EnumerateArray(), m => m.GetProperty("id").GetString() == "hermes-agent");
        var tools = await client.GetFromJsonAsync<JsonElement>($"/api/chat/sessions/{openclaw}/tools");
        // web_fetch must appear in some tool group with status removed_by_policy.
        Assert.Contains(tools.GetProperty("groups").EnumerateArray().SelectMany(g => g.GetProperty("tools").EnumerateArray()),
            t => t.GetProperty("id").GetString() == "web_fetch" && t.GetProperty("status").GetString() == "removed_by_policy");
        Assert.True((await client.GetFromJsonAsync<JsonElement>($"/api/chat/sessions/{hermes}/tools")).GetProperty("available").GetBoolean());

        Assert.Equal(HttpStatusCode.NoContent, (await client.PatchAsJsonAsync($"/api/chat/sessions/{openclaw}", new { title = "Renamed" })).StatusCode);
        Assert.Equal("Renamed", (await client.GetFromJsonAsync<JsonElement>($"/api/chat/sessions/{openclaw}")).GetProperty("title").GetString());
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/chat/sessions/{hermes}")).StatusCode);
        // After the delete the session answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/chat/sessions/{hermes}")).StatusCode);
    }

    /// <summary>
    /// In each case {id} and {hermes} in the path are replaced with the ids of the two sessions
    /// created for that run.
    /// </summary>
    [Theory]
    [InlineData("POST", "/api/chat/sessions/{id}/messages", """{"content":"  "}""", HttpStatusCode.BadRequest)]
    [InlineData("POST", "/api/chat/sessions/nosuch/messages", """{"content":"hi"}""", HttpStatusCode.NotFound)]
    [InlineData("GET", "/api/chat/sessions/nosuch/stream", null, HttpStatusCode.NotFound)]
    [InlineData("POST", "/api/chat/sessions", """{"agentId":"skynet"}""", HttpStatusCode.BadRequest)]
    [InlineData("PUT", "/api/chat/sessions/{id}/turn-options", """{"thinkingLevel":"extreme"}""", HttpStatusCode.BadRequest)]
    [InlineData("PUT", "/api/chat/sessions/{hermes}/turn-options", """{"thinkingLevel":"low"}""", HttpStatusCode.Conflict)]
    public async Task Mistakes_are_refused(string method, string path, string? body, HttpStatusCode expected)
    {
        // A gateway host alone, without a supervisor.
        using var host = new GatewayHost();
        host.Start();
        using var client = host.Client();
        await GatewayProgramTests.SignInLocallyAsync(host, client);
        var id = await CreateSessionAsync(client, "openclaw");
        var hermes = await CreateSessionAsync(client, "hermes");

        using var request = new HttpRequestMessage(new HttpMethod(method), path.Replace("{id}", id).Replace("{hermes}", hermes));
        if (body is not null) request.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
        Assert.Equal(expected, (await client.SendAsync(request)).StatusCode);
    }

    [Fact]
    public async Task Without_a_running_OpenClaw_the_stream_reports_why_instead_of_failing()
    {
        using var host = new GatewayHost();
        host.Start();
        using var client = host.Client();
        await GatewayProgramTests.SignInLocallyAsync(host, client);
        var id = await CreateSessionAsync(client, "openclaw");

        var events = await SendAndStreamAsync(client, id, "anyone there?");

        // With no OpenClaw running, the stream's only event is an error rather than a failed
        // request.
        var error = Assert.Single(events);
        Assert.Equal("error", error.GetProperty("type").GetString());
        Assert.Contains("could not be started", error.GetProperty("error").GetString());
    }

    [Fact]
    public async Task OpenClaw_refusing_the_gateway_token_ends_the_turn_with_the_not_running_message()
    {
        using var supervisor = await StartAsync();
        // OpenClaw's config, as the supervisor left it, names another token than the SecretStore's
        // from OpenClaw's next start on (the running one is stopped; the stream starts it again).
        var configPath = Path.Combine(supervisor.Home, ".openclaw", "openclaw.json");
        // Replaces gateway.auth.token in the config on disk with a value that differs from the
        // SecretStore's.
        var config = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(configPath))!;
        config["gateway"]!["auth"]!["token"] = "not-the-secret-store-token";
        File.WriteAllText(configPath, config.ToJsonString());
        // The pid comes from openclaw-gateway.pid in the supervisor's data directory; the process
        // is killed and awaited so the turn below cannot reach the one that started with the old
        // token.
        using (var openclaw = System.Diagnostics.Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(supervisor.DataDirectory, "openclaw-gateway.pid")))))
        {
            openclaw.Kill();
            await openclaw.WaitForExitAsync();
        }
        using var client = await SignInAsync(supervisor);
        var id = await CreateSessionAsync(client, "openclaw");

        var events = await SendAndStreamAsync(client, id, "hello?");

        // The stream reports an error starting with the not-running message instead of failing the
        // request.
        Assert.Contains(events, e => e.GetProperty("type").GetString() == "error" && e.GetProperty("error").GetString()!.StartsWith("OpenClaw is not currently running", StringComparison.Ordinal));
    }

    /// <summary>A supervisor with both agents installed, OpenClaw active, and an openclaw.json naming two models.</summary>
    private static async Task<SupervisorHost> StartAsync()
    {
        var supervisor = new SupervisorHost(true, "openclaw", "hermes");
        Directory.CreateDirectory(Path.Combine(supervisor.Home, ".openclaw"));
        // Names a primary model and one more under models; the models test expects exactly these
        // two ids.
        File.WriteAllText(Path.Combine(supervisor.Home, ".openclaw", "openclaw.json"),
            """{"agents":{"defaults":{"model":{"primary":"anthropic/claude-sonnet-4-5"},"models":{"openai/gpt-5":{}}}}}""");
        supervisor.Start();
        // Waits until the supervisor reports ready, so the tests can sign in right away.
        await supervisor.WaitReadyAsync();
        return supervisor;
    }

    private static async Task<HttpClient> SignInAsync(SupervisorHost supervisor)
    {
        // No draining of an unread reply: hanging up a stream closes the connection, as a browser does.
        var client = new HttpClient(new SocketsHttpHandler { CookieContainer = new CookieContainer(), MaxResponseDrainSize = 0 }) { BaseAddress = Gateway, Timeout = TimeSpan.FromMinutes(2) };
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/local/session");
        // The supervisor's admin key authorizes opening a local session.
        request.Headers.Add("X-Admin-Key", supervisor.AdminKey);
        (await client.SendAsync(request)).EnsureSuccessStatusCode();
        return client;
    }

    private static async Task<string> CreateSessionAsync(HttpClient client, string agentId)
    {
        var created = await client.PostAsJsonAsync("/api/chat/sessions", new { agentId });
        // Returns the sessionId from the JSON of the created session.
        return (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("sessionId").GetString()!;
    }

    private static async Task<List<JsonElement>> SendAndStreamAsync(HttpClient client, string id, string content)
    {
        (await client.PostAsJsonAsync($"/api/chat/sessions/{id}/messages", new { content })).EnsureSuccessStatusCode();
        var events = new List<JsonElement>();
        await foreach (var evt in StreamAsync(client, id, CancellationToken.None))
        {
            events.Add(evt);
        }

        return events;
    }

    /// <summary>The session's SSE events until the stream ends (or the token hangs up).</summary>
    private static async IAsyncEnumerable<JsonElement> StreamAsync(HttpClient client, string id, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // ResponseHeadersRead returns once the headers arrive, so events can be read while the
        // turn is still running.
        using var response = await client.GetAsync($"/api/chat/sessions/{id}/stream", HttpCompletionOption.ResponseHeadersRead, ct);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(ct));
        // The loop also ends when a read returns null or is cancelled.
        while (!ct.IsCancellationRequested)
        {
            string? line;
            try
            {
                line = await reader.ReadLineAsync(ct);
            }
            catch (OperationCanceledException)
            {
                // A cancellation during a pending read ends the sequence instead of reaching the
                // caller as an exception.
                yield break;
            }

            // null means the server closed the stream.
            if (line is null) yield break;
            // Only data lines are events, and other lines are skipped; the 6-character "data: "
            // prefix is cut off and the root is cloned so it stays usable on its own.
            if (line.StartsWith("data: ", StringComparison.Ordinal)) yield return JsonDocument.Parse(line[6..]).RootElement.Clone();
        }
    }
}
