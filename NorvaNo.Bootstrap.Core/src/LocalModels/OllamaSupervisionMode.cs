namespace NorvaNo.Bootstrap.Core.LocalModels;

/// <summary>
/// How NorvaNo treats the detected Ollama server.
/// </summary>
public enum OllamaSupervisionMode
{
    /// <summary>NorvaNo starts and stops <c>ollama serve</c> itself.</summary>
    Supervised,

    /// <summary>A foreign install: its lifecycle is left to its owner.</summary>
    External
}
