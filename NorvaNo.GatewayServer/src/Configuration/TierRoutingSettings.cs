/*
 * Defines the stored shape of the tier-routing settings file and an HTTP controller under
 * api/settings that reads and updates the StartMinimized user setting. Both actions go through the
 * UserSettings type rooted at the gateway's configured data directory. GET loads the settings and
 * returns the flag. PUT rejects a request without the flag, then loads the settings, changes the
 * flag, saves them and returns the saved value. Access to both actions is gated by the
 * AdminOrLocalSession authorization policy.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using NorvaNo.Contracts.Cost;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorvaNo.GatewayServer.Configuration;

/// <summary>The on-disk shape of <c>tier-routing-settings.json</c>.</summary>
public sealed record TierRoutingSettingsDocument
{
    public string Schema { get; init; } = "tier-routing/v1";
    public bool EnableTierRouting { get; init; }
    public TierRoutingProfile Profile { get; init; } = TierRoutingProfile.Balanced;
    public IReadOnlyList<string> ManualFallbacks { get; init; } = Array.Empty<string>();
    public bool LocalFirst { get; init; }
    public bool KillSwitchEngaged { get; init; }

    /// <summary>
    /// Default map compares agent keys ordinally, so keys differing only in case are distinct
    /// entries.
    /// </summary>
    public IReadOnlyDictionary<string, RoutingAgentOverride> PerAgentOverrides { get; init; }
        = new Dictionary<string, RoutingAgentOverride>(StringComparer.Ordinal);

    /// <summary>
    /// Default is the UTC time at construction, so a document built without a value carries its
    /// creation time.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;
}

[ApiController]
[Route("api/settings")]
[Authorize(Policy = "AdminOrLocalSession")]
public sealed class UserSettingsController : ControllerBase
{
    private IOptions<GatewayOptions> options;

    public UserSettingsController(IOptions<GatewayOptions> options)
    {
        this.options = options;
    }

    [HttpGet("user")]
    public IActionResult GetUserSettings()
    {
        var settings = NorvaNo.Bootstrap.Core.Environment.UserSettings.Load(this.options.Value.DataDirectory);
        return this.Ok(new UserSettingsResponse
        {
            StartMinimized = settings.StartMinimized
        });
    }

    [HttpPut("user")]
    public IActionResult UpdateUserSettings([FromBody] UserSettingsRequest request)
    {
        // The pattern fails both for a missing or unparsable body (request is null) and for a body
        // without the property (StartMinimized is null). An explicit false still binds and passes,
        // e.g. {"startMinimized": false} reaches the save below.
        if (request?.StartMinimized is not { } startMinimized)
        {
            return this.BadRequest(new UserSettingsErrorResponse
            {
                Error = "The request body must contain 'startMinimized'."
            });
        }

        // Load, modify, save: the object Load returned is saved with only StartMinimized changed,
        // so its other values are written back as they were read.
        var settings = NorvaNo.Bootstrap.Core.Environment.UserSettings.Load(this.options.Value.DataDirectory);
        settings.StartMinimized = startMinimized;
        settings.Save(this.options.Value.DataDirectory);

        // Echoes the value from the saved settings object rather than the request.
        return this.Ok(new UserSettingsResponse
        {
            StartMinimized = settings.StartMinimized
        });
    }

    public sealed class UserSettingsRequest
    {
        /// <summary>
        /// Nullable so an absent property can be told apart from false.
        /// </summary>
        [JsonPropertyName("startMinimized")]
        public bool? StartMinimized { get; set; }
    }

    public sealed class UserSettingsResponse
    {
        [JsonPropertyName("startMinimized")]
        public required bool StartMinimized { get; init; }
    }

    public sealed class UserSettingsErrorResponse
    {
        [JsonPropertyName("error")]
        public required string Error { get; init; }
    }
}
