/*
 * Records the wizard's picks in one file, then queues one install item per pick in the inbox. The
 * file is rewritten whole on each call, while items go through ActionItemStore.TryAdd, so an id
 * that is still open keeps its original item and creation time. If the file write fails or is
 * cancelled, no items are added.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Bootstrap.Core.ActionItems;

/// <summary>
/// Saves the wizard's picks to <c>{data}/selected-integrations.json</c> and puts an
/// <c>install_integration</c> item for each into the inbox; IntegrationInstaller completes it
/// (by the catalog_id in its producer_ref) once that integration is installed.
/// </summary>
public static class SelectedIntegrationsWriter
{
    public const string FileName = "selected-integrations.json";

    public static async Task WriteAsync(IReadOnlyList<SelectedIntegration> selected, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(selected);
        var dataDir = OpenClawService.GetNorvaNoDataDirectory();
        Directory.CreateDirectory(dataDir);
        var file = new SelectedIntegrationsFile
        {
            SelectedAt = DateTimeOffset.UtcNow.ToString("O"),
            Integrations = selected,
        };
        await File.WriteAllTextAsync(
            Path.Combine(dataDir, FileName),
            JsonSerializer.Serialize(file, SelectedIntegrationsJsonContext.Default.SelectedIntegrationsFile),
            ct).ConfigureAwait(false);

        foreach (var integration in selected)
        {
            // The document is disposed at the end of each iteration, so its root element is cloned
            // below to outlive it.
            using var producerRef = JsonDocument.Parse(new JsonObject { ["catalog_id"] = integration.CatalogId }.ToJsonString());
            // The id is built from the catalog id, e.g. catalog id mail gives install-mail;
            // TryAdd's false result for a duplicate is ignored.
            ActionItemStore.TryAdd(new ActionItem
            {
                Id = $"install-{integration.CatalogId}",
                Kind = "install_integration",
                Title = $"Set up {integration.DisplayName}",
                BodyMd = $"You picked {integration.DisplayName} during setup. Add its credentials to finish installing it.",
                Priority = ActionItemPriority.Normal,
                CreatedAt = DateTimeOffset.UtcNow.ToString("O"),
                Producer = "install_integration",
                ProducerRef = producerRef.RootElement.Clone(),
                Dismissible = true,
                Actions =
                [
                    new ActionItemAction { Id = "install", Label = "Install", Kind = "install_integration", Target = integration.CatalogId, Primary = true },
                ],
            });
        }
    }
}
