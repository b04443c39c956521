/*
 * Loads the embedded JSON schema once and derives three cached path collections from it, all under
 * one shared lock. GetFormSchema and EnsureDerived both fill s_schema lazily from the same
 * resource. EnsureDerived builds field, managed and secret paths in a single pass and publishes
 * them together. Managed paths combine the two string arrays under meta with every field flagged
 * managed.
 */
using System.Reflection;
using System.Text.Json.Nodes;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Hermes config JSON Schema / form descriptor loader. Reads the embedded schema and derives the
/// field paths, the managed paths (<c>meta.norvanoManagedPaths</c>,
/// <c>meta.modelPathsWrittenByNorvaNo</c> and fields flagged <c>managed</c>) and the secret paths.
/// </summary>
public static class HermesConfigSchema
{
	private const string SchemaResource = "NorvaNo.Bootstrap.Core.Resources.hermes-config-schema.json";

	/// <summary>
	/// Guards both the schema load and the derivation, so concurrent first calls parse and derive
	/// only once.
	/// </summary>
	private static readonly object s_lock = new();
	private static JsonObject? s_schema;
	private static IReadOnlyList<string>? s_fieldPaths;
	private static IReadOnlySet<string>? s_managedPaths;
	private static IReadOnlySet<string>? s_secretPaths;

	/// <summary>The form schema as embedded in the assembly.</summary>
	public static JsonObject GetFormSchema()
	{
		lock (s_lock) { return s_schema ?? (s_schema = LoadEmbedded()); }
	}

	/// <summary>Schema content-field paths (managed + non-managed), for config/validate.</summary>
	public static IReadOnlyList<string> GetFieldPaths()
	{
		EnsureDerived();
		return s_fieldPaths!;
	}

	/// <summary>Managed paths from <c>meta</c> plus fields flagged <c>managed</c>.</summary>
	public static IReadOnlySet<string> ManagedPaths
	{
		get { EnsureDerived(); return s_managedPaths!; }
	}

	/// <summary>Paths of fields flagged <c>secret</c>.</summary>
	public static IReadOnlySet<string> SecretPaths
	{
		get { EnsureDerived(); return s_secretPaths!; }
	}

	private static void EnsureDerived()
	{
		lock (s_lock)
		{
			// s_fieldPaths serves as the done marker; all three collections are assigned together
			// inside this lock, so a non-null value means the others are set too.
			if (s_fieldPaths is not null) { return; }
			var root = s_schema ?? (s_schema = LoadEmbedded());
			var fields = new List<string>();
			var managed = new HashSet<string>(StringComparer.Ordinal);
			var secret = new HashSet<string>(StringComparer.Ordinal);

			if (root["meta"] is JsonObject meta)
			{
				AddStrings(meta["norvanoManagedPaths"] as JsonArray, managed);
				AddStrings(meta["modelPathsWrittenByNorvaNo"] as JsonArray, managed);
			}

			if (root["sections"] is JsonArray sections)
			{
				foreach (var section in sections.OfType<JsonObject>())
				{
					if (section["fields"] is not JsonArray sectionFields) { continue; }
					foreach (var field in sectionFields.OfType<JsonObject>())
					{
						var path = field["path"]?.GetValue<string>();
						// Fields with a missing or blank path are skipped; a repeated path is
						// listed twice in fields but kept once in each set.
						if (string.IsNullOrWhiteSpace(path)) { continue; }
						fields.Add(path);
						// A field with managed and secret both true lands in both sets, e.g. path
						// "a.b" appears in ManagedPaths and SecretPaths.
						if (field["managed"]?.GetValue<bool>() == true) { managed.Add(path); }
						if (field["secret"]?.GetValue<bool>() == true) { secret.Add(path); }
					}
				}
			}

			s_fieldPaths = fields;
			s_managedPaths = managed;
			s_secretPaths = secret;
		}
	}

	private static void AddStrings(JsonArray? array, HashSet<string> sink)
	{
		if (array is null) { return; }
		foreach (var node in array)
		{
			// Null array elements are skipped, as are blank strings.
			var s = node?.GetValue<string>();
			if (!string.IsNullOrWhiteSpace(s)) { sink.Add(s); }
		}
	}

	private static JsonObject LoadEmbedded()
	{
		var asm = typeof(HermesConfigSchema).Assembly;
		// If loading throws, s_schema stays null, so the next call tries the load again.
		using var stream = asm.GetManifestResourceStream(SchemaResource)
		                   ?? throw new InvalidOperationException($"Embedded resource '{SchemaResource}' not found.");
		return JsonNode.Parse(stream) as JsonObject
		       ?? throw new InvalidOperationException($"Embedded resource '{SchemaResource}' is not a JSON object.");
	}
}
