/*
 * Builds one receipt row in code as a three-column grid of glyph, label and value text blocks,
 * each filled by bindings resolved against the row's data context, so one builder serves every
 * receipt item.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using NorvaNo.SetupWizard.Presentation;
using NorvaNo.SetupWizard.ViewModels;

namespace NorvaNo.SetupWizard.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>One receipt row: status glyph, label and wrapped value.</summary>
    private static Control BuildReceiptRow()
    {
        // The glyph and label columns are fixed at 24 and 124 pixels; the star column takes the
        // remaining width.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("24,124,*"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 5, 0, 5),
        };
        // Screen readers get the row's name and status from the item's properties.
        row.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));
        row.Bind(AutomationProperties.ItemStatusProperty, new Binding("AutomationStatus"));

        var glyph = new TextBlock();
        row.Children.Add(glyph);
        Grid.SetColumn(glyph, 0);
        glyph.Classes.Add("lz-status-glyph");
        glyph.Bind(NativeUiStateClasses.StateProperty, new Binding("State"));
        glyph.Bind(TextBlock.TextProperty, new Binding("Glyph"));

        var label = new TextBlock();
        row.Children.Add(label);
        Grid.SetColumn(label, 1);
        label.Classes.Add("lz-receipt-label");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));

        var value = new TextBlock();
        row.Children.Add(value);
        Grid.SetColumn(value, 2);
        value.Classes.Add("lz-receipt-value");
        // The lz-evidence class is on only while IsEvidence is true.
        value.BindClass("lz-evidence", new Binding("IsEvidence"), null!);
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        // Wrapping applies because the star column caps the value's width.
        value.TextWrapping = TextWrapping.Wrap;

        return row;
    }
}
