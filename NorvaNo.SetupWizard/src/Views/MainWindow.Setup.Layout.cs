/*
 * Builds the setup wizard's overview step in code. It holds a card with the data directory box, a
 * fixed list of what is stored locally and a recovery status line, then a collapsible advanced
 * section. Paths, key, status and expander state come through string-named bindings on the
 * window's data context. BuildOverviewStep creates the step panel and calls BuildAdvancedOptions
 * last, so the advanced section sits below the card.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

using NorvaNo.SetupWizard.Presentation;

namespace NorvaNo.SetupWizard.Views;

public sealed partial class MainWindow
{
    /// <summary>
    /// Builds a new set of controls on each call. MaxWidth caps the step at 720 pixels, and Stretch
    /// lets it fill narrower widths.
    /// </summary>
    private StackPanel BuildOverviewStep()
    {
        StackPanel step = new StackPanel { Spacing = 14, MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Stretch };
        StackPanel panel = new StackPanel { Spacing = 10 };
        // The card is added before panel is filled. Children added to panel later still appear
        // inside the card because the border holds that same instance.
        step.Children.Add(new Border { Classes = { "lz-card-contained" }, Padding = new Thickness(16), Child = panel });
        panel.Children.Add(new TextBlock { Text = "Data directory", Classes = { "lz-section-title" } });
        TextBox dataDirectoryTextBox = new TextBox
        {
            Classes = { "lz-evidence" },
            [!TextBox.TextProperty] = new Binding("DataDirectoryPath"),
            PlaceholderText = "Data directory path",
        };
        // Gives the box an explicit accessible name because the placeholder text is no longer
        // shown once the box holds a path.
        AutomationProperties.SetName(dataDirectoryTextBox, "NorvaNo data directory");
        panel.Children.Add(dataDirectoryTextBox);
        panel.Children.Add(new TextBlock { Text = "Stored locally:", Classes = { "lz-label" } });
        // Lays the list out as an 18-pixel bullet column and a star column that takes the
        // remaining width, so wrapped descriptions stay aligned past the bullets. Each of the
        // three rows pairs a marker, left in the default column 0, with its text in column 1.
        var storedLocally = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("18, *"),
            RowDefinitions = new RowDefinitions("Auto, Auto, Auto"),
            RowSpacing = 4,
        };
        storedLocally.Children.Add(new TextBlock { [Grid.RowProperty] = 0, Classes = { "lz-outcome-marker" }, Text = "•" });
        storedLocally.Children.Add(new TextBlock { [Grid.RowProperty] = 0, [Grid.ColumnProperty] = 1, Classes = { "lz-supporting" }, Text = "Gateway database and append-only audit history" });
        storedLocally.Children.Add(new TextBlock { [Grid.RowProperty] = 1, Classes = { "lz-outcome-marker" }, Text = "•" });
        storedLocally.Children.Add(new TextBlock { [Grid.RowProperty] = 1, [Grid.ColumnProperty] = 1, Classes = { "lz-supporting" }, Text = "Encrypted SecretStore data" });
        storedLocally.Children.Add(new TextBlock { [Grid.RowProperty] = 2, Classes = { "lz-outcome-marker" }, Text = "•" });
        storedLocally.Children.Add(new TextBlock { [Grid.RowProperty] = 2, [Grid.ColumnProperty] = 1, Classes = { "lz-supporting" }, Text = "Setup decisions and local runtime state" });
        panel.Children.Add(storedLocally);
        var pathStatus = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Glyph and text bind the same RecoveryStatusState, so both carry the same state class and
        // stay styled alike. Status is shown as glyph plus words, not by one of them alone.
        pathStatus.Children.Add(new TextBlock
        {
            Classes = { "lz-status-glyph" },
            [!NativeUiStateClasses.StateProperty] = new Binding("RecoveryStatusState"),
            [!TextBlock.TextProperty] = new Binding("RecoveryStatusGlyph"),
        });
        pathStatus.Children.Add(new TextBlock
        {
            Classes = { "lz-status-text" },
            [!NativeUiStateClasses.StateProperty] = new Binding("RecoveryStatusState"),
            [!TextBlock.TextProperty] = new Binding("RecoveryStatusText"),
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(pathStatus);
        // Called after the card is added, so the expander is appended below the card in step.
        BuildAdvancedOptions(step);
        return step;
    }

    /// <summary>
    /// Appends one Expander to the end of parent's children and fills it with the install location,
    /// recovery key and rotate button.
    /// </summary>
    private void BuildAdvancedOptions(Panel parent)
    {
        // The TwoWay binding writes the user's expand or collapse back to ShowAdvanced, and
        // changes to ShowAdvanced open or close the expander. The accessible name is bound to
        // AdvancedToggleLabel rather than taken from the static header.
        var advanced = new Expander
        {
            Classes = { "lz-ready-disclosure" },
            Header = "Advanced options",
            [!Expander.IsExpandedProperty] = new Binding("ShowAdvanced") { Mode = BindingMode.TwoWay },
            [!AutomationProperties.NameProperty] = new Binding("AdvancedToggleLabel"),
        };
        parent.Children.Add(advanced);
        // The top margin of 10 separates the content from the expander header; the bottom margin
        // adds 2.
        var content = new StackPanel { Spacing = 9, Margin = new Thickness(0, 10, 0, 2) };
        // The panel is set as content before it is filled; later additions still show because the
        // expander holds this instance.
        advanced.Content = content;
        content.Children.Add(new TextBlock { Text = "Install location", Classes = { "lz-label" } });
        TextBox installLocationTextBox = new TextBox
        {
            Classes = { "lz-evidence" },
            [!TextBox.TextProperty] = new Binding("InstallDirectoryPath"),
            PlaceholderText = "Install directory path",
        };
        AutomationProperties.SetName(installLocationTextBox, "NorvaNo install location");
        content.Children.Add(installLocationTextBox);
        content.Children.Add(new TextBlock
        {
            Text = "Application files are installed here; operational data remains in the data directory above.",
            Classes = { "lz-supporting" },
            TextWrapping = TextWrapping.Wrap,
        });
        content.Children.Add(new TextBlock { Text = "Admin recovery key", Classes = { "lz-label" }, Margin = new Thickness(0, 5, 0, 0) });
        // Bound OneWay and read-only: the box only shows the key, and edits cannot flow back into
        // AdminKey. A new key comes only from RegenerateKeyCommand.
        TextBox recoveryKeyBox = new TextBox
        {
            Classes = { "lz-evidence" },
            [!TextBox.TextProperty] = new Binding("AdminKey") { Mode = BindingMode.OneWay },
            IsReadOnly = true,
        };
        AutomationProperties.SetName(recoveryKeyBox, "Admin recovery key");
        content.Children.Add(recoveryKeyBox);
        // The button's action and enabled state come from the bound RegenerateKeyCommand. The
        // read-only key box above shows a new AdminKey only through its OneWay binding.
        content.Children.Add(new Button
        {
            Classes = { "lz-secondary" },
            Content = "Rotate admin recovery key",
            [!Button.CommandProperty] = new Binding("RegenerateKeyCommand"),
            HorizontalAlignment = HorizontalAlignment.Left,
        });
        // Sits last in the expander, so this guidance appears directly under the key and the
        // rotate button.
        content.Children.Add(new TextBlock
        {
            Text = "Use this only to recover administrator access. Keep a copy in a trusted password manager; NorvaNo stores the active key encrypted in SecretStore.",
            Classes = { "lz-supporting" },
            TextWrapping = TextWrapping.Wrap,
        });
    }
}
