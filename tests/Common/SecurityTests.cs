using System.Text;
using System.Text.Json;
using NorvaNo.Common.Security;
using NorvaNo.Common.Serialization;

namespace NorvaNo.Tests.Common;

/// <summary>HashChain, HmacSigner, CanonicalJson and RedactionHelper.</summary>
public sealed class SecurityTests
{
    private static readonly byte[] Key = Encoding.UTF8.GetBytes("0123456789abcdef0123456789abcdef");

    public sealed record Sample(string Name, int Count, string? Note);

    [Fact]
    public void HashChain_AndHmac_SignAndVerify()
    {
        var first = HashChain.ComputeHash("{\"seq\":1}", null);
        var second = HashChain.ComputeHash("{\"seq\":2}", first);
        var signature = HmacSigner.Sign("payload", Key);

        Assert.True(HashChain.Verify("{\"seq\":2}", first, second));
        Assert.False(HashChain.Verify("{\"seq\":2}", second, second));
        Assert.Equal(first, HashChain.ComputeHash("{\"seq\":1}", string.Empty));
        Assert.True(HmacSigner.Verify("payload", Key, signature));
        Assert.Equal(64, signature.Length);
    }

    [Theory]
    [InlineData("payload", "other-key", false, false)]
    [InlineData("payload!", null, false, false)]
    [InlineData("payload", null, true, false)]
    [InlineData("payload", null, false, true)]
    public void Hmac_RefusesTamperedInputs(string payload, string? otherKey, bool uppercase, bool truncate)
    {
        var signature = HmacSigner.Sign("payload", Key);
        if (uppercase) signature = signature.ToUpperInvariant();
        if (truncate) signature = signature[..^2];
        var key = otherKey is null ? Key : Encoding.UTF8.GetBytes(otherKey);

        Assert.False(HmacSigner.Verify(payload, key, signature));
    }

    [Fact]
    public void CanonicalJson_SameObjectInTwoKeyOrders_GivesSameBytes()
    {
        var first = JsonSerializer.Deserialize<Sample>("{\"Count\":2,\"Name\":\"a\",\"Note\":null}")!;
        var second = JsonSerializer.Deserialize<Sample>("{\"Note\":null,\"Name\":\"a\",\"Count\":2}")!;

        var bytes = Encoding.UTF8.GetBytes(CanonicalJson.Serialize(first));

        Assert.Equal(bytes, Encoding.UTF8.GetBytes(CanonicalJson.Serialize(second)));
        Assert.Equal("{\"name\":\"a\",\"count\":2}", Encoding.UTF8.GetString(bytes));
    }

    [Fact]
    public void Redaction_HidesSecrets()
    {
        var token = new string('A', 40);

        var headers = RedactionHelper.RedactHeaders(new Dictionary<string, string>
        {
            ["authorization"] = "Bearer secret",
            ["Accept"] = "application/json",
        });

        Assert.Equal("[REDACTED]", headers["Authorization"]);
        Assert.Equal("application/json", headers["Accept"]);
        Assert.Equal("[REDACTED]", RedactionHelper.RedactProperties(new Dictionary<string, string> { ["apiKey"] = "k" })["apiKey"]);
        Assert.Equal("call apiKey = [REDACTED] done", RedactionHelper.ScrubInlineSecrets($"call apiKey = {token} done"));
    }

    [Theory]
    [InlineData("token=SHORT", "token=SHORT")]
    [InlineData("TOKEN: LONG", "TOKEN: [REDACTED]")]
    [InlineData("password=LONG&next=1", "password=[REDACTED]&next=1")]
    [InlineData("name=LONG", "name=LONG")]
    public void Redaction_ScrubsOnlyLongTokensAfterSensitiveKeys(string template, string expected)
    {
        string Fill(string text) => text.Replace("SHORT", new string('x', 31)).Replace("LONG", new string('x', 32));

        Assert.Equal(Fill(expected), RedactionHelper.ScrubInlineSecrets(Fill(template)));
    }
}
