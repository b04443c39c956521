/*
 * Builds the access-mode step of the setup window in code: two radio buttons choose between
 * local-only and server access, a card shown only in server mode collects sign-in details and a
 * port and explains the consequences, and a warning row reports save errors. The controls hold no
 * wizard data of their own; each one is bound by property path to whatever data context the
 * returned tree inherits. BuildAccessModeStep composes the layout and calls the small factory
 * helpers below, each of which returns one styled control. Appearance comes from the lz- style
 * classes and from brushes looked up as resources.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace NorvaNo.SetupWizard.Views
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Returns a detached control tree with no DataContext set, so its bindings resolve only
        /// after it is placed under a data context that exposes IsLocalMode, IsServerMode, the
        /// sign-in fields, PublicPortText, ElevationNotice and SaveError.
        /// </summary>
        private static Control BuildAccessModeStep()
        {
            var root = new StackPanel
            {
                Spacing = 14,
                MaxWidth = 720,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            var intro = new TextBlock
            {
                Text = "Choose how you'll reach the NorvaNo dashboard. You can change this later from Settings.",
                TextWrapping = TextWrapping.Wrap
            };
            intro.Classes.Add("lz-body");
            root.Children.Add(intro);

            var modeCard = new Border { Padding = new Thickness(14, 11, 14, 11) };
            modeCard.Classes.Add("lz-card-contained");
            var modeList = new StackPanel { Spacing = 6 };
            // Both options share the "AccessMode" group, so checking one unchecks the other. Each
            // option writes its own boolean flag rather than a single shared enum.
            modeList.Children.Add(CreateAccessModeOption(
                "IsLocalMode",
                "This computer only",
                "The dashboard is reachable only on this machine. Recommended default."));
            modeList.Children.Add(CreateAccessModeOption(
                "IsServerMode",
                "Server: allow remote access",
                "Also reach the dashboard from other devices over HTTPS, protected by a username and password."));
            modeCard.Child = modeList;
            root.Children.Add(modeCard);

            var serverCard = new Border { Padding = new Thickness(16) };
            serverCard.Classes.Add("lz-card-contained");
            // Hiding the card does not remove or unbind its fields. Values typed in server mode
            // stay in the view model when the user switches back to local.
            serverCard.Bind(Visual.IsVisibleProperty, new Binding("IsServerMode"));

            var serverPanel = new StackPanel { Spacing = 10 };

            var accountTitle = new TextBlock { Text = "Remote sign-in account" };
            accountTitle.Classes.Add("lz-section-title");
            serverPanel.Children.Add(accountTitle);

            serverPanel.Children.Add(CreateEvidenceTextBox(
                "Username", "Username or email", "Remote sign-in username or email", false));
            serverPanel.Children.Add(CreateEvidenceTextBox(
                "Password", "Password (at least 12 characters)", "Remote sign-in password", true));
            serverPanel.Children.Add(CreateEvidenceTextBox(
                "ConfirmPassword", "Confirm password", "Confirm remote sign-in password", true));

            serverPanel.Children.Add(CreateLabel("Public HTTPS port"));
            // No placeholder is given because the label added just above already captions the box.
            // The automation name still identifies it for assistive tools.
            var portBox = CreateEvidenceTextBox("PublicPortText", null, "Public HTTPS port", false);
            portBox.MaxWidth = 160;
            portBox.HorizontalAlignment = HorizontalAlignment.Left;
            serverPanel.Children.Add(portBox);

            serverPanel.Children.Add(CreateLabel("What Server mode means:"));

            // The first column is a fixed 18 pixels for bullet markers and the rest holds the
            // text. There are exactly four Auto rows, matching the AddOutcome calls for rows 0 to
            // 3, so a fifth outcome needs another row definition.
            var outcomes = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("18,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
                RowSpacing = 4
            };
            AddOutcome(outcomes, 0,
                "Remote access is HTTPS with a self-signed certificate that remote browsers must trust. You can download the certificate from the dashboard after setup.");
            AddOutcome(outcomes, 1,
                "You can enable two-factor authentication at your first dashboard sign-in.");
            AddOutcome(outcomes, 2,
                "Your admin key is the recovery key for this account, and it works only at this machine - never remotely.");
            // The fourth outcome starts with no text; its text comes from ElevationNotice,
            // which differs by operating system.
            var lastOutcome = AddOutcome(outcomes, 3, null);
            lastOutcome.Bind(TextBlock.TextProperty, new Binding("ElevationNotice"));
            serverPanel.Children.Add(outcomes);

            serverCard.Child = serverPanel;
            root.Children.Add(serverCard);

            var warning = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            // The warning row appears only when SaveError is non-null and non-empty, so
            // clearing the error to either null or "" hides it.
            warning.Bind(Visual.IsVisibleProperty, new Binding("SaveError")
            {
                Converter = StringConverters.IsNotNullOrEmpty
            });

            var warningIcon = new TextBlock
            {
                Text = "⚠",
                FontWeight = FontWeight.Bold
            };
            // GetResourceObservable keeps following the resource, so the icon colour updates if
            // the theme's brush changes.
            warningIcon.Bind(TextBlock.ForegroundProperty, warningIcon.GetResourceObservable("Brush.WarningText"));
            warning.Children.Add(warningIcon);

            var warningText = new TextBlock { TextWrapping = TextWrapping.Wrap };
            // The text and the row's visibility come from the same SaveError value, so the row is
            // never shown with empty text.
            warningText.Bind(TextBlock.TextProperty, new Binding("SaveError"));
            warningText.Bind(TextBlock.ForegroundProperty, warningText.GetResourceObservable("Brush.WarningText"));
            warning.Children.Add(warningText);

            root.Children.Add(warning);

            return root;
        }

        /// <summary>
        /// Creates one mode choice whose content is a bold title above wrapped supporting text.
        /// isCheckedPath names the boolean view-model property the button is bound to.
        /// </summary>
        private static RadioButton CreateAccessModeOption(string isCheckedPath, string title, string description)
        {
            var option = new RadioButton
            {
                GroupName = "AccessMode",
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            // TwoWay so that checking a radio button writes back to its view-model flag; with the
            // default mode the selection would never reach IsLocalMode or IsServerMode.
            option.Bind(ToggleButton.IsCheckedProperty, new Binding(isCheckedPath) { Mode = BindingMode.TwoWay });
            // The content is a composite panel rather than a string, so the title is set
            // explicitly as the accessible name.
            AutomationProperties.SetName(option, title);

            var content = new StackPanel { Spacing = 2 };

            var heading = new TextBlock
            {
                Text = title,
                FontWeight = FontWeight.DemiBold
            };
            heading.Bind(TextBlock.ForegroundProperty, heading.GetResourceObservable("Brush.TextPrimary"));
            content.Children.Add(heading);

            var detail = new TextBlock
            {
                Text = description,
                TextWrapping = TextWrapping.Wrap
            };
            detail.Classes.Add("lz-supporting");
            content.Children.Add(detail);

            option.Content = content;
            return option;
        }

        /// <summary>
        /// Creates a text box bound to textPath. isPassword masks the input, and a null placeholder
        /// leaves the control's default placeholder untouched.
        /// </summary>
        private static TextBox CreateEvidenceTextBox(string textPath, string? placeholder, string automationName, bool isPassword)
        {
            var textBox = new TextBox();
            textBox.Classes.Add("lz-evidence");
            // TextBox.Text binds two-way by default in Avalonia, so typed text reaches the view
            // model without an explicit mode.
            textBox.Bind(TextBox.TextProperty, new Binding(textPath));
            if (isPassword)
            {
                textBox.PasswordChar = '●';
            }
            if (placeholder != null)
            {
                textBox.PlaceholderText = placeholder;
            }
            AutomationProperties.SetName(textBox, automationName);
            return textBox;
        }

        /// <summary>
        /// The 5-pixel top margin separates a label from the control above it, and the label sits
        /// directly above the field it names.
        /// </summary>
        private static TextBlock CreateLabel(string text)
        {
            var label = new TextBlock
            {
                Text = text,
                Margin = new Thickness(0, 5, 0, 0)
            };
            label.Classes.Add("lz-label");
            return label;
        }

        /// <summary>
        /// Adds a bullet marker in column 0 and a wrapping description in column 1 of the given
        /// row. The description is returned so the caller can bind its text.
        /// </summary>
        private static TextBlock AddOutcome(Grid grid, int row, string? text)
        {
            var marker = new TextBlock { Text = "•" };
            marker.Classes.Add("lz-outcome-marker");
            Grid.SetRow(marker, row);
            grid.Children.Add(marker);

            var description = new TextBlock { TextWrapping = TextWrapping.Wrap };
            description.Classes.Add("lz-supporting");
            // With null text, Text is left unset so a binding added later, such as
            // ElevationNotice, can supply it.
            if (text != null)
            {
                description.Text = text;
            }
            Grid.SetRow(description, row);
            Grid.SetColumn(description, 1);
            grid.Children.Add(description);

            return description;
        }
    }
}
