/*
 * Checks that the supervisor's cost collector records token usage from chat turns and that the
 * gateway's session usage route prices it. Each test builds a host through StartedHost, which
 * writes the agent config and cost-settings.json before Start. It then signs a gateway client in,
 * opens sessions with NewSessionAsync and drives complete turns with TurnAsync. Collection runs in
 * the background on the polling interval, so results are read through UsageWhenAsync, which polls
 * the usage route until a condition holds instead of reading once.
 */
using System.Net.Http.Json;
using System.Text.Json;
using NorvaNo.Tests.Supervisor;

namespace NorvaNo.Tests.Gateway;

/// <summary>
/// Usage and cost collection through the built supervisor, its gateway (127.0.0.1:5100) and the
/// OpenClaw and Hermes stand-ins: chat turns, the collectors' rows, the session usage route.
/// </summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class CostTests
{
    [Fact]
    public async Task Chat_turns_with_each_agent_are_collected_and_the_session_usage_is_priced()
    {
        // A one-second polling interval keeps the wait for collected rows well inside
        // UsageWhenAsync's budget of about 30 seconds.
        using var host = StartedHost("""{"polling_interval_seconds":1}""");
        await host.WaitReadyAsync();
        using var client = await host.SignedInGatewayClientAsync();

        var openclaw = await NewSessionAsync(client, "openclaw");
        await TurnAsync(client, openclaw, "Hello there, what is a prompt cache?");
        await TurnAsync(client, openclaw, "And how long does it keep its entries?");
        var hermes = await NewSessionAsync(client, "hermes");
        await TurnAsync(client, hermes, "Hello Hermes, what is a prompt cache?");

        // claude-sonnet-4-5 is priced at $3 input and $15 output a million tokens.
        var priced = await UsageWhenAsync(client, openclaw, u => u.GetProperty("outputTokens").GetInt64() > 0);
        var input = priced.GetProperty("inputTokens").GetInt64();
        var output = priced.GetProperty("outputTokens").GetInt64();
        Assert.True(input > 0);
        Assert.True(priced.GetProperty("hasPricing").GetBoolean());
        // Worked example: 1,000 input and 200 output tokens give (3,000 + 3,000) / 1,000,000 =
        // 0.006; decimal arithmetic keeps the equality exact.
        Assert.Equal((input * 3m + output * 15m) / 1_000_000m, priced.GetProperty("costUsd").GetDecimal());

        // Hermes reports its own model id, which no price list holds: tokens, but no cost.
        var unpriced = await UsageWhenAsync(client, hermes, u => u.GetProperty("hasData").GetBoolean());
        Assert.True(unpriced.GetProperty("totalTokens").GetInt64() > 0);
        Assert.False(unpriced.GetProperty("hasPricing").GetBoolean());
        // An unknown price shows as JSON null, not as zero.
        Assert.Equal(JsonValueKind.Null, unpriced.GetProperty("costUsd").ValueKind);
    }

    [Fact]
    public async Task With_collection_switched_off_nothing_more_is_stored_until_it_is_on_again()
    {
        using var host = StartedHost("""{"polling_interval_seconds":1}""");
        await host.WaitReadyAsync();
        using var client = await host.SignedInGatewayClientAsync();
        var session = await NewSessionAsync(client, "openclaw");
        await TurnAsync(client, session, "Hello there, what is a prompt cache?");
        // The baseline is taken only after some tokens are stored, so the later comparison
        // isolates the turn sent while collection is off.
        var before = (await UsageWhenAsync(client, session, u => u.GetProperty("totalTokens").GetInt64() > 0)).GetProperty("totalTokens").GetInt64();

        var settings = Path.Combine(host.DataDirectory, "cost-settings.json");
        File.WriteAllText(settings, """{"polling_interval_seconds":1,"collector_enabled":false}""");
        // Three seconds span several one-second polls; the test relies on the running supervisor
        // rereading cost-settings.json before the next turn is sent.
        await Task.Delay(3000);
        await TurnAsync(client, session, "And how long does it keep its entries?");
        // Leaves the collector several intervals in which it would have stored the second turn had
        // it still been enabled.
        await Task.Delay(4000);
        Assert.Equal(before, (await UsageAsync(client, session)).GetProperty("totalTokens").GetInt64());

        File.WriteAllText(settings, """{"polling_interval_seconds":1}""");
        // Rewriting the file without collector_enabled turns collection back on; the wait succeeds
        // only once the stored total grows past the baseline.
        await UsageWhenAsync(client, session, u => u.GetProperty("totalTokens").GetInt64() > before);
    }

    /// <summary>A supervisor with both agents installed, OpenClaw's default model priced, and the cost settings given.</summary>
    private static SupervisorHost StartedHost(string costSettings)
    {
        // The two strings name the installed agents; the openclaw config goes under the host's
        // Home and the cost settings under its data folder.
        var host = new SupervisorHost(true, "openclaw", "hermes");
        Directory.CreateDirectory(Path.Combine(host.Home, ".openclaw"));
        // The primary model written here is the one whose prices the first test's cost assertion
        // uses.
        File.WriteAllText(Path.Combine(host.Home, ".openclaw", "openclaw.json"),
            """{"agents":{"defaults":{"model":{"primary":"anthropic/claude-sonnet-4-5"}}}}""");
        // Written before Start, so the settings exist when the supervisor starts.
        File.WriteAllText(Path.Combine(host.DataDirectory, "cost-settings.json"), costSettings);
        host.Start();
        return host;
    }

    private static async Task<string> NewSessionAsync(HttpClient client, string agent)
    {
        var created = await client.PostAsJsonAsync("/api/chat/sessions", new { agentId = agent });
        // The response status is not checked; a missing sessionId surfaces as a
        // KeyNotFoundException from GetProperty.
        return (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("sessionId").GetString()!;
    }

    /// <summary>Sends a message and reads the reply's event stream to its end.</summary>
    private static async Task TurnAsync(HttpClient client, string session, string text)
    {
        (await client.PostAsJsonAsync($"/api/chat/sessions/{session}/messages", new { content = text })).EnsureSuccessStatusCode();
        // GetStringAsync returns only when the server closes the stream, so the turn has finished
        // when this completes; one error event anywhere in it fails the test.
        var stream = await client.GetStringAsync($"/api/chat/sessions/{session}/stream");
        Assert.DoesNotContain("\"type\":\"error\"", stream);
    }

    private static async Task<JsonElement> UsageAsync(HttpClient client, string session) =>
        JsonDocument.Parse(await client.GetStringAsync($"/api/chat/sessions/{session}/usage")).RootElement;

    private static async Task<JsonElement> UsageWhenAsync(HttpClient client, string session, Func<JsonElement, bool> condition)
    {
        // At most 60 polls 500 ms apart, about 30 seconds plus request time; the first reading
        // that satisfies the condition is returned as is.
        for (var poll = 0; poll < 60; poll++)
        {
            var usage = await UsageAsync(client, session);
            if (condition(usage)) return usage;
            await Task.Delay(500);
        }

        throw new TimeoutException("The session usage never reached the expected state.");
    }
}
