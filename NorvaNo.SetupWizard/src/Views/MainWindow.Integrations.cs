/*
 * Builds the integration-selection step of the setup wizard as a control tree in code, with every
 * dynamic part bound by property name to whatever DataContext the returned control inherits. The
 * sections stack in order: an intro, a loading indicator, an error panel, the selectable list with
 * a running count, and an empty-state card. Which sections show is decided entirely by bindings to
 * IsLoading, LoadError and ShowEmptyState, so the view model drives state changes without this
 * code being called again.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using NorvaNo.SetupWizard.Services;
using NorvaNo.SetupWizard.ViewModels;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.Input;

namespace NorvaNo.SetupWizard.Views;

/// <summary>
/// Code-behind for MainWindow - keeps Avalonia logic here.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Static and sets no DataContext itself; the string binding paths below resolve only at
    /// runtime, so renaming a view-model property breaks the binding silently rather than failing
    /// to compile.
    /// </summary>
    private static Control BuildIntegrationSelectionStep()
    {
        var root = new StackPanel { Spacing = 12 };

        var intro = new TextBlock
        {
            Text = "Pick the ones you want to connect to. You can add more later from the dashboard.",
            TextWrapping = TextWrapping.Wrap
        };
        intro.Classes.Add("lz-body");
        root.Children.Add(intro);

        // Loading state
        var loadingPanel = new StackPanel
        {
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 20, 0, 0)
        };
        // Shown while IsLoading is true; the list panel further down binds to the negated value,
        // so the two alternate.
        loadingPanel.Bind(Visual.IsVisibleProperty, new Binding("IsLoading"));
        loadingPanel.Children.Add(new ProgressBar { IsIndeterminate = true, MinWidth = 200 });
        var loadingText = new TextBlock
        {
            Text = "Loading catalog…",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        loadingText.Classes.Add("lz-supporting");
        loadingPanel.Children.Add(loadingText);
        root.Children.Add(loadingPanel);

        // Error state
        var errorPanel = new StackPanel { Spacing = 6 };
        // Bound only to LoadError and not to IsLoading, so this panel shows whenever a non-empty
        // message is set, even during loading.
        errorPanel.Bind(Visual.IsVisibleProperty, new Binding("LoadError")
        {
            Converter = StringConverters.IsNotNullOrEmpty
        });

        var errorRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var warningIcon = new TextBlock { Text = "⚠", FontWeight = FontWeight.Bold };
        // The brush is looked up by resource key from the tree the icon sits in and follows later
        // changes to that resource, such as a theme switch.
        warningIcon.Bind(TextBlock.ForegroundProperty, warningIcon.GetResourceObservable("Brush.WarningText"));
        errorRow.Children.Add(warningIcon);

        var errorText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        errorText.Bind(TextBlock.TextProperty, new Binding("LoadError"));
        errorText.Bind(TextBlock.ForegroundProperty, errorText.GetResourceObservable("Brush.WarningText"));
        errorRow.Children.Add(errorText);
        errorPanel.Children.Add(errorRow);

        var errorHint = new TextBlock
        {
            Text = "You can add integrations from the dashboard after setup.",
            TextWrapping = TextWrapping.Wrap
        };
        errorHint.Classes.Add("lz-supporting");
        errorPanel.Children.Add(errorHint);
        root.Children.Add(errorPanel);

        // Selection list
        var listPanel = new StackPanel { Spacing = 4 };
        // The leading "!" negates the boolean, hiding the whole list section, count included,
        // while loading.
        listPanel.Bind(Visual.IsVisibleProperty, new Binding("!IsLoading"));

        var scrollViewer = new ScrollViewer
        {
            MaxHeight = 320,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        // The scroll list and the error panel use opposite converters on LoadError, so
        // exactly one of them shows after loading; both a null and an empty string count as no
        // error.
        scrollViewer.Bind(Visual.IsVisibleProperty, new Binding("LoadError")
        {
            Converter = StringConverters.IsNullOrEmpty
        });

        // The lambda ignores its item and scope arguments; each IntegrationSelectionItem gets a
        // fresh control from BuildIntegrationItem, whose bindings then see that item as their
        // DataContext.
        var itemsControl = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<IntegrationSelectionItem>((item, scope) => BuildIntegrationItem())
        };
        itemsControl.Bind(ItemsControl.ItemsSourceProperty, new Binding("Integrations"));
        scrollViewer.Content = itemsControl;
        listPanel.Children.Add(scrollViewer);

        var selectedCount = new TextBlock { Margin = new Thickness(0, 8, 0, 0) };
        // With SelectedCount at 3 the text reads "3 selected".
        selectedCount.Bind(TextBlock.TextProperty, new Binding("SelectedCount")
        {
            StringFormat = "{0} selected"
        });
        selectedCount.Classes.Add("lz-supporting");
        // Hidden together with the scroll list whenever an error message is present, so a count is
        // never shown beside the error.
        selectedCount.Bind(Visual.IsVisibleProperty, new Binding("LoadError")
        {
            Converter = StringConverters.IsNullOrEmpty
        });
        listPanel.Children.Add(selectedCount);
        root.Children.Add(listPanel);

        // Empty state
        var emptyCard = new Border { Padding = new Thickness(14) };
        emptyCard.Classes.Add("lz-card-contained");
        // Visibility depends only on ShowEmptyState, so whether this card can appear beside the
        // loading or error state rests on how the view model sets it.
        emptyCard.Bind(Visual.IsVisibleProperty, new Binding("ShowEmptyState"));
        var emptyText = new TextBlock
        {
            Text = "No integrations are available right now. You can add them from Home after setup.",
            TextWrapping = TextWrapping.Wrap
        };
        emptyText.Classes.Add("lz-supporting");
        emptyCard.Child = emptyText;
        root.Children.Add(emptyCard);

        // Returned unattached, so its bindings take effect once the caller places it under a
        // control that carries the view model.
        return root;
    }
}
