using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace NorvaNo.Bootstrap.Core.LocalModels;

/// <summary>
/// The bundled Ollama model matrix: the registry of locally runnable models and their hardware
/// requirements, embedded as a resource with the bootstrapper.
/// </summary>
public static class OllamaModelMatrix
{
    private const string ResourceName = "NorvaNo.Bootstrap.Core.Resources.ollama-model-matrix.json";

    private static readonly object SyncLock = new();
    private static IReadOnlyList<OllamaModelMatrixEntry>? s_entries;

    /// <summary>
    /// Returns the bundled matrix embedded with the bootstrapper. Loaded once and returned ordered by
    /// tier ascending, then smallest download within a tier.
    /// </summary>
    public static IReadOnlyList<OllamaModelMatrixEntry> Load()
    {
        // Fast path with no lock: s_entries is only ever assigned a fully built list, so a
        // non-null read is always complete and never changes afterwards.
        var cached = s_entries;
        if (cached is not null)
        {
            return cached;
        }

        lock (SyncLock)
        {
            // Check again under the lock, because another thread may have finished loading between
            // the first check and getting the lock. Without this the resource would be parsed
            // twice.
            cached = s_entries;
            if (cached is not null)
            {
                return cached;
            }

            using var stream = typeof(OllamaModelMatrix).Assembly.GetManifestResourceStream(ResourceName)
                ?? throw new InvalidOperationException($"Embedded resource '{ResourceName}' not found.");
            var file = JsonSerializer.Deserialize(stream, OllamaModelMatrixJsonContext.Default.OllamaModelMatrixFile)
                ?? throw new InvalidOperationException($"Embedded resource '{ResourceName}' is empty.");

            // Sort before publishing so every caller sees the same order: tier ascending, then
            // smaller download first.
            cached = file.Models.OrderBy(m => m.Tier).ThenBy(m => m.ApproxDownloadBytes).ToList();
            // Assign only after the list is fully built, so a thread on the fast path never sees a
            // partial list.
            s_entries = cached;
            return cached;
        }
    }
}
