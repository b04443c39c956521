// Stand-in for the OpenClaw gateway's control-plane methods that NorvaNo's gateway calls besides
// chat: `config.schema` (the openclaw.json JSON Schema, here inferred from the stand-in's own
// openclaw.json) and `models.list` (the models its openclaw.json configures).
using System.Text.Json.Nodes;

static class ControlPlaneMethods
{
    /// <summary>The payload of a known method, computed from the config file; false for other methods.</summary>
    public static bool TryHandle(string method, string configPath, string version, out JsonNode? payload)
    {
        var config = File.Exists(configPath) ? JsonNode.Parse(File.ReadAllText(configPath)) as JsonObject : null;
        payload = method switch
        {
            "config.schema" => new JsonObject { ["version"] = version, ["schema"] = Infer(config ?? new JsonObject()) },
            "models.list" => new JsonObject { ["models"] = ListModels(config) },
            _ => null,
        };
        return payload is not null;
    }

    // Each key present in the file gets the JSON type of its value; keys not present stay open.
    private static JsonObject Infer(JsonNode? node) => node switch
    {
        JsonObject obj => new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject(obj.Select(p => KeyValuePair.Create(p.Key, (JsonNode?)Infer(p.Value)))),
        },
        JsonArray => new JsonObject { ["type"] = "array" },
        JsonValue value => new JsonObject
        {
            ["type"] = value.GetValueKind() switch
            {
                System.Text.Json.JsonValueKind.String => "string",
                System.Text.Json.JsonValueKind.Number => "number",
                _ => "boolean",
            },
        },
        _ => new JsonObject(),
    };

    // models.providers.<id>.models[] entries, then the agent default model refs not listed there.
    private static JsonArray ListModels(JsonObject? config)
    {
        var models = new JsonArray();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        void Add(string provider, string id, string? name)
        {
            if (seen.Add(provider + "/" + id))
                models.Add(new JsonObject { ["id"] = id, ["name"] = name ?? id, ["provider"] = provider });
        }

        if (config?["models"]?["providers"] is JsonObject providers)
        {
            foreach (var (provider, entry) in providers)
            {
                foreach (var model in (entry?["models"] as JsonArray ?? []).OfType<JsonObject>())
                {
                    if (model["id"]?.GetValue<string>() is { } id)
                        Add(provider, id, model["name"]?.GetValue<string>());
                }
            }
        }

        var defaults = config?["agents"]?["defaults"]?["model"];
        var refs = defaults is JsonValue single ? [single] : new[] { defaults?["primary"] }.Concat(defaults?["fallbacks"] as JsonArray ?? []);
        foreach (var reference in refs.OfType<JsonValue>().Select(r => r.GetValue<string>()))
        {
            var slash = reference.IndexOf('/');
            if (slash > 0)
                Add(reference[..slash], reference[(slash + 1)..], null);
        }

        return models;
    }
}
