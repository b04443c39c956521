/*
 * Builds, in code, the row control for one integration item in the setup wizard. The row is a
 * CheckBox whose content is a three-column grid holding a monogram, a title with a summary, and a
 * category badge. Every value comes from a path binding with no explicit source, so the row shows
 * whatever item is its inherited DataContext. Colours come from theme resource lookups rather than
 * fixed brushes.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using NorvaNo.SetupWizard.Presentation;

namespace NorvaNo.SetupWizard.Views
{
    public sealed partial class MainWindow : Window
    {
        private partial class StepContentBuilders
        {
            /// <summary>
            /// Returns the CheckBox as the root. Its bindings only resolve once a DataContext, such
            /// as the item it is templated for, reaches it.
            /// </summary>
            public static object BuildIntegrationRow(IServiceProvider serviceProvider)
            {
                var row = new CheckBox();
                row.Classes.Add("lz-integration-row");
                row.Bind(NativeUiStateClasses.StateProperty, CreateBinding(serviceProvider, "SelectionState"));
                // TwoWay means toggling the box writes the new value back to the item's
                // IsSelected, instead of only displaying it.
                row.Bind(ToggleButton.IsCheckedProperty, CreateBinding(serviceProvider, "IsSelected", BindingMode.TwoWay));
                row.HorizontalAlignment = HorizontalAlignment.Stretch;
                row.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                row.Cursor = new Cursor(StandardCursorType.Hand);
                // The visible content is a composite grid, so assistive technology gets the name
                // from DisplayName and the state from SelectionStatus.
                row.Bind(AutomationProperties.NameProperty, CreateBinding(serviceProvider, "DisplayName"));
                row.Bind(AutomationProperties.ItemStatusProperty, CreateBinding(serviceProvider, "SelectionStatus"));

                var layout = new Grid();
                row.Content = layout;
                // Auto, Star, Auto: the monogram and the badge keep their natural widths, and the
                // text column takes what remains. A long summary therefore wraps instead of
                // pushing the badge off the row.
                layout.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                };
                layout.VerticalAlignment = VerticalAlignment.Center;

                var monogram = new Border();
                layout.Children.Add(monogram);
                Grid.SetColumn(monogram, 0);
                monogram.Classes.Add("lz-monogram");
                // The right margin of 12 separates the monogram from the text column, mirroring
                // the badge's left margin of 12.
                monogram.Margin = new Thickness(0, 0, 12, 0);
                monogram.VerticalAlignment = VerticalAlignment.Center;

                var monogramText = new TextBlock();
                monogram.Child = monogramText;
                monogramText.Bind(TextBlock.TextProperty, CreateBinding(serviceProvider, "Monogram"));
                monogramText.Classes.Add("lz-monogram-text");

                var texts = new StackPanel();
                layout.Children.Add(texts);
                Grid.SetColumn(texts, 1);
                texts.Spacing = 2;
                texts.VerticalAlignment = VerticalAlignment.Center;

                var title = new TextBlock();
                texts.Children.Add(title);
                title.Bind(TextBlock.TextProperty, CreateBinding(serviceProvider, "DisplayName"));
                // A dynamic resource binding, so the title brush follows changes to the
                // Brush.TextPrimary resource, for example on a theme switch.
                title.Bind(TextBlock.ForegroundProperty, CreateResourceBinding(serviceProvider, "Brush.TextPrimary"));
                title.FontWeight = FontWeight.DemiBold;
                title.FontSize = 13;

                var summary = new TextBlock();
                texts.Children.Add(summary);
                summary.Bind(TextBlock.TextProperty, CreateBinding(serviceProvider, "Summary"));
                summary.Bind(TextBlock.ForegroundProperty, CreateResourceBinding(serviceProvider, "Brush.TextSupporting"));
                summary.FontSize = 12;
                // Wrapping only works because column 1 is star-sized and so gives the text a
                // bounded width.
                summary.TextWrapping = TextWrapping.Wrap;

                var badge = new Border();
                layout.Children.Add(badge);
                Grid.SetColumn(badge, 2);
                badge.Bind(Border.BackgroundProperty, CreateResourceBinding(serviceProvider, "Brush.BorderSubtle"));
                badge.CornerRadius = new CornerRadius(10, 10, 10, 10);
                badge.Padding = new Thickness(8, 2, 8, 2);
                badge.Margin = new Thickness(12, 0, 0, 0);
                badge.VerticalAlignment = VerticalAlignment.Center;
                // The badge is hidden when Category is null or an empty string, so no empty pill
                // is drawn and the Auto column has nothing visible to size for.
                badge.Bind(Visual.IsVisibleProperty, CreateBinding(serviceProvider, "Category", BindingMode.Default, StringConverters.IsNotNullOrEmpty));

                var badgeText = new TextBlock();
                badge.Child = badgeText;
                badgeText.Bind(TextBlock.TextProperty, CreateBinding(serviceProvider, "Category"));
                badgeText.Classes.Add("lz-metadata");

                return row;
            }

            /// <summary>
            /// Binding over a single property path of the item, so the row updates when the item
            /// raises change events.
            /// </summary>
            private static BindingBase CreateBinding(IServiceProvider serviceProvider, string path, BindingMode mode = BindingMode.Default, IValueConverter? converter = null)
            {
                // Each call creates a new Binding, so every row control gets its own instance.
                // Default mode leaves the direction to the target property's own default.
                return new Binding(path)
                {
                    Mode = mode,
                    Converter = converter
                };
            }

            private static BindingBase CreateResourceBinding(IServiceProvider serviceProvider, string resourceKey)
            {
                // Wraps the key in a dynamic resource lookup, which resolves from the target
                // control's place in the tree and updates when that resource changes.
                return new DynamicResourceExtension(resourceKey);
            }
        }
    }
}
