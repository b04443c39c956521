/*
 * Lists eight named UI states; Neutral is first, so it is the default value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace NorvaNo.SetupWizard.Presentation;

public enum NativeUiState
{
    Neutral,
    Current,
    Complete,
    Success,
    Attention,
    Error,
    Info,
    Future
}
