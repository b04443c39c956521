using System.Text.Json.Nodes;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Session settings NorvaNo seeds into openclaw.json when the user has not set them. A value the
/// user set is never touched; nothing is seeded when the OpenClaw version is unknown, since the
/// keys may not exist on that build.
/// </summary>
public static class OpenClawSessionDefaults
{
    /// <summary>
    /// Direct-message sessions are kept apart per channel and sender, so one person's chat
    /// never sees another's context.
    /// </summary>
    public static readonly IReadOnlyList<(string Path, string Value)> Defaults =
    [
        ("session.dmScope", "per-channel-peer"),
    ];

    /// <summary>Seeds the absent defaults; returns whether anything was added.</summary>
    public static bool SeedIfAbsent(JsonObject root, string? openClawVersion, out IReadOnlyList<string> seededPaths)
    {
        ArgumentNullException.ThrowIfNull(root);
        var seeded = new List<string>();
        seededPaths = seeded;
        if (string.IsNullOrWhiteSpace(openClawVersion))
            return false;

        foreach (var (path, value) in Defaults)
        {
            var segments = path.Split('.');
            JsonObject parent = root;
            var blocked = false;
            foreach (var segment in segments[..^1])
            {
                if (parent[segment] is null)
                    parent[segment] = new JsonObject();
                if (parent[segment] is not JsonObject child)
                {
                    // A non-object where a section belongs is the user's; leave it.
                    blocked = true;
                    break;
                }

                parent = child;
            }

            if (blocked || parent.ContainsKey(segments[^1]))
                continue;

            parent[segments[^1]] = value;
            seeded.Add(path);
        }

        return seeded.Count > 0;
    }
}
