/*
 * Validates a JSON config tree against a JSON Schema object by walking both together, collecting
 * every violation as a path and message instead of stopping at the first. Validate starts the
 * recursive Check at the root with an empty path. Check applies the branch keywords first, then
 * the type, then the value, numeric, object and array rules, recursing into child properties and
 * array items with longer paths. Branch alternatives are checked into throwaway error lists, so
 * only their pass or fail reaches the caller.
 */
using System.Text.Json.Nodes;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Checks an openclaw.json candidate against the OpenClaw JSON Schema before it is written. It
/// reads the keywords the schema uses: <c>type</c>, <c>enum</c>, <c>const</c>,
/// <c>minimum</c>/<c>maximum</c> (and the exclusive forms), <c>properties</c>,
/// <c>additionalProperties</c>, <c>required</c>, <c>items</c> and <c>anyOf</c>/<c>oneOf</c>;
/// other keywords are not checked.
/// </summary>
public static class OpenClawSchemaValidator
{
    /// <summary>One violation; <paramref name="Path"/> is the dotted config path ("" for the root).</summary>
    public sealed record SchemaError(string Path, string Message);

    /// <param name="sourceVersion">"source|version" of the schema, named in the root error.</param>
    public static IReadOnlyList<SchemaError> Validate(JsonObject schema, string sourceVersion, JsonObject config)
    {
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(config);
        var errors = new List<SchemaError>();
        Check(schema, config, string.Empty, errors);
        // Only root errors (empty path) get the schema's source and version appended, so a
        // top-level mismatch reads "Expected object, got array. (schema <sourceVersion>)"; nested
        // errors keep their message unchanged.
        return errors.Select(e => e.Path.Length == 0 ? e with { Message = $"{e.Message} (schema {sourceVersion})" } : e).ToList();
    }

    private static void Check(JsonObject schema, JsonNode? value, string path, List<SchemaError> errors)
    {
        foreach (var keyword in new[] { "anyOf", "oneOf" })
        {
            // A value passes when any object branch checks with no errors, and the branch errors
            // are discarded. A failure adds one error and ends checking here. An array holding no
            // objects always fails.
            if (schema[keyword] is JsonArray branches
                && !branches.OfType<JsonObject>().Any(b => { var e = new List<SchemaError>(); Check(b, value, path, e); return e.Count == 0; }))
            {
                errors.Add(new SchemaError(path, $"Value {Show(value)} matches none of the allowed forms."));
                return;
            }
        }

        var type = TypeOf(value);
        if (schema["type"] is { } declared)
        {
            var allowed = declared is JsonArray many ? many.Select(t => t?.GetValue<string>()).ToList() : [declared.GetValue<string>()];
            // An integer value satisfies a declared "number". On a mismatch checking stops, so a
            // wrong-typed value gives one error rather than further errors from its contents.
            if (!allowed.Any(t => t == type || (t == "number" && type == "integer")))
            {
                errors.Add(new SchemaError(path, $"Expected {string.Join(" or ", allowed)}, got {type}."));
                return;
            }
        }

        if (schema["enum"] is JsonArray options && !options.Any(o => JsonNode.DeepEquals(o, value)))
            errors.Add(new SchemaError(path, $"Value {Show(value)} is not one of {options.ToJsonString()}."));
        // ContainsKey is needed because the indexer returns null both for an absent const and for
        // "const": null.
        if (schema.ContainsKey("const") && !JsonNode.DeepEquals(schema["const"], value))
            errors.Add(new SchemaError(path, $"Value must be {Show(schema["const"])}."));

        if (type is "integer" or "number")
        {
            var number = Number(value!);
            if (Bound(schema, "minimum") is { } min && number < min)
                errors.Add(new SchemaError(path, $"Value {number} is below the minimum {min}."));
            // Exclusive bounds reject equality: with exclusiveMinimum 0 a value of 0 fails, while
            // minimum 0 accepts it.
            if (Bound(schema, "exclusiveMinimum") is { } xmin && number <= xmin)
                errors.Add(new SchemaError(path, $"Value {number} must be greater than {xmin}."));
            if (Bound(schema, "maximum") is { } max && number > max)
                errors.Add(new SchemaError(path, $"Value {number} is above the maximum {max}."));
            if (Bound(schema, "exclusiveMaximum") is { } xmax && number >= xmax)
                errors.Add(new SchemaError(path, $"Value {number} must be less than {xmax}."));
        }

        if (value is JsonObject obj)
        {
            var properties = schema["properties"] as JsonObject;
            // Missing required keys are reported under the child's path. Keys that are present are
            // checked in the loop below whether they are required or not.
            foreach (var required in (schema["required"] as JsonArray ?? []).Select(r => r?.GetValue<string>()))
            {
                if (required is not null && !obj.ContainsKey(required))
                    errors.Add(new SchemaError(Join(path, required), "Required setting is missing."));
            }

            foreach (var (key, child) in obj)
            {
                // A key with its own schema under properties is checked against it. Otherwise
                // additionalProperties false rejects the key, an object schema checks it, and an
                // absent or true value lets it pass unchecked.
                if (properties?[key] is JsonObject childSchema)
                    Check(childSchema, child, Join(path, key), errors);
                else if (schema["additionalProperties"] is JsonValue extra && !extra.GetValue<bool>())
                    errors.Add(new SchemaError(Join(path, key), "Unknown setting."));
                else if (schema["additionalProperties"] is JsonObject extraSchema)
                    Check(extraSchema, child, Join(path, key), errors);
            }
        }
        else if (value is JsonArray array && schema["items"] is JsonObject itemSchema)
        {
            // Item paths append the index, so element 2 of tools is reported as tools[2], and its
            // keys as tools[2].name.
            for (var i = 0; i < array.Count; i++)
                Check(itemSchema, array[i], $"{path}[{i}]", errors);
        }
    }

    // GetValueKind covers values parsed from text and values set from code alike.
    private static string TypeOf(JsonNode? value) => value?.GetValueKind() switch
    {
        null or System.Text.Json.JsonValueKind.Null => "null",
        System.Text.Json.JsonValueKind.Object => "object",
        System.Text.Json.JsonValueKind.Array => "array",
        System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False => "boolean",
        System.Text.Json.JsonValueKind.String => "string",
        _ => Number(value) == Math.Floor(Number(value)) ? "integer" : "number",
    };

    /// <summary>
    /// Parses the node's JSON text with the invariant culture, so 1e3 gives 1000 whatever the
    /// current culture. TypeOf relies on this to call 3.0 an integer and 2.5 a number.
    /// </summary>
    private static double Number(JsonNode value) =>
        double.Parse(value.ToJsonString(), System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// An absent bound, or one given as an object or array, yields null and skips that comparison.
    /// </summary>
    private static double? Bound(JsonObject schema, string keyword) =>
        schema[keyword] is JsonValue v ? Number(v) : null;

    /// <summary>
    /// The root gets no leading dot: Join("", "session") is session, and Join("session", "dmScope")
    /// is session.dmScope.
    /// </summary>
    private static string Join(string path, string key) => path.Length == 0 ? key : path + "." + key;

    private static string Show(JsonNode? value) => value?.ToJsonString() ?? "null";
}
