using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace NorvaNo.SetupWizard.Views;

/// <summary>
/// The Setup Wizard's only window. Two columns over the launcher's
/// MainWindow palette; the step rail is a real ListBox and the content
/// column holds the active screen, swapped by public SwapContent /
/// ClearContent calls that MainWindowViewModel drives.
/// </summary>
public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        KeyboardNavigationInternal.TryEscape(StepRail);
        this.Opened += OnOpened;
    }

    /// <summary>
    /// Suppress the platform min-width snap-back for the wizard window - the
    /// same window-boundary override the launcher's MainWindow uses.
    /// </summary>
    private void OnOpened(object? sender, EventArgs e)
    {
        bool wasResizing = CanResize;
        // Math.Max keeps the width at least one pixel above the minimum even when WidthBump is
        // zero or negative; with a minimum of 900 and a bump of 0 the width becomes 901.
        Width = Math.Max(WayfindingLayout.MainWindowMinWidth + 1,
            WayfindingLayout.MainWindowMinWidth + WayfindingLayout.SetupWizard.WidthBump);
        // Toggling CanResize off and back restores the value it had before, so the toggle never
        // changes whether the user may resize.
        CanResize = false;
        CanResize = wasResizing;
    }

    /// <summary>
    /// The content column's current screen, or null when cleared.
    /// </summary>
    public Control? CurrentContent => ContentHost.Content as Control;

    /// <summary>
    /// Monotonic count of content-column swaps. A swap to a different screen
    /// of the same type keeps CurrentContent reference-equal, but the swap
    /// still moves window content.
    /// </summary>
    public long ContentSwapCount { get; private set; }

    public void SwapContent(Control screen)
    {
        ContentHost.Content = screen;
        // Counts every call, including a swap to the screen already shown.
        ContentSwapCount++;
    }

    public void ClearContent()
    {
        ContentHost.Content = null;
        // Counts even when the column was already empty, so two clears in a row add two.
        ContentSwapCount++;
    }

    /// <summary>
    /// A summary row: the primary text fills the first column, the
    /// supporting text sits in an auto-sized column beside it.
    /// </summary>
    private static Control BuildSummaryRow()
    {
        // The Auto column sizes to the detail text and the Star column takes what remains, so a
        // long title is the one that gets squeezed.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
            },
        };

        var title = new TextBlock { FontSize = 13 };
        Grid.SetColumn(title, 0);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // The resource observable re-applies the brush whenever Brush.TextPrimary changes.
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("Brush.TextPrimary"));
        row.Children.Add(title);

        var detail = new TextBlock { Margin = new Thickness(12, 0, 0, 0) };
        Grid.SetColumn(detail, 1);
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Classes.Add("lz-supporting");
        row.Children.Add(detail);

        return row;
    }
}
