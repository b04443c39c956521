namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// How one auxiliary task is routed.
/// </summary>
public enum AuxRouteKind { Off, Local, CheapCloud }

/// <summary>
/// Routing for ONE auxiliary task. <see cref="Model"/> is the local tag when <see cref="Kind"/> is
/// <see cref="AuxRouteKind.Local"/>, or the cloud model name when it is <see cref="AuxRouteKind.CheapCloud"/>.
/// Provider/Model are strings the way Hermes config stores them.
/// </summary>
public sealed record AuxTaskRoute
{
    /// <summary>
    /// Under Off, Provider and Model carry no routing meaning; Model is the local tag for Local
    /// and the cloud model name for CheapCloud.
    /// </summary>
    public required AuxRouteKind Kind { get; init; }
    /// <summary>
    /// Null is allowed, since nothing in this record enforces that a provider is given.
    /// </summary>
    public string? Provider { get; init; }
    public string? Model { get; init; }
}

/// <summary>
/// The per-task routing the wizard writes into <c>~/.hermes/config.yaml</c> under <c>auxiliary.*</c>.
/// </summary>
public sealed record HermesAuxModelPlan
{
    /// <summary>
    /// Master switch. False leaves Hermes on its "use main model for everything" default.
    /// </summary>
    public bool Enabled { get; init; }

    /// <summary>Off by default: advanced tasks (<see cref="HermesAuxTaskRegistry.Advanced"/>) start at use_main.</summary>
    public bool IncludeAdvanced { get; init; }

    /// <summary>Keyed by <see cref="HermesAuxTaskDescriptor.Key"/>. Missing key = use_main.</summary>
    public IReadOnlyDictionary<string, AuxTaskRoute> Tasks { get; init; } = new Dictionary<string, AuxTaskRoute>(StringComparer.Ordinal);
}

/// <summary>
/// Which local Ollama models are pulled and which of them can take vision input.
/// </summary>
public sealed record HermesAuxLocalAvailability
{
    /// <summary>False when Ollama isn't available.</summary>
    public required bool Available { get; init; }

    /// <summary>Ollama model names (tags) that are pulled.</summary>
    public IReadOnlySet<string> PulledModels { get; init; } = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>Subset of <see cref="PulledModels"/> capable of vision input.</summary>
    public IReadOnlySet<string> VisionCapableModels { get; init; } = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Shared instance with empty model sets, so callers can test Available instead of handling a
    /// null availability.
    /// </summary>
    public static HermesAuxLocalAvailability Unavailable { get; } = new() { Available = false };
}

/// <summary>
/// One routable Hermes auxiliary (non main agent) task. The <see cref="Key"/> is Hermes config.yaml's own
/// <c>auxiliary.&lt;key&gt;</c> name.
/// </summary>
public sealed record HermesAuxTaskDescriptor
{
    /// <summary>
    /// Must be unique across Default and Advanced, because Find returns the first match and the
    /// plan's Tasks dictionary uses it as its key.
    /// </summary>
    public required string Key { get; init; }
    public required string DisplayName { get; init; }
    public required bool IsAdvanced { get; init; }

    /// <summary>True when the task needs a vision-capable model.</summary>
    public bool RequiresVision { get; init; }
    /// <summary>
    /// Short tags separated by " · ", such as a provenance marker and a reload tier, followed by
    /// free text.
    /// </summary>
    public required string ProvenanceNote { get; init; }
}

/// <summary>
/// The routable auxiliary tasks: <see cref="Default"/> for everyone, <see cref="Advanced"/> behind a toggle.
/// </summary>
public static class HermesAuxTaskRegistry
{
    /// <summary>
    /// Order here is the order of All, and so the order Find searches; vision is the only entry
    /// with RequiresVision set.
    /// </summary>
    public static IReadOnlyList<HermesAuxTaskDescriptor> Default { get; } =
    [
        new()
        {
            Key = "compression",
            DisplayName = "Compression summaries",
            IsAdvanced = false,
            ProvenanceNote = "verified_in_code · RESTART · ~1/50th the cost on a cheap model; replays chat history through the aux client.",
        },
        new()
        {
            Key = "title_generation",
            DisplayName = "Title generation",
            IsAdvanced = false,
            ProvenanceNote = "code_only (undocumented) · RESTART · route to cheap 'almost always'; replays chat history through the aux client.",
        },
        new()
        {
            Key = "curator",
            DisplayName = "Curator review",
            IsAdvanced = false,
            ProvenanceNote = "verified_in_code · RESTART · the curator's LLM review pass.",
        },
        new()
        {
            Key = "web_extract",
            DisplayName = "Web-extract summaries",
            IsAdvanced = false,
            ProvenanceNote = "docs · reload tier unconfirmed (treated as RESTART) · long-page summarisation.",
        },
        new()
        {
            Key = "goal_judge",
            DisplayName = "Goal judge",
            IsAdvanced = false,
            ProvenanceNote = "provider verified_in_code / model docs · RESTART · ~200 output tokens once per turn.",
        },
        new()
        {
            Key = "vision",
            DisplayName = "Vision",
            IsAdvanced = false,
            RequiresVision = true,
            ProvenanceNote = "verified_in_code · RESTART · needs a vision-capable model.",
        },
    ];

    /// <summary>
    /// Every entry comes from Adv, so all have IsAdvanced true, RequiresVision false and the same
    /// provenance note.
    /// </summary>
    public static IReadOnlyList<HermesAuxTaskDescriptor> Advanced { get; } =
    [
        Adv("moa_aggregator", "MoA aggregator"),
        Adv("moa_reference", "MoA reference"),
        Adv("triage_specifier", "Triage specifier"),
        Adv("kanban_decomposer", "Kanban decomposer"),
        Adv("mcp", "MCP"),
        Adv("skills_hub", "Skills hub"),
        Adv("monitor", "Monitor"),
        Adv("profile_describer", "Profile describer"),
        Adv("background_review", "Background review"),
        Adv("approval", "Approval"),
        Adv("tts_audio_tags", "TTS audio tags"),
    ];

    // Built once: Default followed by Advanced.
    public static IReadOnlyList<HermesAuxTaskDescriptor> All { get; } = [.. Default, .. Advanced];

    /// <summary>
    /// Ordinal, case-sensitive match against the Key values, which are all lower snake_case; a
    /// differently cased key returns null, as does an unknown one. Default entries are searched
    /// before Advanced.
    /// </summary>
    public static HermesAuxTaskDescriptor? Find(string key) => All.FirstOrDefault(t => string.Equals(t.Key, key, StringComparison.Ordinal));

    /// <summary>
    /// Keeps the advanced entries identical except for key and label.
    /// </summary>
    private static HermesAuxTaskDescriptor Adv(string key, string label) => new()
    {
        Key = key,
        DisplayName = label,
        IsAdvanced = true,
        ProvenanceNote = "undocumented (code_only) - verify against your Hermes version before relying on it."
    };
}

/// <summary>
/// What ONE auxiliary task is routed to in config.yaml right now.
/// </summary>
public sealed record HermesAuxTaskCurrent
{
    /// <summary>
    /// Matches a HermesAuxTaskDescriptor.Key, though the value read from config may name no
    /// registered task.
    /// </summary>
    public required string Key { get; init; }
    public string? Provider { get; init; }
    public string? Model { get; init; }
    /// <summary>
    /// Kept apart from Provider and Model so that an endpoint found in config survives even though
    /// AuxTaskRoute has no slot for it.
    /// </summary>
    public string? BaseUrl { get; init; }
    /// <summary>
    /// The route kind the task ends up with, which can differ from what the Provider string alone
    /// would suggest.
    /// </summary>
    public required AuxRouteKind EffectiveKind { get; init; }
}

/// <summary>The current auxiliary routing read from Hermes's config.</summary>
public sealed record HermesAuxModelState
{
    /// <summary>
    /// When false, Tasks holds no entries by default and TitleGenerationEnabled stays null.
    /// </summary>
    public bool ConfigExists { get; init; }

    /// <summary><c>auxiliary.title_generation.enabled</c>. Null = key absent.</summary>
    public bool? TitleGenerationEnabled { get; init; }

    /// <summary>
    /// Holds only the tasks read from config; a task absent here takes the use-main default.
    /// </summary>
    public IReadOnlyList<HermesAuxTaskCurrent> Tasks { get; init; } = Array.Empty<HermesAuxTaskCurrent>();
}
