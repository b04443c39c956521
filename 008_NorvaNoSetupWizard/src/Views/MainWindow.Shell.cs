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
/// The builders the shell (MainWindow.2.axaml.cs) calls: the phase rail and one view per step,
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
        var item = new Grid { IsHitTestVisible = false, Focusable = false, RowDefinitions = new RowDefinitions("Auto,Auto") };
        item.Bind(AutomationProperties.NameProperty, new Binding(nameof(WizardPhasePresentation.AccessibilityName)));
        item.Bind(AutomationProperties.ItemStatusProperty, new Binding(nameof(WizardPhasePresentation.AccessibilityState)));

        var label = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 7) };
        label.Classes.Add("lz-phase-label");
        label.Bind(NativeUiStateClasses.StateProperty, new Binding(nameof(WizardPhasePresentation.State)));
        label.Bind(TextBlock.TextProperty, new Binding(nameof(WizardPhasePresentation.Label)));
        item.Children.Add(label);

        var rail = new Grid { Height = 14, VerticalAlignment = VerticalAlignment.Center, ColumnDefinitions = new ColumnDefinitions("*,Auto,*") };
        Grid.SetRow(rail, 1);
        item.Children.Add(rail);

        var incoming = new Border();
        incoming.Classes.Add("lz-passage-segment");
        incoming.Bind(NativeUiStateClasses.StateProperty, new Binding(nameof(WizardPhasePresentation.IncomingPassageState)));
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

    private static Control BuildSelectAgentStepView() => (Control)XamlClosure_3.Build_8(null!);

    private Control BuildSetupStepView() => BuildOverviewStep();

    private static Control BuildAccessModeStepView() => BuildAccessModeStep();

    private static Control BuildSelectIntegrationsStepView() => BuildIntegrationSelectionStep();

    private static Control BuildIntegrationItem() => (Control)XamlClosure_3.Build_12(null!);

    /// <summary>The deploy status and one agent card (BuildAgentCard) per selected agent.</summary>
    private static Control BuildDeployServicesStepView()
    {
        var root = new StackPanel { Spacing = 12, MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Stretch };

        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        status.Classes.Add("lz-body");
        status.Bind(TextBlock.TextProperty, new Binding("DeploymentStatus"));
        root.Children.Add(status);

        var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
        error.Bind(TextBlock.TextProperty, new Binding("DeploymentError"));
        error.Bind(TextBlock.ForegroundProperty, error.GetResourceObservable("Brush.ErrorText"));
        error.Bind(IsVisibleProperty, new Binding("DeploymentError") { Converter = StringConverters.IsNotNullOrEmpty });
        root.Children.Add(error);

        var agents = new ItemsControl { ItemTemplate = new FuncDataTemplate<AgentDeployStatus>((_, _) => BuildAgentCard()) };
        agents.Bind(ItemsControl.ItemsSourceProperty, new Binding("AgentStatuses"));
        root.Children.Add(agents);

        return root;
    }

    /// <summary>One model panel per agent, each drawn with the AgentModelPanelBody template.</summary>
    private Control BuildModelStepView()
    {
        var panels = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<AgentModelPanelViewModel>((_, _) =>
                new ContentControl { [!ContentControl.ContentProperty] = new Binding(), ContentTemplate = (IDataTemplate)Resources["AgentModelPanelBody"]! })
        };
        panels.Bind(ItemsControl.ItemsSourceProperty, new Binding("Panels"));
        return panels;
    }

    /// <summary>The body of one agent's model panel: the agent and its current choice.</summary>
    private static IDataTemplate BuildAgentModelPanelBody() =>
        new FuncDataTemplate<AgentModelPanelViewModel>((_, _) =>
        {
            var body = new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 0, 12) };
            var title = new TextBlock();
            title.Classes.Add("lz-section-title");
            title.Bind(TextBlock.TextProperty, new Binding(nameof(AgentModelPanelViewModel.TabHeader)));
            body.Children.Add(title);
            var summary = new TextBlock();
            summary.Classes.Add("lz-supporting");
            summary.Bind(TextBlock.TextProperty, new Binding(nameof(AgentModelPanelViewModel.SummaryText)));
            body.Children.Add(summary);
            return body;
        });

    private static Control BuildLocalFastPathStepView()
    {
        var root = new StackPanel { Spacing = 10, MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Stretch };
        var text = new TextBlock
        {
            Text = "You can finish the local fast path from Home after setup.",
            TextWrapping = TextWrapping.Wrap
        };
        text.Classes.Add("lz-body");
        root.Children.Add(text);

        var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
        error.Bind(TextBlock.TextProperty, new Binding("SaveError"));
        error.Bind(TextBlock.ForegroundProperty, error.GetResourceObservable("Brush.ErrorText"));
        root.Children.Add(error);
        return root;
    }

    private Control BuildReadyStepView() => BuildReadyPanel();
}
