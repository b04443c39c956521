/*
 * Reads a JSON list of program names embedded in the assembly, once and on first use, and exposes
 * two raw lists plus case-insensitive membership checks. Every public member goes through Load,
 * which uses double-checked locking around a shared cache. If the resource is missing or
 * deserializes to null, Load throws InvalidOperationException and caches nothing, so the next call
 * tries again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;

namespace NorvaNo.Bootstrap.Core.Policy
{
    /// <summary>
    /// Embedded exec-bin simulator catalog.
    /// Parsed once from <c>Resources/exec-bins.json</c> at first access.
    /// </summary>
    public static class ExecBinCatalog
    {
        private const string ResourceName = "NorvaNo.Bootstrap.Core.Resources.exec-bins.json";

        private static ExecBinsFile? s_file;
        private static HashSet<string>? s_safeBins;
        private static HashSet<string>? s_interpreterDanger;
        private static readonly object SyncLock = new();

        private static ExecBinsFile Load()
        {
            // Lock-free fast path. It treats a non-null s_file as fully loaded, which is why
            // s_file is assigned only after both sets.
            if (s_file is not null) return s_file;

            lock (SyncLock)
            {
                // Re-check under the lock, because another thread may have finished loading while
                // this one waited.
                if (s_file is not null) return s_file;

                using var stream = typeof(ExecBinCatalog).Assembly.GetManifestResourceStream(ResourceName)
                    ?? throw new InvalidOperationException($"Embedded resource '{ResourceName}' not found.");

                var parsed = JsonSerializer.Deserialize(stream, ExecBinsJsonContext.Default.ExecBinsFile)
                    ?? throw new InvalidOperationException($"Embedded resource '{ResourceName}' is empty.");

                // OrdinalIgnoreCase makes "Git" match "git", and duplicate JSON entries collapse
                // into one.
                s_safeBins = new HashSet<string>(parsed.SafeBins, StringComparer.OrdinalIgnoreCase);
                s_interpreterDanger = new HashSet<string>(parsed.InterpreterDanger, StringComparer.OrdinalIgnoreCase);
                s_file = parsed;
                return parsed;
            }
        }

        // ── Public API ───────────────────────────────────────────────

        public static IReadOnlyList<string> SafeBins => Load().SafeBins;
        public static IReadOnlyList<string> InterpreterDanger => Load().InterpreterDanger;

        /// <summary>
        /// Case-insensitive membership test against the embedded safe-bins list.
        /// </summary>
        public static bool IsSafeBin(string programBasename)
        {
            Load();
            // The null-forgiving operator holds because Load either sets both sets before
            // returning or throws.
            return s_safeBins!.Contains(programBasename);
        }

        /// <summary>
        /// Case-insensitive membership test against the embedded interpreter-danger list.
        /// </summary>
        public static bool IsInterpreterOrDanger(string programBasename)
        {
            Load();
            return s_interpreterDanger!.Contains(programBasename);
        }
    }
}
