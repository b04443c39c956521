namespace NorvaNo.Core;

/// <summary>What a startup status message reports on.</summary>
public enum StatusSubject
{
    Core,
    OpenClaw,
    Hermes,
    Ollama,
}
