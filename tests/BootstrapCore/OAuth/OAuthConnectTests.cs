/*
 * Drives the real OAuth orchestrator end to end against local doubles. The orchestrator opens a
 * ConsentPage instead of a browser. The ConsentPage records the authorize query and its
 * code_challenge into the test instance, then calls the redirect_uri with a scripted callback
 * query. The orchestrator then posts the code to the HttpListener token endpoint served by
 * ServeTokensAsync. That endpoint keeps the last posted form and answers with tokens only when the
 * code is Code and the verifier hashes to the recorded challenge, so the shared fields are written
 * on background tasks and read after ConnectAsync returns.
 */
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using NorvaNo.Bootstrap.Core.OAuth;

namespace NorvaNo.Tests.BootstrapCore.OAuth;

/// <summary>
/// The whole connect flow on this machine: the loopback callback server, a browser double that
/// plays the provider's consent page (it answers the redirect_uri), and a token endpoint on
/// 127.0.0.1 that only accepts the code with the verifier matching the PKCE challenge.
/// </summary>
public sealed class OAuthConnectTests : IDisposable
{
    private const string Code = "auth-code-42";
    private readonly HttpListener _tokenEndpoint = new();
    private readonly string _tokenUrl;
    private string? _challenge;
    private NameValueCollection? _tokenForm;

    public OAuthConnectTests()
    {
        // Binding a TcpListener to port 0 lets the OS pick a free loopback port; it is released
        // right away so the HttpListener can take the same number for the token endpoint.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _tokenUrl = $"http://127.0.0.1:{port}/token";
        _tokenEndpoint.Prefixes.Add($"http://127.0.0.1:{port}/");
        _tokenEndpoint.Start();
        // The serving loop runs until Dispose closes the listener, which makes the pending
        // GetContextAsync throw so the loop returns.
        _ = Task.Run(ServeTokensAsync);
    }

    public void Dispose() => _tokenEndpoint.Close();

    [Fact]
    public async Task Connect_sends_PKCE_and_exchanges_the_callback_code_for_tokens()
    {
        var browser = new ConsentPage(this, (state, _) => $"code={Code}&state={state}");

        var result = await Connect(browser);

        var success = Assert.IsType<OAuthConnectResult.Success>(result);
        Assert.Equal("access-" + Code, success.AccessToken);
        Assert.Equal("refresh-" + Code, success.RefreshToken);
        // The endpoint reports expires_in 3600, so the expiry must lie no more than an hour from
        // now; the lower bound leaves slack for time spent before the assertion.
        Assert.InRange(success.AccessTokenExpiresAt, DateTimeOffset.UtcNow.AddSeconds(3400), DateTimeOffset.UtcNow.AddSeconds(3600));
        Assert.Equal("S256", browser.Query!["code_challenge_method"]);
        Assert.Equal("offline", browser.Query["access_type"]);
        // The token request must carry the client secret and the same redirect_uri that the
        // authorize URL carried.
        Assert.Equal("client-secret", _tokenForm!["client_secret"]);
        Assert.Equal(browser.Query["redirect_uri"], _tokenForm["redirect_uri"]);
    }

    /// <summary>
    /// Three callbacks that must yield no tokens: a provider error, a callback whose state differs
    /// from the one sent, and a code the token endpoint rejects. The {state} placeholder is
    /// replaced by the real state, so in the last case only the code is wrong.
    /// </summary>
    [Theory]
    [InlineData("error=access_denied", "cancelled")]
    [InlineData("code=auth-code-42&state=forged", "state_mismatch")]
    [InlineData("code=stolen-code&state={state}", "invalid_grant")]
    public async Task A_refused_forged_or_rejected_callback_gives_no_tokens(string callback, string outcome)
    {
        var browser = new ConsentPage(this, (state, _) => callback.Replace("{state}", state));

        var result = await Connect(browser);

        // Each result is reduced to one string: cancellation maps to "cancelled", a provider error
        // to its ErrorCode, and anything else to its ToString.
        Assert.Equal(outcome, result switch
        {
            OAuthConnectResult.UserCancelled => "cancelled",
            OAuthConnectResult.ProviderError e => e.ErrorCode,
            _ => result.ToString(),
        });
    }

    /// <summary>
    /// The authorize URL is never fetched, because ConsentPage only parses its query, so its host
    /// need not exist.
    /// </summary>
    private Task<OAuthConnectResult> Connect(IOAuthBrowserLauncher browser) =>
        OAuthOrchestrator.ConnectAsync(new GoogleOAuthProvider(), new OAuthClient(), "https://accounts.example/o/oauth2/auth",
            _tokenUrl, "client-id", "client-secret", ["openid", "email"], browser, CancellationToken.None);

    private async Task ServeTokensAsync()
    {
        while (_tokenEndpoint.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _tokenEndpoint.GetContextAsync(); }
            catch (Exception) { return; }
            using var reader = new StreamReader(ctx.Request.InputStream);
            // Each request overwrites the form, so after one connect it holds the token request
            // that the assertions inspect.
            _tokenForm = HttpUtility.ParseQueryString(await reader.ReadToEndAsync());
            // A missing verifier becomes an empty string, so the hash can always be computed and
            // the comparison below decides.
            var verifier = _tokenForm["code_verifier"] ?? "";
            // The PKCE S256 transform: SHA-256 of the ASCII verifier, Base64 encoded, then made
            // URL-safe by dropping '=' padding and swapping '+' for '-' and '/' for '_'.
            var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var ok = _tokenForm["grant_type"] == "authorization_code" && _tokenForm["code"] == Code && challenge == _challenge;
            var code = _tokenForm["code"];
            var body = ok
                ? $$"""{"access_token":"access-{{code}}","refresh_token":"refresh-{{code}}","expires_in":3600,"token_type":"Bearer"}"""
                : """{"error":"invalid_grant","error_description":"Code or verifier does not match."}""";
            // A rejected exchange answers 400 with error invalid_grant, which the theory expects
            // as the outcome for the stolen code.
            ctx.Response.StatusCode = ok ? 200 : 400;
            ctx.Response.ContentType = "application/json";
            var bytes = Encoding.UTF8.GetBytes(body);
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    /// <summary>Plays the provider's consent page: notes the request, then calls the redirect_uri.</summary>
    private sealed class ConsentPage(OAuthConnectTests owner, Func<string, string, string> callbackQuery) : IOAuthBrowserLauncher
    {
        public NameValueCollection? Query { get; private set; }

        public void Open(string url)
        {
            // The parsed query is kept for the assertions, and its code_challenge is handed to the
            // token endpoint before the callback fires.
            Query = HttpUtility.ParseQueryString(new Uri(url).Query);
            owner._challenge = Query["code_challenge"];
            var redirect = Query["redirect_uri"]!;
            // The callback runs on its own task so that Open returns at once, as a browser launch
            // would. The second lambda argument, the redirect URI, is unused by these tests.
            _ = Task.Run(async () =>
            {
                using var http = new HttpClient();
                await http.GetAsync(redirect + "?" + callbackQuery(Query["state"]!, redirect));
            });
        }
    }
}
