/*
 * Builds the welcome step's view in code as a left-aligned column, at most 650 wide, holding a
 * thesis line, a "Setup will:" list of outcome rows, two summary lines and a duration note. Every
 * text except the label comes from a path binding with no source, so it resolves against the
 * DataContext the returned control inherits, and nothing here holds state. BuildWelcomeContent
 * builds the page, and BuildOutcomeRow runs once for each item the list's template renders.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using NorvaNo.SetupWizard.Presentation;

namespace NorvaNo.SetupWizard.Views;

public sealed partial class MainWindow : Window
{
    private static Control BuildWelcomeContent()
    {
        var root = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            MaxWidth = 650.0,
            Margin = new Thickness(0.0, 20.0, 0.0, 28.0),
            Spacing = 18.0
        };

        var thesis = new TextBlock { TextWrapping = TextWrapping.Wrap };
        thesis.Classes.Add("lz-welcome-thesis");
        thesis.Bind(TextBlock.TextProperty, new Binding("Thesis"));
        root.Children.Add(thesis);

        var outcomesPanel = new StackPanel { Spacing = 10.0 };
        root.Children.Add(outcomesPanel);

        var outcomesLabel = new TextBlock { Text = "Setup will:" };
        outcomesLabel.Classes.Add("lz-label");
        outcomesPanel.Children.Add(outcomesLabel);

        // The template ignores the item: each row reads its fields through bindings against the
        // DataContext the ItemsControl assigns, so items need State, Marker and Text
        // properties.
        var outcomes = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildOutcomeRow())
        };
        // The rows follow SetupOutcomes through this binding, so replacing that property replaces
        // the rows, and an empty or null source leaves only the label.
        outcomes.Bind(ItemsControl.ItemsSourceProperty, new Binding("SetupOutcomes"));
        outcomesPanel.Children.Add(outcomes);

        // The top margin of 4 adds to the root's spacing of 18, so the summaries sit 22 below the
        // outcome list.
        var summaryPanel = new StackPanel
        {
            Spacing = 6.0,
            Margin = new Thickness(0.0, 4.0, 0.0, 0.0)
        };
        root.Children.Add(summaryPanel);

        var locationSummary = new TextBlock { TextWrapping = TextWrapping.Wrap };
        locationSummary.Classes.Add("lz-body");
        locationSummary.Bind(TextBlock.TextProperty, new Binding("CloudAccountStatement"));
        summaryPanel.Children.Add(locationSummary);

        var spaceSummary = new TextBlock { TextWrapping = TextWrapping.Wrap };
        spaceSummary.Classes.Add("lz-body");
        spaceSummary.Bind(TextBlock.TextProperty, new Binding("SecretStorageStatement"));
        summaryPanel.Children.Add(spaceSummary);

        // This goes into root rather than summaryPanel, so it sits 18 below the summaries instead
        // of 6.
        var supporting = new TextBlock { TextWrapping = TextWrapping.Wrap };
        supporting.Classes.Add("lz-supporting");
        supporting.Bind(TextBlock.TextProperty, new Binding("DurationEstimate"));
        root.Children.Add(supporting);

        return root;
    }

    private static Control BuildOutcomeRow()
    {
        // "20,*" gives the marker a fixed 20-unit column and the description the rest, so wrapped
        // text stays indented past the marker.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("20,*"),
            Margin = new Thickness(0.0, 3.0, 0.0, 3.0)
        };

        var marker = new TextBlock();
        Grid.SetColumn(marker, 0);
        marker.Classes.Add("lz-outcome-marker");
        // The item's State and its Marker text are both bound here, so each row's marker follows
        // its own item.
        marker.Bind(NativeUiStateClasses.StateProperty, new Binding("State"));
        marker.Bind(TextBlock.TextProperty, new Binding("Marker"));
        row.Children.Add(marker);

        var description = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(description, 1);
        description.Classes.Add("lz-body");
        description.Bind(TextBlock.TextProperty, new Binding("Text"));
        row.Children.Add(description);

        return row;
    }
}
