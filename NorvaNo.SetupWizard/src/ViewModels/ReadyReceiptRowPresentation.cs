using NorvaNo.SetupWizard.Presentation;

namespace NorvaNo.SetupWizard.ViewModels;

/// <summary>
/// One row of the Ready receipt (BuildReceiptRow): a label, its value and the outcome state.
/// </summary>
public sealed record ReadyReceiptRowPresentation(
    string Label,
    string Value,
    NativeUiState State,
    bool IsEvidence)
{
    public string Glyph => ReadyPresentation.GlyphFor(State);

    public string AutomationName => $"{Label}: {Value}";

    public string AutomationStatus => State.ToString();
}
