/*
 * Reads, checks, writes and builds per-integration tool policies kept as YAML. Parse loads the
 * text with YamlDotNet and requires a 'version' equal to CurrentVersion, a non-blank 'integration'
 * and a 'default' mode; it also accepts an optional 'tools' mapping from tool name to mode. Load
 * is a file read followed by Parse. Serialize writes the same keys in a fixed order with the tools
 * sorted, and Save writes that text to a temporary file and moves it over the target. FromTemplate
 * either loads a policy file that a template references or builds a policy from the template's
 * inline values, and every mode string passes through ParseMode.
 */
using NorvaNo.Bootstrap.Core.Integrations;
using System.Text;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace NorvaNo.Bootstrap.Core.Policy;
public static class IntegrationPolicyLoader
{
    public const int CurrentVersion = 1;
    private const string ModeAllow = "allow";
    private const string ModeRequireApproval = "require_approval";
    private const string ModeDeny = "deny";

    public static IntegrationPolicy Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var text = File.ReadAllText(path);
        return Parse(text);
    }
    public static IntegrationPolicy Parse(string yamlText)
    {
        ArgumentNullException.ThrowIfNull(yamlText);

        YamlStream stream;
        try
        {
            stream = new YamlStream();
            using var reader = new StringReader(yamlText);
            // The stream may hold several YAML documents, but only the first one is read below, so
            // any later documents are ignored.
            stream.Load(reader);
        }
        catch (YamlException ex)
        {
            throw new FormatException("Policy file is not valid YAML: " + ex.Message, ex);
        }

        // Empty text, or text that holds only comments, produces no documents.
        if (stream.Documents.Count == 0)
            throw new FormatException("Policy file is empty.");
        if (stream.Documents[0].RootNode is not YamlMappingNode root)
            throw new FormatException("Policy file root must be a mapping.");

        var versionNode = GetScalarChild(root, "version")
            ?? throw new FormatException("Policy file is missing 'version'.");

        // The version must be a plain integer: "1" passes, while "1.0" or "v1" fails here.
        if (!int.TryParse(versionNode.Value, out var version))
            throw new FormatException($"Policy 'version' must be an integer; got '{versionNode.Value}'.");
        if (version != IntegrationPolicyLoader.CurrentVersion)
            throw new FormatException($"Unsupported policy version: expected {IntegrationPolicyLoader.CurrentVersion}, got {version}.");

        var integrationNode = GetScalarChild(root, "integration")
            ?? throw new FormatException("Policy file is missing 'integration'.");
        if (string.IsNullOrWhiteSpace(integrationNode.Value))
            throw new FormatException("Policy 'integration' must be non-empty.");

        var defaultNode = GetScalarChild(root, "default")
            ?? throw new FormatException("Policy file is missing 'default'.");
        var defaultMode = ParseMode(defaultNode.Value, "default");

        // Tool names are compared ordinally, so "Read" and "read" are kept as separate entries.
        var tools = new Dictionary<string, ToolPolicyMode>(StringComparer.Ordinal);
        // 'tools' is optional, and a missing key leaves the policy with an empty tool map.
        if (TryGetChild(root, "tools", out var toolsNode) && toolsNode != null)
        {
            if (toolsNode is not YamlMappingNode toolsMapping)
                throw new FormatException("Policy 'tools' must be a mapping.");
            foreach (var pair in toolsMapping.Children)
            {
                if (pair.Key is not YamlScalarNode keyScalar || string.IsNullOrWhiteSpace(keyScalar.Value))
                    throw new FormatException("Policy 'tools' keys must be non-empty strings.");
                if (pair.Value is not YamlScalarNode valueScalar)
                    throw new FormatException($"Policy 'tools[{keyScalar.Value}]' must be a scalar mode.");
                tools[keyScalar.Value] = ParseMode(valueScalar.Value, $"tools[{keyScalar.Value}]");
            }
        }

        return new IntegrationPolicy
        {
            Version = version,
            IntegrationId = integrationNode.Value,
            Default = defaultMode,
            Tools = tools,
        };
    }
    public static void Save(IntegrationPolicy policy, string path)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var yaml = Serialize(policy);

        // The temporary file sits next to the target, for example policy.yaml.tmp beside
        // policy.yaml, so the move below stays within one directory.
        var tempPath = path + ".tmp";
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // FileMode.Create truncates any leftover temporary file, and FileShare.None keeps other
        // writers out while the text is written.
        using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(fs))
        {
            writer.Write(yaml);
            writer.Flush();
            // The bytes are forced to disk before the move, so the old file is replaced only by
            // content that has been fully written.
            fs.Flush(flushToDisk: true);
        }

        try
        {
            File.Move(tempPath, path, overwrite: true);
        }
        catch
        {
            // Best-effort cleanup so we never leave a stale temp behind if the
            // final-path swap fails (e.g. target locked).
            try { File.Delete(tempPath); } catch { /* ignore */ }
            throw;
        }
    }
    public static string Serialize(IntegrationPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);

        // We hand-roll the emit rather than relying on YamlDotNet's serializer
        // because we need a stable, schema-conformant layout (fixed key order,
        // sorted tool keys) with no convenience aliases or anchors.
        var sb = new StringBuilder();
        // Version is written as given and is not checked against CurrentVersion; Parse rejects any
        // other value when the file is read back.
        sb.Append("version: ").Append(policy.Version).Append('\n');
        sb.Append("integration: ").Append(EscapeScalar(policy.IntegrationId)).Append('\n');
        sb.Append("default: ").Append(ModeString(policy.Default)).Append('\n');
        if (policy.Tools.Count == 0)
        {
            // An empty tool map is written as the flow mapping "{}", which Parse reads back as an
            // empty mapping.
            sb.Append("tools: {}\n");
        }
        else
        {
            sb.Append("tools:\n");
            // Ordinal sorting makes the output independent of dictionary order, and uppercase
            // sorts before lowercase, so "Zeta" comes before "alpha".
            foreach (var (key, mode) in policy.Tools.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                sb.Append("  ").Append(EscapeScalar(key)).Append(": ").Append(ModeString(mode)).Append('\n');
            }
        }
        return sb.ToString();
    }
    public static IntegrationPolicy FromTemplate(ManifestPolicyTemplate template, string integrationId, string? manifestDir = null)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentException.ThrowIfNullOrWhiteSpace(integrationId);

        if (!string.IsNullOrWhiteSpace(template.PolicyFile))
        {
            // A rooted path is used as it stands, and a relative one is resolved against
            // manifestDir. The loaded policy keeps the file's own 'integration' value, and
            // integrationId is used only on the inline path below.
            string path = template.PolicyFile!;
            if (!Path.IsPathRooted(path))
            {
                if (string.IsNullOrWhiteSpace(manifestDir))
                    throw new InvalidOperationException(
                        $"Template '{template.Id}' references policy_file '{template.PolicyFile}' " +
                        $"but no manifestDir was provided to resolve it against.");
                path = Path.Combine(manifestDir!, template.PolicyFile!);
            }
            return Load(path);
        }

        // A blank or null template default throws here with the field name "default", the same way
        // a file would.
        var defaultMode = ParseMode(template.Default, "default");
        var tools = new Dictionary<string, ToolPolicyMode>(StringComparer.Ordinal);
        if (template.Tools is not null)
        {
            foreach (var (key, mode) in template.Tools)
            {
                tools[key] = ParseMode(mode, $"tools[{key}]");
            }
        }
        return new IntegrationPolicy
        {
            Version = CurrentVersion,
            IntegrationId = integrationId,
            Default = defaultMode,
            Tools = tools,
        };
    }

    /// <summary>
    /// Trims the value and lowercases it before matching, so "  Require_Approval " becomes
    /// RequireApproval. A blank or null value is reported as missing, and any other text is
    /// reported with its original spelling.
    /// </summary>
    public static ToolPolicyMode ParseMode(string? value, string field)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new FormatException($"Policy '{field}' is missing. Expected one of: {ModeAllow}, {ModeRequireApproval}, {ModeDeny}.");
        return value.Trim().ToLowerInvariant() switch
        {
            ModeAllow => ToolPolicyMode.Allow,
            ModeRequireApproval => ToolPolicyMode.RequireApproval,
            ModeDeny => ToolPolicyMode.Deny,
            _ => throw new FormatException($"Policy '{field}' has invalid value '{value}'. Expected one of: {ModeAllow}, {ModeRequireApproval}, {ModeDeny}."),
        };
    }
    /// <summary>
    /// The inverse of ParseMode. An enum value outside the three named modes throws instead of
    /// writing text that Parse would reject.
    /// </summary>
    private static string ModeString(ToolPolicyMode mode) => mode switch
    {
        ToolPolicyMode.Allow => ModeAllow,
        ToolPolicyMode.RequireApproval => ModeRequireApproval,
        ToolPolicyMode.Deny => ModeDeny,
        _ => throw new InvalidOperationException($"Unknown mode '{mode}'."),
    };
    /// <summary>
    /// Returns null when the key is absent or its value is null, and throws when the value is a
    /// sequence or a mapping.
    /// </summary>
    private static YamlScalarNode? GetScalarChild(YamlMappingNode node, string key)
    {
        if (!TryGetChild(node, key, out var child) || child is null)
            return null;
        if (child is not YamlScalarNode scalar)
            throw new FormatException($"Policy '{key}' must be a scalar.");
        return scalar;
    }

    /// <summary>
    /// A linear, case-sensitive scan that returns the first scalar key matching exactly, so
    /// "Version" does not match "version".
    /// </summary>
    private static bool TryGetChild(YamlMappingNode node, string key, out YamlNode? child)
    {
        foreach (var (k, v) in node.Children)
        {
            if (k is YamlScalarNode ks && string.Equals(ks.Value, key, StringComparison.Ordinal))
            {
                child = v;
                return true;
            }
        }
        child = null;
        return false;
    }

    /// <summary>
    /// An empty value becomes "" in quotes so that it reads back as an empty string and not as
    /// null. Values that contain YAML indicator characters, or that start or end with whitespace,
    /// are double-quoted with backslashes and quotes escaped, so a:b is written as "a:b".
    /// </summary>
    private static string EscapeScalar(string value)
    {
        if (string.IsNullOrEmpty(value))
            return "\"\"";
        bool needsQuoting = value.IndexOfAny(new[] { ':', '#', '\n', '\r', '\t', '"', '\'', '{', '}', '[', ']', ',', '&', '*', '!', '|', '>', '%', '@', '`' }) >= 0
                            || char.IsWhiteSpace(value[0])
                            || char.IsWhiteSpace(value[^1]);
        if (!needsQuoting)
            return value;
        var escaped = value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        return "\"" + escaped + "\"";
    }
}
