using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace NorvaNo.Tests.Supervisor;

/// <summary>
/// The background-service page's job through the built supervisor: the gateway queues a Register
/// request, the supervisor's pickup service applies it (a systemd user unit) and reports back
/// through apply-result.
/// </summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class SupervisorServiceTests
{
    [Fact]
    public async Task Register_is_picked_up_by_the_supervisor_and_its_result_is_shown()
    {
        using var host = new SupervisorHost(createDataDirectory: true, "openclaw");
        host.Start();
        await host.WaitReadyAsync();
        using var client = await host.SignedInGatewayClientAsync();

        var queued = JsonDocument.Parse(await (await client.PostAsJsonAsync("/api/admin/supervisor-service", new { action = "Register" })).Content.ReadAsStringAsync()).RootElement;
        var requestId = queued.GetProperty("pending").GetProperty("requestId").GetString();

        JsonElement status = default;
        for (var i = 0; i < 60; i++)
        {
            status = JsonDocument.Parse(await client.GetStringAsync("/api/admin/supervisor-service")).RootElement;
            if (status.GetProperty("lastResult").ValueKind == JsonValueKind.Object) break;
            await Task.Delay(500);
        }

        var result = status.GetProperty("lastResult");
        Assert.Equal(requestId, result.GetProperty("requestId").GetString());
        Assert.Equal(JsonValueKind.Null, status.GetProperty("pending").ValueKind);
        Assert.True(status.GetProperty("supervisorRunning").GetBoolean());
        // Where the user's systemd manager runs the unit is enabled; where it does not, the result says so.
        if (result.GetProperty("status").GetString() == "Applied")
            Assert.True(result.GetProperty("observedRegistered").GetBoolean());
        else
            Assert.Contains("systemctl --user is not available", result.GetProperty("detail").GetString());
    }
}
