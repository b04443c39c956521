/*
 * Reads OpenClaw's model list over the control plane into id pairs, then into a case-insensitive
 * lookup set; LoadAsync gives null on a failed call or malformed envelope, and BuildKeys takes its
 * result.
 */
using System.Text.Json;
using NorvaNo.GatewayServer.OpenClaw.ControlPlane;

namespace NorvaNo.GatewayServer.Cost.Routing;

/// <summary>OpenClaw's live model list (<c>models.list</c> → <c>{models:[{id, provider}]}</c>).</summary>
public static class ServeableModels
{
    /// <summary>Null when the list can't be read, which is not the same as an empty list.</summary>
    public static async Task<IReadOnlyList<ServeableModel>?> LoadAsync(IOpenClawControlPlaneClient controlPlane, CancellationToken ct)
    {
        var result = await controlPlane.CallAsync("models.list", new { }, ct).ConfigureAwait(false);
        if (!result.Success
            || result.Value.ValueKind != JsonValueKind.Object
            || !result.Value.TryGetProperty("models", out var models)
            || models.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var list = new List<ServeableModel>();
        foreach (var model in models.EnumerateArray())
        {
            // Entries that are not objects or lack a non-empty string id are dropped one by one;
            // the rest still load.
            if (model.ValueKind != JsonValueKind.Object
                || !model.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String
                || id.GetString() is not { Length: > 0 } bare)
            {
                continue;
            }

            var provider = model.TryGetProperty("provider", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
            // With provider p and id m, FullId is p/m; with no provider, a non-string one or an
            // empty one, FullId is just m.
            list.Add(new ServeableModel(string.IsNullOrEmpty(provider) ? bare : provider + "/" + bare, bare));
        }

        return list;
    }

    /// <summary>Every full and bare id, compared ignoring case.</summary>
    public static HashSet<string> BuildKeys(IReadOnlyList<ServeableModel> models)
    {
        // Because case is ignored, a bare id shared by two providers is kept once, and a FullId
        // equal to its BareId adds nothing.
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var model in models)
        {
            keys.Add(model.FullId);
            keys.Add(model.BareId);
        }

        return keys;
    }
}
