// Stand-in for the OpenClaw gateway's control-plane method that NorvaNo's config editor calls:
// `config.schema` -> {version, schema}, the openclaw.json JSON Schema, here inferred from the
// stand-in's own openclaw.json (models.list is in ChatGateway.cs).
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
}
