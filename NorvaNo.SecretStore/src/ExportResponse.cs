/*
 * JSON shape for exporting values and errors, with a source-generated serializer context for the
 * ExportResponse record.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

internal record ExportResponse(
    [property: JsonPropertyName("values")] Dictionary<string, string> Values,
    [property: JsonPropertyName("errors")] Dictionary<string, string> Errors
);

[JsonSerializable(typeof(ExportResponse))]
internal sealed partial class ExportJsonContext : JsonSerializerContext
{
}
