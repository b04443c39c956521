/*
 * Exercises the gateway's database, health and local sign-in routes against a GatewayHost child.
 * The first test sends a supervisor health request signed by SignedHealth with the host's epoch
 * and keys and checks the signed reply with VerifyHealth. It then shows a reused request id is
 * refused and proves through a restart that a created account persisted. The second test covers
 * the admin-key session and the one-time bootstrap ticket. SignInLocallyAsync is shared with other
 * gateway test classes and leaves a session cookie in the client's jar.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using NorvaNo.ExecutorChannel;

namespace NorvaNo.Tests.Gateway;

/// <summary>The gateway's jobs, through the built program started as the supervisor starts it.</summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class GatewayProgramTests
{
    [Fact]
    public async Task Migrates_an_empty_database_answers_both_health_routes_and_keeps_data_on_restart()
    {
        using var host = new GatewayHost();
        host.Start();
        using (var client = host.Client())
        {
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/healthz")).StatusCode);
            // A fresh 32-byte id; sending it a second time below must be refused, which the
            // Unauthorized assertion checks.
            var requestId = RandomNumberGenerator.GetBytes(32);
            using var health = await client.SendAsync(SignedHealth(host, requestId));
            // The body is read as bytes because its length and SHA-256 hash are part of the
            // response transcript.
            var body = await health.Content.ReadAsByteArrayAsync();
            Assert.Equal(HttpStatusCode.OK, health.StatusCode);
            Assert.True(VerifyHealth(host, health, requestId, body));
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(SignedHealth(host, requestId))).StatusCode);

            await SignInLocallyAsync(host, client);
            var created = await client.PostAsJsonAsync("/api/local/server-account/create", new { username = "operator", password = "Sturdy-Passw0rd!" });
            Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        }

        host.Stop();
        // Restarting reuses the data folder and admin key, so the second create meets the stored
        // account and gets Conflict, showing the data survived.
        host.Start();
        using (var client = host.Client())
        {
            await SignInLocallyAsync(host, client);
            var again = await client.PostAsJsonAsync("/api/local/server-account/create", new { username = "other", password = "Sturdy-Passw0rd!" });
            Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
        }
    }

    [Fact]
    public async Task Local_admin_session_needs_the_admin_key_and_a_bootstrap_ticket_redeems_once()
    {
        using var host = new GatewayHost();
        host.Start();
        // Redirects are off so the bootstrap route's 302 and its Location header can be inspected
        // directly.
        using var client = host.Client(allowRedirects: false);

        using var wrong = new HttpRequestMessage(HttpMethod.Post, "/api/local/session");
        wrong.Headers.Add("X-Admin-Key", "not-the-key");
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(wrong)).StatusCode);
        // Without a session cookie the check is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/local/session/check")).StatusCode);

        await SignInLocallyAsync(host, client);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/local/session/check")).StatusCode);

        // The ticket is issued against the admin key header, then redeemed by a separate client
        // with an empty cookie jar.
        using var ticketRequest = new HttpRequestMessage(HttpMethod.Post, "/api/local/session/bootstrap-ticket");
        ticketRequest.Headers.Add("X-Admin-Key", host.AdminKey);
        using var ticketResponse = await client.SendAsync(ticketRequest);
        var ticket = JsonDocument.Parse(await ticketResponse.Content.ReadAsStringAsync()).RootElement.GetProperty("ticket").GetString()!;

        using var browser = host.Client(allowRedirects: false);
        var redeem = await browser.GetAsync($"/api/local/session/bootstrap?ticket={Uri.EscapeDataString(ticket)}&redirect=/admin/home");
        Assert.Equal(HttpStatusCode.Redirect, redeem.StatusCode);
        Assert.Equal("/admin/home", redeem.Headers.Location!.OriginalString);
        // Redeeming sets the session cookie that the browser client's jar sends on the following
        // requests.
        Assert.Contains(redeem.Headers.GetValues("Set-Cookie"), c => c.StartsWith(".NorvaNo.Session=", StringComparison.Ordinal));
        Assert.Equal(HttpStatusCode.OK, (await browser.GetAsync("/api/local/session/check")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await browser.GetAsync("/admin/home")).StatusCode);
        Assert.Contains("NorvaNo", await browser.GetStringAsync("/"));

        using var second = host.Client(allowRedirects: false);
        // A third client presents the same ticket and is refused, since a ticket redeems once.
        Assert.Equal(HttpStatusCode.Unauthorized, (await second.GetAsync($"/api/local/session/bootstrap?ticket={Uri.EscapeDataString(ticket)}&redirect=/")).StatusCode);
    }

    internal static async Task SignInLocallyAsync(GatewayHost host, HttpClient client)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/local/session");
        // Posting the admin key header creates the session, whose cookie the client's handler
        // keeps; any status other than OK fails the calling test.
        request.Headers.Add("X-Admin-Key", host.AdminKey);
        using var response = await client.SendAsync(request);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
    }

    private static HttpRequestMessage SignedHealth(GatewayHost host, byte[] requestId)
    {
        // Millisecond Unix time; the same value goes into the transcript and the Timestamp header,
        // so the two agree when the gateway rebuilds the transcript.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The transcript binds epoch, issuer, audience, method, path, timestamp and request id,
        // and the headers below carry each of them.
        var transcript = ChannelTranscriptEncoder.Encode(new HealthRequestTranscript(host.Epoch, ChannelRole.Supervisor, ChannelRole.Gateway, "GET", "/internal/health", timestamp, requestId));
        var request = new HttpRequestMessage(HttpMethod.Get, "/internal/health");
        request.Headers.Add(ChannelHeaderNames.Version, ChannelHeaderNames.VersionValue);
        request.Headers.Add(ChannelHeaderNames.Algorithm, ChannelHeaderNames.AlgorithmValue);
        request.Headers.Add(ChannelHeaderNames.Issuer, ChannelHeaderNames.SupervisorRoleValue);
        request.Headers.Add(ChannelHeaderNames.Audience, ChannelHeaderNames.GatewayRoleValue);
        request.Headers.Add(ChannelHeaderNames.Timestamp, timestamp.ToString(CultureInfo.InvariantCulture));
        request.Headers.Add(ChannelHeaderNames.Epoch, Base64Url.Encode(host.Epoch));
        request.Headers.Add(ChannelHeaderNames.RequestId, Base64Url.Encode(requestId));
        // Tagged with the supervisor-to-gateway health-request key, one of the keys the gateway
        // received in its bootstrap.
        request.Headers.Add(ChannelHeaderNames.Mac, Base64Url.Encode(ChannelAuthenticator.CreateTag(host.Keys.GetKey(ChannelKeyPurpose.SupervisorToGatewayHealthRequest), transcript)));
        return request;
    }

    private static bool VerifyHealth(GatewayHost host, HttpResponseMessage response, byte[] requestId, byte[] body)
    {
        // Single throws when a header is missing or repeated, failing the test.
        string Header(string name) => response.Headers.GetValues(name).Single();
        // Nonce and MAC must each decode to exactly 32 bytes.
        Assert.True(Base64Url.TryDecodeFixed(Header(ChannelHeaderNames.ResponseNonce), 32, out var nonce));
        Assert.True(Base64Url.TryDecodeFixed(Header(ChannelHeaderNames.Mac), 32, out var mac));
        // The reply transcript swaps issuer and audience and adds the status, the reply's
        // timestamp header, the nonce, the body length and its SHA-256 hash.
        var transcript = ChannelTranscriptEncoder.Encode(new HealthResponseTranscript(
            host.Epoch, ChannelRole.Gateway, ChannelRole.Supervisor, requestId, (int)response.StatusCode,
            long.Parse(Header(ChannelHeaderNames.Timestamp), CultureInfo.InvariantCulture), nonce, body.Length, SHA256.HashData(body)));
        // Checked with the response-direction key, not the request key.
        return ChannelAuthenticator.VerifyTag(host.Keys.GetKey(ChannelKeyPurpose.GatewayToSupervisorHealthResponse), transcript, mac);
    }
}
