namespace NorvaNo.Bootstrap.Core.LocalModels;

/// <summary>
/// Who owns the Ollama install that <see cref="OllamaDetector"/> found.
/// </summary>
public enum OllamaInstallKind
{
    /// <summary>No Ollama binary was found.</summary>
    NotInstalled,

    /// <summary>An Ollama install NorvaNo did not make; it is observed, never managed.</summary>
    Foreign,

    /// <summary>The install recorded in NorvaNo's install manifest; NorvaNo runs its server.</summary>
    NorvaNoManaged
}
