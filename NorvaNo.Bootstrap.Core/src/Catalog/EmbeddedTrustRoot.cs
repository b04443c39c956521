using System;
using System.IO;
using System.Reflection;

namespace NorvaNo.Bootstrap.Core.Catalog
{
    /// <summary>
    /// Reads the compile-time Ed25519 trust root from the Bootstrap.Core
    /// assembly's embedded resource.
    /// </summary>
    public static class EmbeddedTrustRoot
    {
        private const string ResourceName = "NorvaNo.Bootstrap.Core.Resources.catalog.trust-root.pub";

        private static readonly object s_lock = new();
        private static MinisignPublicKey? s_cached;

        /// <summary>
        /// Loads the embedded public key. Cached after first read; subsequent calls
        /// return the same parsed value.
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// The embedded resource is missing.
        /// </exception>
        /// <exception cref="FormatException">
        /// The embedded resource failed to parse as a Minisign public key.
        /// </exception>
        public static MinisignPublicKey LoadPublicKey()
        {
            // Fast path without the lock; once set, s_cached is only replaced by SetForTests, so a
            // racing reader sees either the old or the new parsed key.
            if (s_cached is not null)
            {
                return s_cached;
            }
            lock (s_lock)
            {
                // Re-check inside the lock: another thread may have finished ReadFromAssembly
                // while this one waited, and reading twice would hand out two different instances.
                if (s_cached is not null)
                {
                    return s_cached;
                }
                // A missing resource or parse failure throws here and leaves s_cached null, so
                // every later call retries the read and throws again.
                s_cached = ReadFromAssembly();
                return s_cached;
            }
        }

        private static MinisignPublicKey ReadFromAssembly()
        {
            Assembly assembly = typeof(EmbeddedTrustRoot).Assembly;
            using Stream stream = assembly.GetManifestResourceStream(ResourceName)
                ?? throw new InvalidOperationException($"Embedded resource '{ResourceName}' is missing from Bootstrap.Core.");
            using var reader = new StreamReader(stream);
            return MinisignPublicKeyParser.Parse(reader.ReadToEnd());
        }

        /// <summary>Test seam: lets unit tests substitute a known trust root without rebuilding the embedded resource.</summary>
        internal static void SetForTests(MinisignPublicKey key)
        {
            // Under the same lock as the lazy load, so a concurrent first read cannot overwrite
            // the substituted key afterwards.
            lock (s_lock) { s_cached = key; }
        }
    }
}
