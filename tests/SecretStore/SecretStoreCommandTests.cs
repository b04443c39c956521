using System.Text.Json;

namespace NorvaNo.Tests.SecretStore;

public sealed class SecretStoreCommandTests : IDisposable
{
    private readonly SecretStoreProcess _store = new();

    public void Dispose() => _store.Dispose();

    [Fact]
    public void Set_get_and_delete_by_id_or_prefix()
    {
        // get of an absent id exits 2: IntegrationInstaller.RunSecretStoreGetAsync reads it as "not stored".
        Assert.Equal(2, _store.Run(null, "get", "proxy/admin-key").ExitCode);
        Assert.Equal(0, _store.Run("first-key", "set", "proxy/admin-key").ExitCode);
        Assert.Equal(0, _store.Run("rotated-key", "set", "proxy/admin-key").ExitCode);
        Assert.Equal((0, "rotated-key"), Get("proxy/admin-key"));

        _store.Run("a", "set", "integrations/mail/inst1/token");
        _store.Run("b", "set", "integrations/mail/inst10/token");
        Assert.Equal(0, _store.Run(null, "delete", "integrations/mail/inst1").ExitCode);
        Assert.Equal(2, Get("integrations/mail/inst1/token").ExitCode);
        Assert.Equal((0, "b"), Get("integrations/mail/inst10/token"));
    }

    [Theory]
    [InlineData("a-different-key")]
    [InlineData("")]
    public void A_wrong_or_missing_key_refuses_and_prints_nothing(string key)
    {
        _store.Run("s3cret", "set", "openclaw/gateway-token");
        _store.Key = key;

        var (exitCode, stdout, _) = _store.Run(null, "get", "openclaw/gateway-token");

        Assert.Equal(3, exitCode);
        Assert.Empty(stdout);
    }

    [Fact]
    public void Resolve_answers_stored_ids_and_an_error_for_unknown_ones()
    {
        _store.Run("tok", "set", "openclaw/gateway-token");

        var (exitCode, stdout, _) = _store.Run(
            """{"protocolVersion":1,"provider":"norvano","ids":["openclaw/gateway-token","mcp-bridge/agent-secret"]}""" + "\n",
            "resolve");

        Assert.Equal(0, exitCode);
        var response = JsonDocument.Parse(stdout).RootElement;
        Assert.Equal(1, response.GetProperty("protocolVersion").GetInt32());
        Assert.Equal("tok", response.GetProperty("values").GetProperty("openclaw/gateway-token").GetString());
        Assert.True(response.GetProperty("errors").GetProperty("mcp-bridge/agent-secret").TryGetProperty("message", out _));
        Assert.False(response.GetProperty("values").TryGetProperty("mcp-bridge/agent-secret", out _));
    }

    [Fact]
    public void Export_returns_values_and_per_id_errors()
    {
        _store.Run("sk-1", "set", "providers/openai/apiKey");

        var (exitCode, stdout, _) = _store.Run(null, "export", "providers/openai/apiKey", "providers/anthropic/apiKey");

        Assert.Equal(0, exitCode);
        var response = JsonDocument.Parse(stdout).RootElement;
        Assert.Equal("sk-1", response.GetProperty("values").GetProperty("providers/openai/apiKey").GetString());
        Assert.Equal(JsonValueKind.String, response.GetProperty("errors").GetProperty("providers/anthropic/apiKey").ValueKind);
    }

    [Fact]
    public void Concurrent_sets_all_survive()
    {
        Parallel.For(0, 8, i => Assert.Equal(0, _store.Run($"v{i}", "set", $"p/{i}").ExitCode));

        var ids = Enumerable.Range(0, 8).Select(i => $"p/{i}").ToArray();
        var values = JsonDocument.Parse(_store.Run(null, ["export", .. ids]).Stdout).RootElement.GetProperty("values");
        Assert.Equal(8, values.EnumerateObject().Count());
    }

    private (int ExitCode, string Value) Get(string id)
    {
        var (exitCode, stdout, _) = _store.Run(null, "get", id);
        return (exitCode, stdout);
    }
}
