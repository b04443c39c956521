/*
 * Builds, in code, the control tree for one agent's card. The card stacks a header, a grid of
 * installer and release evidence, and a warning-styled recovery panel. Every text, visibility flag
 * and state value is a ReflectionBinding resolved by property name against the item's data context
 * at runtime, so a renamed view-model property fails silently rather than at compile time. The
 * action buttons are the exception: they reach the hosting ItemsControl's data context for their
 * commands, and they pass the item itself as the parameter. Text colours come from resource
 * lookups rather than fixed brushes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using NorvaNo.SetupWizard.Presentation;

namespace NorvaNo.SetupWizard.Views;

/// <summary>
/// Minimal Avalonia v12+ window hosting the rendered setup wizard composition.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds the card shown for one agent. Its bindings resolve against the item's data context,
    /// and its commands resolve against the data context of the hosting items control.
    /// </summary>
    internal static Control BuildAgentCard()
    {
        // The outer border carries the card styling through the "lz-card-contained" class; only
        // padding and margin are set here.
        var card = new Border
        {
            Padding = new Thickness(12),
            Margin = new Thickness(0, 2, 0, 4),
        };
        card.Classes.Add("lz-card-contained");

        var content = new StackPanel { Spacing = 7 };
        card.Child = content;

        // Child order sets the vertical order on the card: header first, then evidence, then the
        // recovery panel.
        content.Children.Add(CreateHeader());
        content.Children.Add(CreateEvidenceGrid());
        content.Children.Add(CreateRecoveryPanel());

        return card;
    }

    private static StackPanel CreateHeader()
    {
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };

        // The glyph's fixed width of 18 plus the header spacing of 8 gives the 26-pixel indent
        // that the evidence grid uses to line up under the display name.
        var statusGlyph = CreateStatusGlyph("StatusState", "StatusIcon");
        statusGlyph.Width = 18;
        header.Children.Add(statusGlyph);

        var displayName = new TextBlock { FontWeight = FontWeight.DemiBold };
        displayName.Bind(TextBlock.TextProperty, new ReflectionBinding("DisplayName"));
        BindForeground(displayName, "Brush.TextPrimary");
        header.Children.Add(displayName);

        var stateLabel = new TextBlock();
        stateLabel.Bind(TextBlock.TextProperty, new ReflectionBinding("StateLabel"));
        BindForeground(stateLabel, "Brush.TextSupporting");
        header.Children.Add(stateLabel);

        return header;
    }

    private static Grid CreateEvidenceGrid()
    {
        // A left margin of 26 equals the glyph width 18 plus spacing 8, so the evidence columns
        // start where the display name starts.
        var grid = new Grid
        {
            Margin = new Thickness(26, 1, 0, 1),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowSpacing = 5,
            ColumnSpacing = 18,
            Focusable = false,
        };
        // The whole grid gets one automation name from the view model, while its text parts are
        // marked non-focusable.
        grid.Bind(AutomationProperties.NameProperty, new ReflectionBinding("ReleaseEvidenceAccessibilityName"));

        grid.Children.Add(CreateEvidenceCell(
            0,
            0,
            CreateMetadataText("InstallerEvidencePrimaryLabel"),
            CreateEvidenceText("InstallerEvidencePrimaryDisplay")));

        // Secondary and target values wrap to at most two lines; the primary value has no wrapping
        // set and stays on one line.
        var secondaryDisplay = CreateEvidenceText("InstallerEvidenceSecondaryDisplay");
        secondaryDisplay.TextWrapping = TextWrapping.Wrap;
        secondaryDisplay.MaxLines = 2;
        grid.Children.Add(CreateEvidenceCell(
            0,
            1,
            CreateMetadataText("InstallerEvidenceSecondaryLabel"),
            secondaryDisplay));

        var targetDisplay = CreateEvidenceText("InstallerEvidenceTargetDisplay");
        targetDisplay.TextWrapping = TextWrapping.Wrap;
        targetDisplay.MaxLines = 2;
        grid.Children.Add(CreateEvidenceCell(
            1,
            0,
            CreateMetadataText("InstallerEvidenceTargetLabel"),
            targetDisplay));

        // Unlike the other cell labels, this label is fixed text and is not bound.
        var observedLabel = new TextBlock
        {
            Text = "Observed state",
            Focusable = false,
        };
        observedLabel.Classes.Add("lz-metadata");

        var observation = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
        };

        // This glyph reuses the status-glyph helper with release-observation paths, shrunk to size
        // 11 to sit inline with its label.
        var observationGlyph = CreateStatusGlyph("ReleaseObservationSemanticState", "ReleaseObservationIcon");
        observationGlyph.FontSize = 11;
        observationGlyph.Focusable = false;
        observation.Children.Add(observationGlyph);

        var observationLabel = CreateEvidenceText("ReleaseObservationLabel");
        observationLabel.TextWrapping = TextWrapping.Wrap;
        observation.Children.Add(observationLabel);

        grid.Children.Add(CreateEvidenceCell(1, 1, observedLabel, observation));

        // The detail sits in row 2 and spans both columns. It is hidden unless
        // HasReleaseObservationDetail is true, which collapses that Auto row.
        var observationDetail = CreateEvidenceText("ReleaseObservationDetail");
        observationDetail.TextWrapping = TextWrapping.Wrap;
        observationDetail.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasReleaseObservationDetail"));
        Grid.SetRow(observationDetail, 2);
        Grid.SetColumnSpan(observationDetail, 2);
        grid.Children.Add(observationDetail);

        return grid;
    }

    private static Border CreateRecoveryPanel()
    {
        var panel = new Border { Padding = new Thickness(12, 10) };
        panel.Classes.Add("lz-card-warning");
        // The whole panel shows only when NeedsAttention is true; each button inside is also gated
        // by its own flag.
        panel.Bind(Visual.IsVisibleProperty, new ReflectionBinding("NeedsAttention"));

        var content = new StackPanel { Spacing = 7 };
        panel.Child = content;

        var title = new TextBlock
        {
            FontWeight = FontWeight.DemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        title.Bind(TextBlock.TextProperty, new ReflectionBinding("RecoveryTitle"));
        title.Classes.Add("lz-body");
        content.Children.Add(title);

        var explanation = new TextBlock { TextWrapping = TextWrapping.Wrap };
        explanation.Bind(TextBlock.TextProperty, new ReflectionBinding("RecoveryExplanation"));
        explanation.Classes.Add("lz-supporting");
        content.Children.Add(explanation);

        var message = new TextBlock { TextWrapping = TextWrapping.Wrap };
        message.Bind(TextBlock.TextProperty, new ReflectionBinding("Message"));
        message.Classes.Add("lz-evidence");
        BindForeground(message, "Brush.TextSupporting");
        content.Children.Add(message);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        // Each command gets two buttons with opposite styles and visibility flags. When only
        // RepairRecommended is true, Repair shows as primary and Retry as secondary, and the
        // reverse holds for RetryRecommended. When both are true all four show, and when neither
        // is true none do.
        actions.Children.Add(CreateActionButton("lz-primary", "RepairActionLabel", "RepairAgentCommand", "RepairRecommended"));
        actions.Children.Add(CreateActionButton("lz-secondary", "RepairActionLabel", "RepairAgentCommand", "RetryRecommended"));
        actions.Children.Add(CreateActionButton("lz-primary", "RetryActionLabel", "RetryAgentCommand", "RetryRecommended"));
        actions.Children.Add(CreateActionButton("lz-secondary", "RetryActionLabel", "RetryAgentCommand", "RepairRecommended"));
        content.Children.Add(actions);

        return panel;
    }

    /// <summary>
    /// Stacks the label above the value and places the stack in the given grid row and column.
    /// </summary>
    private static StackPanel CreateEvidenceCell(int row, int column, Control label, Control value)
    {
        var cell = new StackPanel { Spacing = 1 };
        Grid.SetRow(cell, row);
        Grid.SetColumn(cell, column);
        cell.Children.Add(label);
        cell.Children.Add(value);
        return cell;
    }

    /// <summary>
    /// Binds the state path to NativeUiStateClasses.StateProperty and the icon path to the text,
    /// both on the same item.
    /// </summary>
    private static TextBlock CreateStatusGlyph(string statePath, string iconPath)
    {
        var glyph = new TextBlock();
        glyph.Classes.Add("lz-status-glyph");
        glyph.Bind(NativeUiStateClasses.StateProperty, new ReflectionBinding(statePath));
        glyph.Bind(TextBlock.TextProperty, new ReflectionBinding(iconPath));
        return glyph;
    }

    /// <summary>
    /// Metadata text takes its look only from the "lz-metadata" class and sets no foreground,
    /// unlike evidence text.
    /// </summary>
    private static TextBlock CreateMetadataText(string textPath)
    {
        var text = new TextBlock { Focusable = false };
        text.Classes.Add("lz-metadata");
        text.Bind(TextBlock.TextProperty, new ReflectionBinding(textPath));
        return text;
    }

    /// <summary>
    /// Evidence text adds the supporting-text brush on top of the "lz-evidence" class.
    /// </summary>
    private static TextBlock CreateEvidenceText(string textPath)
    {
        var text = new TextBlock { Focusable = false };
        text.Classes.Add("lz-evidence");
        text.Bind(TextBlock.TextProperty, new ReflectionBinding(textPath));
        BindForeground(text, "Brush.TextSupporting");
        return text;
    }

    private static Button CreateActionButton(string styleClass, string labelPath, string commandName, string visibilityPath)
    {
        var button = new Button { Padding = new Thickness(14, 5) };
        button.Classes.Add(styleClass);
        // The same label path feeds both the visible content and the automation name, so screen
        // readers hear the shown label.
        button.Bind(ContentControl.ContentProperty, new ReflectionBinding(labelPath));
        button.Bind(AutomationProperties.NameProperty, new ReflectionBinding(labelPath));
        // The command comes from the nearest ancestor ItemsControl's DataContext, not from the
        // item. A card hosted outside an ItemsControl gets no command.
        button.Bind(Button.CommandProperty, new ReflectionBinding("DataContext." + commandName) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) } });
        // A binding with no path yields the data context itself, so the command receives the agent
        // item this card displays.
        button.Bind(Button.CommandParameterProperty, new ReflectionBinding());
        button.Bind(Visual.IsVisibleProperty, new ReflectionBinding(visibilityPath));
        return button;
    }

    /// <summary>
    /// Binds the foreground to the resource key looked up from this text block, so the brush can
    /// change when that resource does.
    /// </summary>
    private static void BindForeground(TextBlock text, string resourceKey)
    {
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable(resourceKey));
    }
}
