/*
 * Keeps the inbox as one JSON file per item, named after the item's id, in an open folder, and
 * completes an item by moving its file to a completed folder. Every public method holds one static
 * lock, so within this process an add, a read and a completion never interleave. Both folder paths
 * are recomputed from the data directory on each use.
 */
using System.Text.Json;
using NorvaNo.Bootstrap.Core.Environment;

namespace NorvaNo.Bootstrap.Core.ActionItems;

/// <summary>
/// The inbox on disk: one JSON file an item under <c>{data}/action-items/open</c>; completing an
/// item moves its file to <c>{data}/action-items/completed</c>.
/// </summary>
public static class ActionItemStore
{
    private static readonly object s_lock = new();

    private static string OpenDirectory =>
        Path.Combine(OpenClawService.GetNorvaNoDataDirectory(), "action-items", "open");

    private static string CompletedDirectory =>
        Path.Combine(OpenClawService.GetNorvaNoDataDirectory(), "action-items", "completed");

    public static List<ActionItem> ReadAllOpen()
    {
        lock (s_lock)
        {
            var items = new List<ActionItem>();
            if (!Directory.Exists(OpenDirectory)) return items;
            // An ordinal sort by path gives a stable order by file name, so the same set of files
            // lists in the same order each time.
            foreach (var path in Directory.GetFiles(OpenDirectory, "*.json").OrderBy(p => p, StringComparer.Ordinal))
            {
                // A file with malformed JSON makes Deserialize throw, which ends the whole read.
                var item = JsonSerializer.Deserialize(File.ReadAllText(path), ActionItemJsonContext.Default.ActionItem);
                if (item != null) items.Add(item);
            }
            return items;
        }
    }

    /// <summary>Adds the item; false when an open item with that id already exists.</summary>
    public static bool TryAdd(ActionItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentException.ThrowIfNullOrWhiteSpace(item.Id);
        lock (s_lock)
        {
            var path = PathFor(OpenDirectory, item.Id);
            // An existing open file is not overwritten, so the first item stored for an id stays.
            if (File.Exists(path)) return false;
            Directory.CreateDirectory(OpenDirectory);
            File.WriteAllText(path, JsonSerializer.Serialize(item, ActionItemJsonContext.Default.ActionItem));
            return true;
        }
    }

    /// <summary>Completes the open item <paramref name="id"/> made by <paramref name="producer"/>.</summary>
    public static bool Complete(string id, string producer)
    {
        lock (s_lock)
        {
            var path = PathFor(OpenDirectory, id);
            if (!File.Exists(path)) return false;
            var item = JsonSerializer.Deserialize(File.ReadAllText(path), ActionItemJsonContext.Default.ActionItem);
            // Only the producer recorded in the item may complete it, and the names are compared
            // case-sensitively.
            if (item == null || !string.Equals(item.Producer, producer, StringComparison.Ordinal)) return false;
            Directory.CreateDirectory(CompletedDirectory);
            // Overwrite lets an id that was completed before be completed again, replacing the
            // older completed copy.
            File.Move(path, PathFor(CompletedDirectory, id), overwrite: true);
            return true;
        }
    }

    /// <summary>
    /// GetFileName drops any directory part of the id, so "a/b" maps to b.json inside the given
    /// folder.
    /// </summary>
    private static string PathFor(string directory, string id) => Path.Combine(directory, Path.GetFileName(id) + ".json");
}
