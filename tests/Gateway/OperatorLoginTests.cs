/*
 * Drives the gateway in Server Mode end to end over real HTTPS. Each test builds a GatewayHost and
 * writes the network mode file with a free public port. It may seed the operator account, then
 * starts the host bound to loopback and waits for the public port to accept connections. The first
 * test takes one operator, across three separate clients, through login, TOTP enrollment and use,
 * MFA disable, password change, lockout and the login rate limit. The second creates the account
 * from a locally signed-in client and uses the local recovery routes. Totp computes codes from the
 * enrolled secret, and LoginAsync turns every refused login into null.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Tests.Gateway;

/// <summary>
/// Server Mode: the public HTTPS listener, the operator account the wizard seeds
/// (IdentitySeedWriter), login, TOTP, password change, lockout, the rate limit and the recovery
/// routes, through the built program.
/// </summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class OperatorLoginTests
{
    private const string Password = "Sturdy-Passw0rd!";

    [Fact]
    public async Task Seeded_operator_logs_in_with_totp_changes_password_and_is_locked_out_then_rate_limited()
    {
        using var host = StartServerMode(out var publicBase, seedOperator: true);
        using var remote = host.Client(publicBase);

        // The public listener answers 404 for the health probe and for the local routes, including
        // the account-create route that the second test reaches through the local client.
        Assert.Equal(HttpStatusCode.NotFound, (await remote.GetAsync("/healthz")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await remote.PostAsync("/api/local/session", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await remote.PostAsync("/api/local/server-account/create", null)).StatusCode);

        // The password alone succeeds because no TOTP is enrolled for the seeded account yet.
        Assert.Equal("ok", await LoginAsync(remote, Password, null));
        var enroll = JsonDocument.Parse(await (await remote.PostAsync("/api/auth/mfa/enroll", null)).Content.ReadAsStringAsync()).RootElement;
        // The secret is the otpUri query value between "secret=" and the next '&',
        // percent-decoded: for "...?secret=AB%3D&issuer=x" it yields "AB=".
        var secret = Uri.UnescapeDataString(enroll.GetProperty("otpUri").GetString()!.Split("secret=")[1].Split('&')[0]);
        Assert.Equal(HttpStatusCode.OK, (await remote.PostAsJsonAsync("/api/auth/mfa/verify", new { code = Totp(secret) })).StatusCode);

        using var second = host.Client(publicBase);
        // Once the code is verified, MFA applies to new logins: the password alone reports
        // mfaRequired, and the same request with a current code reports ok.
        Assert.Equal("mfaRequired", await LoginAsync(second, Password, null));
        Assert.Equal("ok", await LoginAsync(second, Password, Totp(secret)));
        // Disabling MFA takes both the password and a current code; the password change that
        // follows keeps this client's session valid, as the session check shows.
        Assert.Equal(HttpStatusCode.OK, (await second.PostAsJsonAsync("/api/auth/mfa/disable", new { password = Password, code = Totp(secret) })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await second.PostAsJsonAsync("/api/auth/password", new { currentPassword = Password, newPassword = "Another-Passw0rd!" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await second.GetAsync("/api/auth/session")).StatusCode);

        using var attacker = host.Client(publicBase);
        // The old password is now refused, and LoginAsync maps any non-success status to null.
        // This line and the four wrong guesses make five refusals in a row.
        Assert.Null(await LoginAsync(attacker, Password, null));
        for (var attempt = 0; attempt < 4; attempt++) Assert.Null(await LoginAsync(attacker, "wrong-" + attempt, null));
        // Posted directly rather than through LoginAsync so the 423 status stays visible: after
        // those five failures even the correct new password is refused.
        var locked = await attacker.PostAsJsonAsync("/api/auth/login", new { username = "operator", password = "Another-Passw0rd!" });
        Assert.Equal((HttpStatusCode)423, locked.StatusCode);

        // Later attempts are expected to reach the rate limit within three tries; the loop stops
        // at the first 429, so the assertion checks the last status seen.
        HttpStatusCode last = HttpStatusCode.OK;
        for (var attempt = 0; attempt < 3 && last != HttpStatusCode.TooManyRequests; attempt++)
            last = (await attacker.PostAsJsonAsync("/api/auth/login", new { username = "operator", password = "x" })).StatusCode;
        Assert.Equal(HttpStatusCode.TooManyRequests, last);
    }

    [Fact]
    public async Task Local_session_creates_the_account_and_recovery_resets_password_revoking_remote_sessions()
    {
        // Not seeded, so no operator exists until the local client creates it.
        using var host = StartServerMode(out var publicBase, seedOperator: false);
        using var local = host.Client();
        // The create route needs a local sign-in: it returns 401 before SignInLocallyAsync and 200
        // after.
        Assert.Equal(HttpStatusCode.Unauthorized, (await local.PostAsJsonAsync("/api/local/server-account/create", new { username = "operator", password = Password })).StatusCode);
        await GatewayProgramTests.SignInLocallyAsync(host, local);
        Assert.Equal(HttpStatusCode.OK, (await local.PostAsJsonAsync("/api/local/server-account/create", new { username = "operator", password = Password })).StatusCode);

        using var remote = host.Client(publicBase);
        Assert.Equal("ok", await LoginAsync(remote, Password, null));
        Assert.Equal(HttpStatusCode.OK, (await remote.GetAsync("/api/auth/session")).StatusCode);
        // From the public base the recovery route answers 404; the local client uses it below.
        Assert.Equal(HttpStatusCode.NotFound, (await remote.PostAsJsonAsync("/api/local/recovery/reset-password", new { newPassword = "x" })).StatusCode);

        // A recovery reset ends the remote session opened above, shown by the 401 on the next
        // session check, while the new password logs in straight away.
        Assert.Equal(HttpStatusCode.OK, (await local.PostAsJsonAsync("/api/local/recovery/reset-password", new { newPassword = "Recovered-Passw0rd!" })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await remote.GetAsync("/api/auth/session")).StatusCode);
        Assert.Equal("ok", await LoginAsync(remote, "Recovered-Passw0rd!", null));
        // clear-mfa succeeds here even though this account never enrolled TOTP.
        Assert.Equal(HttpStatusCode.OK, (await local.PostAsync("/api/local/recovery/clear-mfa", null)).StatusCode);
    }

    /// <summary>
    /// Returns a host that is already started, with publicBase pointing at the public HTTPS port on
    /// loopback. The mode file and any seeded hash are written before Start, so they are in place
    /// on the first request.
    /// </summary>
    private static GatewayHost StartServerMode(out Uri publicBase, bool seedOperator)
    {
        var host = new GatewayHost();
        var publicPort = GatewayHost.FreePort();
        NetworkModeFile.Write(host.DataDirectory, GatewayNetworkMode.Server, publicPort);
        if (seedOperator)
        {
            // IdentitySeedWriter gets the secret store executable and the host's runner for it; if
            // storing fails, the returned detail becomes the assertion message.
            var (stored, detail) = IdentitySeedWriter.Write(host.DataDirectory, "operator", HashPassword(Password), GatewayHost.SecretStoreExe, host.RunSecretStore);
            Assert.True(stored, detail);
        }

        // The bind address override keeps the public listener on loopback.
        host.Start("--Gateway:PublicBindAddress=127.0.0.1");
        // Kestrel binds the public listener after the loopback one that Start waited for.
        for (var waited = 0; waited < 100 && !CanConnect(publicPort); waited++) Thread.Sleep(100);
        publicBase = new Uri($"https://127.0.0.1:{publicPort}");
        return host;
    }

    private static bool CanConnect(int port)
    {
        try
        {
            using var client = new System.Net.Sockets.TcpClient();
            // Any SocketException, such as a refused connection, counts as not listening yet.
            client.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch (System.Net.Sockets.SocketException)
        {
            return false;
        }
    }

    /// <summary>Returns the login status ("ok", "mfaRequired"), or null when the login is refused.</summary>
    private static async Task<string?> LoginAsync(HttpClient client, string password, string? totp)
    {
        // The username is always "operator"; a null totp is sent as a null totpCode.
        using var response = await client.PostAsJsonAsync("/api/auth/login", new { username = "operator", password, totpCode = totp });
        // Every non-success status (401, 423 or 429 alike) becomes null, so callers that need the
        // exact code post the request themselves.
        if (!response.IsSuccessStatusCode) return null;
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("status").GetString();
    }

    /// <summary>The ASP.NET Identity v3 password hash (PBKDF2-SHA256, 100000 rounds), as the wizard's PasswordHasher writes it.</summary>
    private static string HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var subkey = Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
        // Byte 0 is the format marker 0x01. Three big-endian uint32 values follow at offsets 1, 5
        // and 9: PRF 1 (HMAC-SHA256), the iteration count and the salt length. The salt and the
        // subkey come after them. With a 16-byte salt and a 32-byte subkey the array is 13 + 16 +
        // 32 = 61 bytes, or 84 Base64 characters.
        var output = new byte[13 + salt.Length + subkey.Length];
        output[0] = 0x01;
        BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(1), 1);
        BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(5), 100_000);
        BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(9), (uint)salt.Length);
        salt.CopyTo(output, 13);
        subkey.CopyTo(output, 13 + salt.Length);
        return Convert.ToBase64String(output);
    }

    /// <summary>RFC 6238 TOTP (SHA-1, 30 s, 6 digits) over a base32 secret.</summary>
    private static string Totp(string base32Secret)
    {
        var key = new List<byte>();
        int buffer = 0, bits = 0;
        // Base32 decode: each character adds 5 bits, and whenever 8 or more are held the top 8
        // become a byte. For "MFRA" the first byte is 0x61 after two characters, the second is
        // 0x62 after four, and the 4 bits left over are dropped.
        foreach (var c in base32Secret.TrimEnd('=').ToUpperInvariant())
        {
            buffer = (buffer << 5) | "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c);
            bits += 5;
            if (bits >= 8) { key.Add((byte)(buffer >> (bits - 8))); bits -= 8; }
        }

        var counter = new byte[8];
        // The counter is the count of 30-second steps since the Unix epoch, written as 8
        // big-endian bytes.
        BinaryPrimitives.WriteInt64BigEndian(counter, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        var hash = HMACSHA1.HashData(key.ToArray(), counter);
        // Dynamic truncation: the low nibble of the last hash byte picks an offset of 0 to 15, and
        // four bytes from there, top bit cleared, are reduced mod 1,000,000.
        var offset = hash[^1] & 0x0f;
        var code = (BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(offset)) & 0x7fffffff) % 1_000_000;
        // Pads to six digits, so 42137 becomes "042137".
        return code.ToString("D6");
    }
}
