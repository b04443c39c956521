using NorvaNo.Bootstrap.Core.Prerequisites;

namespace NorvaNo.Bootstrap.Core.Integrations;

/// <summary>
/// Checks a manifest's prerequisites (programs on PATH or in their usual folders) before install.
/// </summary>
public static class IntegrationPrerequisites
{
    public static Task<PrerequisiteCheckResult> CheckAllAsync(IntegrationManifest manifest, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var missing = new List<UnsatisfiedPrerequisite>();
        foreach (var prerequisite in manifest.Prerequisites)
        {
            ct.ThrowIfCancellationRequested();
            var binary = string.IsNullOrWhiteSpace(prerequisite.Binary) ? prerequisite.Name : prerequisite.Binary;
            if (PrerequisiteDetector.FindBinaryExtended(binary) is null)
            {
                missing.Add(new UnsatisfiedPrerequisite(
                    prerequisite.Name,
                    binary,
                    $"{manifest.DisplayName} needs {prerequisite.Name} ('{binary}' was not found).",
                    prerequisite.HelpUrl));
            }
        }

        return Task.FromResult(new PrerequisiteCheckResult(missing));
    }
}
