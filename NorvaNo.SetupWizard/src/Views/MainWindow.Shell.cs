/*
 * Builds in code the controls the wizard shell places: the phase rail, one view per step, the
 * deploy step, the model panel's data template and the local fast path step. Each control binds by
 * property name to the DataContext it is given, so names must match the view model's properties.
 * Bindings written with nameof fail to compile after a rename. The plain-string paths used by the
 * deploy step and the fast path error do not.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using NorvaNo.SetupWizard.Presentation;
using NorvaNo.SetupWizard.ViewModels;

namespace NorvaNo.SetupWizard.Views;

/// <summary>
/// The builders the shell (MainWindow.Layout.cs) calls: the phase rail and one view per step,
/// each taken from the piece that exists for that step.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>The four phases side by side, in equal columns.</summary>
    private static Panel BuildPhaseRailPanel() => new UniformGrid { Rows = 1, Columns = WizardShellProgress.TotalPhaseCount };

    /// <summary>
    /// One phase (the markup of MainWindow.axaml): its label over a marker with the passages
    /// that lead in and out of it.
    /// </summary>
    private static Control BuildPhaseItem()
    {
        // Not hit-testable or focusable: the item only displays state. Assistive tools read it
        // through the Name and ItemStatus bindings.
        var item = new Grid { IsHitTestVisible = false, Focusable = false, RowDefinitions = new RowDefinitions("Auto,Auto") };
        item.Bind(AutomationProperties.NameProperty, new Binding(nameof(WizardPhasePresentation.AccessibilityName)));
        item.Bind(AutomationProperties.ItemStatusProperty, new Binding(nameof(WizardPhasePresentation.AccessibilityState)));

        var label = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 7) };
        label.Classes.Add("lz-phase-label");
        // The label and the marker bind the same State, so both show the phase's state together.
        label.Bind(NativeUiStateClasses.StateProperty, new Binding(nameof(WizardPhasePresentation.State)));
        label.Bind(TextBlock.TextProperty, new Binding(nameof(WizardPhasePresentation.Label)));
        item.Children.Add(label);

        // Three columns: the incoming segment stretches left, the marker takes its own width in
        // the middle, and the outgoing segment stretches right. Inside equal-width phase columns,
        // neighbouring segments meet at the column edges.
        var rail = new Grid { Height = 14, VerticalAlignment = VerticalAlignment.Center, ColumnDefinitions = new ColumnDefinitions("*,Auto,*") };
        Grid.SetRow(rail, 1);
        item.Children.Add(rail);

        var incoming = new Border();
        incoming.Classes.Add("lz-passage-segment");
        incoming.Bind(NativeUiStateClasses.StateProperty, new Binding(nameof(WizardPhasePresentation.IncomingPassageState)));
        // When HasIncomingPassage is false the segment is hidden and its star column stays empty.
        // The outgoing segment follows the same rule with HasOutgoingPassage.
        incoming.Bind(IsVisibleProperty, new Binding(nameof(WizardPhasePresentation.HasIncomingPassage)));
        rail.Children.Add(incoming);

        var marker = new Border { HorizontalAlignment = HorizontalAlignment.Center };
        Grid.SetColumn(marker, 1);
        marker.Classes.Add("lz-passage-marker");
        marker.Bind(NativeUiStateClasses.StateProperty, new Binding(nameof(WizardPhasePresentation.State)));
        rail.Children.Add(marker);

        var outgoing = new Border();
        Grid.SetColumn(outgoing, 2);
        outgoing.Classes.Add("lz-passage-segment");
        outgoing.Bind(NativeUiStateClasses.StateProperty, new Binding(nameof(WizardPhasePresentation.OutgoingPassageState)));
        outgoing.Bind(IsVisibleProperty, new Binding(nameof(WizardPhasePresentation.HasOutgoingPassage)));
        rail.Children.Add(outgoing);

        return item;
    }

    private static Control BuildWelcomeStepView() => BuildWelcomeContent();

    /// <summary>
    /// Passes null! as the builder's argument and casts its result to Control; BuildIntegrationItem
    /// does the same.
    /// </summary>
    private static Control BuildSelectAgentStepView() => (Control)StepContentBuilders.BuildSelectAgentStep(null!);

    private Control BuildSetupStepView() => BuildOverviewStep();

    private static Control BuildAccessModeStepView() => BuildAccessModeStep();

    private static Control BuildSelectIntegrationsStepView() => BuildIntegrationSelectionStep();

    private static Control BuildIntegrationItem() => (Control)StepContentBuilders.BuildIntegrationRow(null!);

    /// <summary>The deploy status and one agent card (BuildAgentCard) per selected agent.</summary>
    private static Control BuildDeployServicesStepView()
    {
        var root = new StackPanel { Spacing = 12, MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Stretch };

        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        status.Classes.Add("lz-body");
        // These paths are plain strings resolved against the deploy step's view model at run time.
        status.Bind(TextBlock.TextProperty, new Binding("DeploymentStatus"));
        root.Children.Add(status);

        var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
        error.Bind(TextBlock.TextProperty, new Binding("DeploymentError"));
        // A resource observable follows changes to the Brush.ErrorText resource instead of reading
        // it once.
        error.Bind(TextBlock.ForegroundProperty, error.GetResourceObservable("Brush.ErrorText"));
        // The error line takes up space only when DeploymentError is neither null nor empty.
        error.Bind(IsVisibleProperty, new Binding("DeploymentError") { Converter = StringConverters.IsNotNullOrEmpty });
        root.Children.Add(error);

        var line = new TextBlock { TextWrapping = TextWrapping.Wrap };
        line.Classes.Add("lz-supporting");
        line.Bind(TextBlock.TextProperty, new Binding("CurrentInstallLine"));
        root.Children.Add(line);

        // The template ignores the item argument; each card's bindings resolve against its
        // AgentDeployStatus item, which becomes its DataContext.
        var agents = new ItemsControl { ItemTemplate = new FuncDataTemplate<AgentDeployStatus>((_, _) => BuildAgentCard()) };
        agents.Bind(ItemsControl.ItemsSourceProperty, new Binding("AgentStatuses"));
        root.Children.Add(agents);

        // The installers' output, behind the details toggle.
        var toggle = new Button { HorizontalAlignment = HorizontalAlignment.Left };
        toggle.Classes.Add("lz-quiet");
        toggle.Bind(ContentControl.ContentProperty, new Binding("DetailsToggleLabel"));
        // Both the button's label and its command come from the view model, which also drives
        // ShowDetails for the log below.
        toggle.Bind(Button.CommandProperty, new Binding("ToggleDetailsCommand"));
        root.Children.Add(toggle);
        // Selectable and monospace, so installer output keeps its columns and can be copied.
        var details = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("monospace"), FontSize = 12 };
        details.Bind(TextBlock.TextProperty, new Binding("DetailsLog"));
        details.Bind(IsVisibleProperty, new Binding("ShowDetails"));
        root.Children.Add(details);

        return root;
    }

    /// <summary>The model page (SetupPages/AgentModelConfigurationPage) over the model step.</summary>
    private static Control BuildModelStepView() => new SetupPages.AgentModelConfigurationPage();

    /// <summary>
    /// The body of one agent's (or the shared) model panel: provider, key, base URL, model list or
    /// model id, the custom provider's fields, and the panel's apply error.
    /// </summary>
    private static IDataTemplate BuildAgentModelPanelBody() =>
        new FuncDataTemplate<AgentModelPanelViewModel>((_, _) =>
        {
            // The template builds a fresh body for each panel. The static local helpers used here
            // are declared after the return.
            var body = new StackPanel { Spacing = 8, Margin = new Thickness(0, 8, 0, 4) };
            body.Children.Add(Text(nameof(AgentModelPanelViewModel.TabHeader), "lz-section-title"));

            body.Children.Add(Label("Provider"));
            var provider = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            provider.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(AgentModelPanelViewModel.AvailableProviders)));
            // TwoWay, so choosing a provider writes back to the panel's view model.
            provider.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(nameof(AgentModelPanelViewModel.SelectedProvider)) { Mode = BindingMode.TwoWay });
            AutomationProperties.SetName(provider, "Provider");
            body.Children.Add(provider);

            // The key label, the key field and the provider guide share ShowKeyField, so they
            // appear and disappear together.
            body.Children.Add(Shown(Label("API key"), nameof(AgentModelPanelViewModel.ShowKeyField)));
            body.Children.Add(Input(nameof(AgentModelPanelViewModel.ApiKey), "API key", nameof(AgentModelPanelViewModel.ShowKeyField), secret: true));
            body.Children.Add(Shown(Text(nameof(AgentModelPanelViewModel.SelectedProviderGuide), "lz-supporting"), nameof(AgentModelPanelViewModel.ShowKeyField)));
            body.Children.Add(Shown(Label("Base URL"), nameof(AgentModelPanelViewModel.ShowBaseUrlField)));
            body.Children.Add(Input(nameof(AgentModelPanelViewModel.AdvancedBaseUrl), "Base URL", nameof(AgentModelPanelViewModel.ShowBaseUrlField)));

            var loading = new ProgressBar { IsIndeterminate = true, Height = 3 };
            loading.Bind(IsVisibleProperty, new Binding(nameof(AgentModelPanelViewModel.IsLoadingModels)));
            body.Children.Add(loading);

            body.Children.Add(Shown(Label("Model"), nameof(AgentModelPanelViewModel.ShowModelDropdown)));
            var model = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            model.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(AgentModelPanelViewModel.AvailableModelNames)));
            // Bound by index, not by item, so the view model maps SelectedModelIndex into
            // AvailableModelNames.
            model.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding(nameof(AgentModelPanelViewModel.SelectedModelIndex)) { Mode = BindingMode.TwoWay });
            model.Bind(IsVisibleProperty, new Binding(nameof(AgentModelPanelViewModel.ShowModelDropdown)));
            AutomationProperties.SetName(model, "Model");
            body.Children.Add(model);
            // The manual model id appears under ShowManualModelEntry, a separate flag from the
            // dropdown's ShowModelDropdown.
            body.Children.Add(Shown(Label("Model id"), nameof(AgentModelPanelViewModel.ShowManualModelEntry)));
            body.Children.Add(Input(nameof(AgentModelPanelViewModel.ManualModelId), "Model id", nameof(AgentModelPanelViewModel.ShowManualModelEntry)));

            // Custom (advanced): the provider id, model id and key typed in.
            body.Children.Add(Input(nameof(AgentModelPanelViewModel.AdvancedProviderId), "Provider id", nameof(AgentModelPanelViewModel.AdvancedEnabled)));
            body.Children.Add(Input(nameof(AgentModelPanelViewModel.AdvancedModelId), "Model id", nameof(AgentModelPanelViewModel.AdvancedEnabled)));
            body.Children.Add(Input(nameof(AgentModelPanelViewModel.AdvancedKey), "API key", nameof(AgentModelPanelViewModel.AdvancedEnabled), secret: true));

            body.Children.Add(Text(nameof(AgentModelPanelViewModel.SummaryText), "lz-supporting"));
            var error = Text(nameof(AgentModelPanelViewModel.ApplyError), "lz-body");
            error.Bind(TextBlock.ForegroundProperty, error.GetResourceObservable("Brush.ErrorText"));
            // The error is shown only while ApplyError is non-empty; the converter turns the
            // string into the bool that IsVisible needs.
            body.Children.Add(Shown(error, nameof(AgentModelPanelViewModel.ApplyError), StringConverters.IsNotNullOrEmpty));
            return body;

            static TextBlock Label(string text)
            {
                var label = new TextBlock { Text = text };
                label.Classes.Add("lz-label");
                return label;
            }

            static TextBlock Text(string path, string cssClass)
            {
                var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
                text.Classes.Add(cssClass);
                text.Bind(TextBlock.TextProperty, new Binding(path));
                return text;
            }

            static TextBox Input(string path, string name, string visibleWhen, bool secret = false)
            {
                // A secret field masks each character with a bullet. default ('\0') sets no mask,
                // so the text stays readable.
                var input = new TextBox { PlaceholderText = name, PasswordChar = secret ? '\u2022' : default };
                input.Bind(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay });
                AutomationProperties.SetName(input, name);
                // Each input gets its visibility binding here, so callers always give a
                // visibleWhen path.
                return Shown(input, visibleWhen);
            }

            // Without a converter the bound path must be a bool, such as ShowKeyField. With a
            // converter, a string path such as ApplyError works.
            static T Shown<T>(T control, string path, IValueConverter? converter = null) where T : Control
            {
                control.Bind(IsVisibleProperty, new Binding(path) { Converter = converter });
                return control;
            }
        });

    /// <summary>The local fast path: finish it from Home after setup, or not now.</summary>
    private static Control BuildLocalFastPathStepView()
    {
        var root = new StackPanel { Spacing = 10, MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Stretch };
        var text = new TextBlock
        {
            Text = "The local fast path answers simple requests with a model on this computer. You can set it up from Home after setup, or decide now not to use it.",
            TextWrapping = TextWrapping.Wrap
        };
        text.Classes.Add("lz-body");
        root.Children.Add(text);

        // Both radio buttons share a group and bind TwoWay to complementary properties. Checking
        // one sets FinishFromHome, and the view model's notification for SkipFastPath updates the
        // other.
        var later = new RadioButton { GroupName = "fast-path", Content = "Finish from Home after setup" };
        later.Bind(ToggleButton.IsCheckedProperty, new Binding(nameof(LocalFastPathStepViewModel.FinishFromHome)) { Mode = BindingMode.TwoWay });
        root.Children.Add(later);
        var skip = new RadioButton { GroupName = "fast-path", Content = "Don't use a local fast path" };
        skip.Bind(ToggleButton.IsCheckedProperty, new Binding(nameof(LocalFastPathStepViewModel.SkipFastPath)) { Mode = BindingMode.TwoWay });
        root.Children.Add(skip);

        var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // The error line has no visibility binding, so it shows empty text while SaveError is
        // null.
        error.Bind(TextBlock.TextProperty, new Binding("SaveError"));
        error.Bind(TextBlock.ForegroundProperty, error.GetResourceObservable("Brush.ErrorText"));
        root.Children.Add(error);
        return root;
    }

    private Control BuildReadyStepView() => BuildReadyPanel();
}
