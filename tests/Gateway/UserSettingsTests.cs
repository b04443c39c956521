/*
 * Signs a local client into a fresh gateway and round-trips the startMinimized flag through
 * api/settings/user. It then reads the flag straight from the data folder with UserSettings.Load.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace NorvaNo.Tests.Gateway;

/// <summary>The user settings page (api/settings/user) through the built gateway.</summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class UserSettingsTests
{
    [Fact]
    public async Task Start_minimized_is_saved_to_the_data_folder_and_read_back()
    {
        using var host = new GatewayHost();
        host.Start();
        using var client = host.Client();
        await GatewayProgramTests.SignInLocallyAsync(host, client);

        // A fresh data folder starts with startMinimized false.
        Assert.False(JsonNode.Parse(await client.GetStringAsync("/api/settings/user"))!["startMinimized"]!.GetValue<bool>());
        // A body without startMinimized is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync("/api/settings/user", new { })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync("/api/settings/user", new { startMinimized = true })).StatusCode);

        Assert.True(JsonNode.Parse(await client.GetStringAsync("/api/settings/user"))!["startMinimized"]!.GetValue<bool>());
        // Loading from the data folder shows the value reached disk, not only the running gateway.
        Assert.True(NorvaNo.Bootstrap.Core.Environment.UserSettings.Load(host.DataDirectory).StartMinimized);
    }
}
