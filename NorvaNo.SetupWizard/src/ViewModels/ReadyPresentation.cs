/*
 * Holds the Ready page's display values as an immutable record, along with a shared Incomplete
 * fallback. The glyph and accessibility name are computed on each read from TerminalState,
 * VerdictText and SupportingExplanation.
 */
using NorvaNo.SetupWizard.Presentation;

namespace NorvaNo.SetupWizard.ViewModels;

/// <summary>
/// Immutable display contract for the Ready page. It intentionally accepts
/// outcome facts and never exposes runner, registry, process, or staged-file
/// primitives to XAML.
/// </summary>
public sealed record ReadyPresentation(
    bool AllRequiredOutcomesSuccessful,
    NativeUiState TerminalState,
    string ConfiguredAgentsDisplay,
    string VerdictText,
    string SupportingExplanation,
    IReadOnlyList<ReadyReceiptRowPresentation> ReceiptRows)
{
    /// <summary>
    /// One shared instance, created once. It has Attention state, generic agent wording and an
    /// empty receipt list.
    /// </summary>
    public static ReadyPresentation Incomplete { get; } = new(
        AllRequiredOutcomesSuccessful: false,
        TerminalState: NativeUiState.Attention,
        ConfiguredAgentsDisplay: "your selected agents",
        VerdictText: "NorvaNo is not fully ready yet.",
        SupportingExplanation: "One or more required setup outcomes are incomplete or still need attention.",
        ReceiptRows: []);

    public string VerdictGlyph => GlyphFor(TerminalState);

    /// <summary>
    /// Joins the two texts with a single space, so the screen reader reads the verdict and then its
    /// explanation.
    /// </summary>
    public string VerdictAccessibilityName => $"{VerdictText} {SupportingExplanation}";

    /// <summary>
    /// Complete and Success share the check mark. Any other value, including unnamed enum values,
    /// maps to "-".
    /// </summary>
    internal static string GlyphFor(NativeUiState state) => state switch
    {
        NativeUiState.Complete or NativeUiState.Success => "✓",
        NativeUiState.Attention => "!",
        NativeUiState.Error => "✗",
        NativeUiState.Info => "i",
        NativeUiState.Current => "•",
        _ => "-",
    };
}
