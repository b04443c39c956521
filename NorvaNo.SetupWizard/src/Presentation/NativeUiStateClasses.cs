using Avalonia;
using Avalonia.Controls;

namespace NorvaNo.SetupWizard.Presentation;

/// <summary>
/// Maps NativeUiState to Avalonia style classes on controls so styles can
/// target pills, badges, and step indicators by state.
///
/// Class prefix: "lz-state-" — e.g., lz-state-error, lz-state-success.
/// </summary>
public static class NativeUiStateClasses
{
    private const string Prefix = "lz-state-";

    private static readonly string[] AllStateClasses =
    [
        "lz-state-neutral", "lz-state-current", "lz-state-complete",
        "lz-state-success", "lz-state-attention", "lz-state-error", "lz-state-info", "lz-state-future",
    ];

    /// <summary>
    /// The default Neutral raises no change, so a control never set gets no class, not
    /// "lz-state-neutral".
    /// </summary>
    public static readonly AttachedProperty<NativeUiState> StateProperty =
        AvaloniaProperty.RegisterAttached<Control, NativeUiState>(
            "State", typeof(NativeUiStateClasses), defaultValue: NativeUiState.Neutral);

    static NativeUiStateClasses()
    {
        // One handler on the property covers every control that uses it, so each control carries
        // at most one state class.
        StateProperty.Changed.AddClassHandler<Control>((control, args) =>
        {
            // Remove all state classes first
            foreach (var cls in AllStateClasses)
                control.Classes.Remove(cls);

            var newState = args.GetNewValue<NativeUiState>();
            // The class is the enum name in lower case, e.g. Error becomes "lz-state-error"; a new
            // enum member also needs adding to AllStateClasses or its class will not be cleared on
            // the next change.
            control.Classes.Add(Prefix + newState.ToString().ToLowerInvariant());
        });
    }

    public static NativeUiState GetState(Control control) =>
        control.GetValue(StateProperty);

    public static void SetState(Control control, NativeUiState value)
    {
        control.SetValue(StateProperty, value);
    }
}
