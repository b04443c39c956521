/*
 * Builds the agent-selection step of the setup wizard as an Avalonia control tree in code, not
 * XAML. It holds an intro line, a two-column grid of agent cards, a bordered checkbox for
 * installing both agents, and a summary. BuildSelectAgentStep calls CreateAgentCard once per
 * agent, and CreateAgentCard calls CreateRoleBadge for the Default and Secondary badges. Bindings
 * without an explicit Source resolve against whatever data context the returned tree inherits. The
 * card title, accessible name and description instead bind directly to the AgentChoice object
 * passed in.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorvaNo.SetupWizard.Presentation;
using NorvaNo.SetupWizard.ViewModels;

namespace NorvaNo.SetupWizard.Views;

public sealed partial class MainWindow : Window
{
    private partial class StepContentBuilders
    {
        /// <summary>
        /// Returns the root StackPanel typed as object. The 720 MaxWidth with Stretch alignment
        /// lets the step fill narrow windows but stop growing on wide ones.
        /// </summary>
        public static object BuildSelectAgentStep(IServiceProvider serviceProvider)
        {
            var root = new StackPanel
            {
                MaxWidth = 720d,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Spacing = 16d
            };

            var intro = new TextBlock
            {
                Text = "Choose one agent, or install both side by side. The selected agent is the default for NorvaNo chat.",
                TextWrapping = TextWrapping.Wrap
            };
            intro.Classes.Add("lz-body");
            root.Children.Add(intro);

            // The "*,*" columns split the width equally between the two cards. The first card sets
            // no column, so it stays in column 0.
            var cards = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                ColumnSpacing = 12d
            };
            root.Children.Add(cards);

            // Each card's Default and Secondary badges follow that agent's Show*DefaultBadge and
            // Show*SecondaryBadge, which light only while both agents are installed.
            var openClawCard = CreateAgentCard("OpenClawSelection", WizardAgentCatalog.AvailableAgents[0], "O", "ShowOpenClawDefaultBadge", "ShowOpenClawSecondaryBadge");
            // SelectAgentCommand receives this string as its argument when the card is clicked.
            openClawCard.CommandParameter = "openclaw";
            cards.Children.Add(openClawCard);

            // The statePath argument is a binding path prefix resolved against the card's data
            // context; the agent gives the title and description, and the monogram is shown as is.
            var hermesCard = CreateAgentCard("HermesSelection", WizardAgentCatalog.AvailableAgents[1], "H", "ShowHermesDefaultBadge", "ShowHermesSecondaryBadge");
            Grid.SetColumn(hermesCard, 1);
            // Unlike the first card's fixed "openclaw" parameter, this one follows the second agent's Id,
            // so the command argument changes whenever that value changes.
            hermesCard.Bind(Button.CommandParameterProperty, new Binding(nameof(AgentChoice.Id)) { Source = WizardAgentCatalog.AvailableAgents[1] });
            cards.Children.Add(hermesCard);

            // Horizontal padding of 14 matches the agent cards' inner padding, while the vertical
            // padding of 11 is tighter.
            var sideBySideCard = new Border
            {
                Padding = new Thickness(14d, 11d, 14d, 11d)
            };
            sideBySideCard.Classes.Add("lz-card-contained");
            root.Children.Add(sideBySideCard);

            var sideBySidePanel = new StackPanel { Spacing = 5d };
            sideBySideCard.Child = sideBySidePanel;

            var installBoth = new CheckBox
            {
                Content = "Install both agents side by side",
                FontWeight = FontWeight.DemiBold,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            // This is TwoWay so that ticking the box writes back to InstallBoth. The hint
            // and the governed-agents line below both read that property for their visibility.
            installBoth.Bind(ToggleButton.IsCheckedProperty, new Binding("InstallBoth") { Mode = BindingMode.TwoWay });
            // A DynamicResourceExtension rather than a static lookup, so the checkbox text follows
            // a theme change at runtime.
            installBoth.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Brush.TextPrimary"));
            AutomationProperties.SetName(installBoth, "Install both agents side by side");
            sideBySidePanel.Children.Add(installBoth);

            var defaultHint = new TextBlock
            {
                Text = "Choose which agent is the default for NorvaNo chat.",
                TextWrapping = TextWrapping.Wrap
            };
            defaultHint.Classes.Add("lz-supporting");
            // A default OneWay binding: the hint only reads InstallBoth, which must produce a bool
            // for IsVisible to accept it.
            defaultHint.Bind(Visual.IsVisibleProperty, new Binding("InstallBoth"));
            sideBySidePanel.Children.Add(defaultHint);

            var summary = new StackPanel { Spacing = 4d };
            root.Children.Add(summary);

            var defaultAgent = new TextBlock { FontWeight = FontWeight.DemiBold };
            // StringFormat wraps the bound value, so a SelectedAgentName of "X" displays as
            // "Default agent: X".
            defaultAgent.Bind(TextBlock.TextProperty, new Binding("SelectedAgentName") { StringFormat = "Default agent: {0}" });
            defaultAgent.Classes.Add("lz-body");
            summary.Children.Add(defaultAgent);

            var governedAgents = new TextBlock();
            // Shown only while InstallBoth is true, so the governed-agents list appears only for
            // side-by-side installs.
            governedAgents.Bind(TextBlock.TextProperty, new Binding("SelectedAgentsDisplay") { StringFormat = "Governed agents: {0}" });
            governedAgents.Classes.Add("lz-supporting");
            governedAgents.Bind(Visual.IsVisibleProperty, new Binding("InstallBoth"));
            summary.Children.Add(governedAgents);

            return root;
        }

        /// <summary>
        /// Every state-driven binding appends a fixed suffix to statePath: "State" drives styling,
        /// "Status" the accessible item status, and "Indicator" the glyph text. The
        /// defaultVisiblePath and secondaryVisiblePath values are full binding paths handed to
        /// CreateRoleBadge unchanged.
        /// </summary>
        private static Button CreateAgentCard(string statePath, AgentChoice agent, string monogram, string defaultVisiblePath, string secondaryVisiblePath)
        {
            var card = new Button
            {
                Padding = new Thickness(14d, 14d, 14d, 14d),
                Cursor = new Cursor(StandardCursorType.Hand),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            card.Classes.Add("lz-selectable");
            card.Classes.Add("agentCard");
            // The same State binding is set on the card here and on the indicator below, so styles
            // can react to the selection state on each element separately.
            card.Bind(NativeUiStateClasses.StateProperty, new Binding(statePath + "State"));
            // The command comes from the data context, while the caller supplies the
            // CommandParameter after the card is built.
            card.Bind(Button.CommandProperty, new Binding("SelectAgentCommand"));
            // The accessible name uses the same DisplayName as the visible title, so screen readers
            // announce the text shown on the card.
            card.Bind(AutomationProperties.NameProperty, new Binding(nameof(AgentChoice.DisplayName)) { Source = agent });
            card.Bind(AutomationProperties.ItemStatusProperty, new Binding(statePath + "Status"));

            // "42,*" gives the monogram a fixed 42-pixel column and the details the remaining
            // width.
            var content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("42,*"),
                ColumnSpacing = 12d
            };
            card.Content = content;

            var monogramBorder = new Border { VerticalAlignment = VerticalAlignment.Top };
            Grid.SetColumn(monogramBorder, 0);
            monogramBorder.Classes.Add("lz-monogram");
            var monogramText = new TextBlock { Text = monogram };
            monogramText.Classes.Add("lz-monogram-text");
            monogramBorder.Child = monogramText;
            content.Children.Add(monogramBorder);

            var details = new StackPanel { Spacing = 7d };
            Grid.SetColumn(details, 1);
            content.Children.Add(details);

            // "Auto,*,Auto" sizes the indicator and badge columns to their content and lets the
            // title fill the space between them.
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            details.Children.Add(header);

            var indicator = new TextBlock { Margin = new Thickness(0d, 0d, 7d, 0d) };
            Grid.SetColumn(indicator, 0);
            indicator.Bind(TextBlock.TextProperty, new Binding(statePath + "Indicator"));
            indicator.Classes.Add("lz-selection-indicator");
            indicator.Bind(NativeUiStateClasses.StateProperty, new Binding(statePath + "State"));
            header.Children.Add(indicator);

            var title = new TextBlock();
            Grid.SetColumn(title, 1);
            title.Bind(TextBlock.TextProperty, new Binding(nameof(AgentChoice.DisplayName)) { Source = agent });
            title.Classes.Add("lz-section-title");
            header.Children.Add(title);

            // Both badges are placed in header column 2, so which one shows depends on the two
            // bound visibility paths. Only the Default badge is marked as the current state.
            header.Children.Add(CreateRoleBadge("Default", defaultVisiblePath, true));
            header.Children.Add(CreateRoleBadge("Secondary", secondaryVisiblePath, false));

            var description = new TextBlock { TextWrapping = TextWrapping.Wrap };
            description.Bind(TextBlock.TextProperty, new Binding(nameof(AgentChoice.Description)) { Source = agent });
            description.Classes.Add("lz-supporting");
            details.Children.Add(description);

            return card;
        }

        /// <summary>
        /// Creates a badge with a text label. When isCurrent is true, the badge is tagged
        /// NativeUiState.Current so styles can set it apart; otherwise its state is left unset.
        /// Visibility follows the bound visiblePath.
        /// </summary>
        private static Border CreateRoleBadge(string text, string visiblePath, bool isCurrent)
        {
            var badge = new Border();
            Grid.SetColumn(badge, 2);
            badge.Classes.Add("lz-role-badge");
            if (isCurrent)
            {
                NativeUiStateClasses.SetState(badge, NativeUiState.Current);
            }
            // The bound path must produce a bool. The badge stays in the layout tree and is only
            // hidden or shown.
            badge.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));

            var badgeText = new TextBlock { Text = text };
            badgeText.Classes.Add("lz-role-badge-text");
            badge.Child = badgeText;

            return badge;
        }
    }
}
