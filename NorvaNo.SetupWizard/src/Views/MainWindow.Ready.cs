using Avalonia.Threading;
using NorvaNo.SetupWizard.Presentation;
using NorvaNo.SetupWizard.ViewModels;
using System;
using RuntimeAvaloniaXaml = Avalonia.Markup.Xaml.AvaloniaXamlLoader;
using global::Avalonia;
using global::Avalonia.Automation;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Controls.Templates;
using global::Avalonia.Data;
using global::Avalonia.Data.Converters;
using global::Avalonia.Input;
using global::Avalonia.Layout;
using global::Avalonia.Markup.Xaml;
using global::Avalonia.Media;

namespace NorvaNo.SetupWizard.Views
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the final page in code. Every dynamic value comes from bindings on the inherited
        /// DataContext, so the panel holds no state and stays empty until that context supplies the
        /// properties.
        /// </summary>
        private StackPanel BuildReadyPanel()
        {
            var panel = new StackPanel
            {
                Spacing = 18,
                MaxWidth = 760,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            // Outcome header: step marker beside the verdict and description.
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("44,*"),
                ColumnSpacing = 14
            };
            // The accessible name follows the verdict, and the polite live setting lets screen
            // readers announce an outcome change without interrupting speech already in progress.
            header.Bind(AutomationProperties.NameProperty, new Binding("VerdictAccessibilityName"));
            AutomationProperties.SetLiveSetting(header, AutomationLiveSetting.Polite);
            panel.Children.Add(header);

            var marker = new Border();
            header.Children.Add(marker);
            Grid.SetColumn(marker, 0);
            marker.Classes.Add("lz-terminal-marker");
            // The marker, its glyph and the verdict all bind the same TerminalState, so
            // their state styling changes together. Binding only some of them would leave the
            // header showing mixed states.
            marker.Bind(NativeUiStateClasses.StateProperty, new Binding("TerminalState"));

            var markerGlyph = new TextBlock();
            marker.Child = markerGlyph;
            markerGlyph.Classes.Add("lz-terminal-marker-glyph");
            markerGlyph.Bind(NativeUiStateClasses.StateProperty, new Binding("TerminalState"));
            markerGlyph.Bind(TextBlock.TextProperty, new Binding("VerdictGlyph"));
            markerGlyph.HorizontalAlignment = HorizontalAlignment.Center;
            markerGlyph.VerticalAlignment = VerticalAlignment.Center;

            var headerText = new StackPanel();
            header.Children.Add(headerText);
            Grid.SetColumn(headerText, 1);
            headerText.Spacing = 5;

            var verdict = new TextBlock();
            headerText.Children.Add(verdict);
            verdict.Classes.Add("lz-ready-verdict");
            verdict.Bind(NativeUiStateClasses.StateProperty, new Binding("TerminalState"));
            verdict.Bind(TextBlock.TextProperty, new Binding("VerdictText"));
            verdict.TextWrapping = TextWrapping.Wrap;

            var description = new TextBlock();
            headerText.Children.Add(description);
            description.Classes.Add("lz-body");
            description.Bind(TextBlock.TextProperty, new Binding("SupportingExplanation"));
            description.TextWrapping = TextWrapping.Wrap;

            // Summary list.
            var receipt = new Border();
            panel.Children.Add(receipt);
            receipt.Classes.Add("lz-ready-receipt");
            receipt.Padding = new Thickness(16, 12, 16, 12);

            var bulletRows = new ItemsControl();
            receipt.Child = bulletRows;
            bulletRows.Bind(ItemsControl.ItemsSourceProperty, new Binding("ReceiptRows"));
            // The template ignores its item and the namescope. Each row from BuildReceiptRow has to
            // get its content from the item passed in as DataContext, because nothing is handed
            // over here.
            bulletRows.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildReceiptRow());

            // Advanced details.
            var expander = new Expander();
            panel.Children.Add(expander);
            expander.Classes.Add("lz-ready-disclosure");
            expander.Header = "Advanced details";
            // The binding is two-way so that opening or closing the expander by hand writes back
            // to ShowAdvancedDetails, and the view model can also open it.
            expander.Bind(Expander.IsExpandedProperty, new Binding("ShowAdvancedDetails") { Mode = BindingMode.TwoWay });
            // The name comes from the view model and not from the fixed "Advanced details" header,
            // so assistive tools can hear text that differs from what is shown.
            expander.Bind(AutomationProperties.NameProperty, new Binding("AdvancedDetailsToggleLabel"));

            var details = new Grid();
            expander.Content = details;
            // The fixed 132-wide first column lines up the three labels. The values wrap inside
            // the remaining width instead of pushing the grid wider, because long paths are
            // expected.
            details.ColumnDefinitions = new ColumnDefinitions("132,*");
            // One Auto row for each label and value pair. Rows 0 to 2 below must match this count,
            // or the extra rows will stack on top of each other.
            details.RowDefinitions = new RowDefinitions("Auto,Auto,Auto");
            details.ColumnSpacing = 12;
            details.RowSpacing = 8;
            details.Margin = new Thickness(8, 10, 8, 4);

            var dataDirectoryLabel = new TextBlock();
            details.Children.Add(dataDirectoryLabel);
            Grid.SetRow(dataDirectoryLabel, 0);
            Grid.SetColumn(dataDirectoryLabel, 0);
            dataDirectoryLabel.Classes.Add("lz-label");
            dataDirectoryLabel.Text = "Data directory";

            var dataDirectoryValue = new TextBlock();
            details.Children.Add(dataDirectoryValue);
            Grid.SetRow(dataDirectoryValue, 0);
            Grid.SetColumn(dataDirectoryValue, 1);
            dataDirectoryValue.Classes.Add("lz-evidence");
            dataDirectoryValue.Classes.Add("lz-ready-evidence");
            dataDirectoryValue.Bind(TextBlock.TextProperty, new Binding("DataDirectory"));
            dataDirectoryValue.TextWrapping = TextWrapping.Wrap;

            var installLocationLabel = new TextBlock();
            details.Children.Add(installLocationLabel);
            Grid.SetRow(installLocationLabel, 1);
            Grid.SetColumn(installLocationLabel, 0);
            installLocationLabel.Classes.Add("lz-label");
            installLocationLabel.Text = "Install location";

            var installLocationValue = new TextBlock();
            details.Children.Add(installLocationValue);
            Grid.SetRow(installLocationValue, 1);
            Grid.SetColumn(installLocationValue, 1);
            installLocationValue.Classes.Add("lz-evidence");
            installLocationValue.Classes.Add("lz-ready-evidence");
            installLocationValue.Bind(TextBlock.TextProperty, new Binding("InstallDirectory"));
            installLocationValue.TextWrapping = TextWrapping.Wrap;

            var gatewayLabel = new TextBlock();
            details.Children.Add(gatewayLabel);
            Grid.SetRow(gatewayLabel, 2);
            Grid.SetColumn(gatewayLabel, 0);
            gatewayLabel.Classes.Add("lz-label");
            gatewayLabel.Text = "Gateway URL";

            var gatewayValue = new TextBlock();
            details.Children.Add(gatewayValue);
            Grid.SetRow(gatewayValue, 2);
            Grid.SetColumn(gatewayValue, 1);
            gatewayValue.Classes.Add("lz-evidence");
            gatewayValue.Classes.Add("lz-ready-evidence");
            gatewayValue.Bind(TextBlock.TextProperty, new Binding("GatewayUrl"));
            gatewayValue.TextWrapping = TextWrapping.Wrap;

            var readyNote = new TextBlock();
            panel.Children.Add(readyNote);
            readyNote.Classes.Add("lz-supporting");
            readyNote.Bind(TextBlock.TextProperty, new Binding("LaunchExplanation"));
            readyNote.TextWrapping = TextWrapping.Wrap;

            // Optional GNOME tray offer.
            var trayCard = new Border();
            panel.Children.Add(trayCard);
            trayCard.Classes.Add("lz-card");
            trayCard.Margin = new Thickness(0, 16, 0, 0);
            trayCard.Padding = new Thickness(16, 16, 16, 16);
            // The whole card, including its buttons and progress bar, is present only while
            // ShowTrayExtensionOffer is true. Hiding the card also hides its busy indicator.
            trayCard.Bind(Visual.IsVisibleProperty, new Binding("ShowTrayExtensionOffer"));

            var trayPanel = new StackPanel();
            trayCard.Child = trayPanel;
            trayPanel.Spacing = 10;

            var trayTitle = new TextBlock();
            trayPanel.Children.Add(trayTitle);
            trayTitle.Text = "Optional: enable a system-tray icon on GNOME";
            trayTitle.Classes.Add("lz-section-title");

            var trayBody = new TextBlock();
            trayPanel.Children.Add(trayBody);
            trayBody.TextWrapping = TextWrapping.Wrap;
            trayBody.Classes.Add("lz-body");
            trayBody.Text = "Your GNOME session has no system-tray support, so NorvaNo runs from its dashboard window. Installing the AppIndicator extension adds a tray icon. Your desktop will prompt for your password - NorvaNo never sees it. On Wayland the icon appears after you log out and back in.";

            var trayButtons = new StackPanel();
            trayPanel.Children.Add(trayButtons);
            trayButtons.Orientation = Orientation.Horizontal;
            trayButtons.Spacing = 10;

            var installButton = new Button();
            trayButtons.Children.Add(installButton);
            installButton.Classes.Add("lz-primary");
            installButton.Content = "Install & enable";
            installButton.Bind(Button.CommandProperty, new Binding("InstallTrayExtensionCommand"));
            // Both buttons are disabled while IsInstallingTrayExtension is true, so a second tray setup or a skip
            // cannot start while one is still running. The "!" negates the bound value.
            installButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsInstallingTrayExtension"));
            installButton.Padding = new Thickness(14, 8, 14, 8);
            installButton.CornerRadius = new CornerRadius(8, 8, 8, 8);

            var skipButton = new Button();
            trayButtons.Children.Add(skipButton);
            skipButton.Classes.Add("lz-secondary");
            skipButton.Content = "Skip";
            skipButton.Bind(Button.CommandProperty, new Binding("SkipTrayExtensionCommand"));
            skipButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsInstallingTrayExtension"));
            skipButton.Padding = new Thickness(14, 8, 14, 8);
            skipButton.CornerRadius = new CornerRadius(8, 8, 8, 8);

            var progressBar = new ProgressBar();
            trayPanel.Children.Add(progressBar);
            progressBar.IsIndeterminate = true;
            progressBar.Height = 3;
            // The indeterminate bar shows only while IsInstallingTrayExtension is true and sits inside the tray card,
            // so busy work is only visible while that card is shown.
            progressBar.Bind(Visual.IsVisibleProperty, new Binding("IsInstallingTrayExtension"));

            // Status line.
            var status = new TextBlock();
            panel.Children.Add(status);
            status.Margin = new Thickness(0, 10, 0, 0);
            status.TextWrapping = TextWrapping.Wrap;
            status.FontSize = 13;
            // The brush comes from a resource observable instead of a one-time lookup, so the
            // colour follows theme changes.
            status.Bind(TextBlock.ForegroundProperty, status.GetResourceObservable("Brush.TextSupporting"));
            status.Bind(TextBlock.TextProperty, new Binding("TrayOfferStatus"));
            // The line collapses when TrayOfferStatus is null or empty, so it takes up no space and
            // leaves no gap while there is nothing to report.
            status.Bind(Visual.IsVisibleProperty, new Binding("TrayOfferStatus") { Converter = StringConverters.IsNotNullOrEmpty });

            var moveToTrash = new CheckBox();
            panel.Children.Add(moveToTrash);
            moveToTrash.Margin = new Thickness(0, 16, 0, 0);
            moveToTrash.Bind(ToggleButton.IsCheckedProperty, new Binding("TrashInstallerAfterExit"));
            // The checkbox appears only when CanOfferTrashInstaller is true. Its checked value can still be set
            // while it is hidden.
            moveToTrash.Bind(Visual.IsVisibleProperty, new Binding("CanOfferTrashInstaller"));
            moveToTrash.Content = "Move the installer to the Trash when finished";
            // Like the status line, the foreground follows the theme resource live instead of
            // being fixed when the panel is built.
            moveToTrash.Bind(TemplatedControl.ForegroundProperty, moveToTrash.GetResourceObservable("Brush.TextPrimary"));
            moveToTrash.FontSize = 13;

            return panel;
        }
    }
}
