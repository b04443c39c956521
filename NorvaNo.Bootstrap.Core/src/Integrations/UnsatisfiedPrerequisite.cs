namespace NorvaNo.Bootstrap.Core.Integrations;

/// <summary>
/// A manifest prerequisite that was not found, with what to do about it.
/// </summary>
public sealed record UnsatisfiedPrerequisite(string Name, string Binary, string Message, string? HelpUrl);
