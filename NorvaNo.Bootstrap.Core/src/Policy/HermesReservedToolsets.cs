using System.Collections.Generic;

namespace NorvaNo.Bootstrap.Core.Policy
{
    /// <summary>
    /// Hermes reserved toolset constants.
    /// </summary>
    public static class HermesReservedToolsets
    {
        /// <summary>
        /// Ordered list of toolsets that must be disabled.
        /// </summary>
        public static readonly IReadOnlyList<string> DisabledToolsets = new[]
        {
            "file",
            "web",
            "browser",
            "cronjob",
            "computer_use",
            "terminal",
            "code_execution",
        };

        /// <summary>
        /// Reserved core toolsets that must be present.
        /// </summary>
        public static readonly IReadOnlySet<string> RequiredCore = new HashSet<string>(
            System.StringComparer.Ordinal)
        {
            "file",
            "web",
            "browser",
            "terminal",
            "code_execution",
        };

        /// <summary>
        /// Scalar child keys whose presence or absence triggers guardrail
        /// injection/validation. Each entry is identified by its parent
        /// section key and child key — never by depth in a tree.
        /// </summary>
        public readonly record struct GuardrailScalar(string TopLevelKey, string ChildKey);

        /// <summary>
        /// Each entry is matched by its section key and child key, so "write_approval" under
        /// "skills" and under "memory" are separate guardrails.
        /// </summary>
        public static readonly IReadOnlyList<GuardrailScalar> GuardrailScalars = new[]
        {
            new GuardrailScalar("security", "redact_secrets"),
            new GuardrailScalar("skills", "write_approval"),
            new GuardrailScalar("memory", "write_approval"),
        };
    }
}
