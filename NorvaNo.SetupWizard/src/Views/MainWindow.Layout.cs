/*
 * Builds the main wizard window's visual tree in code as a four-row grid of header, phase rail,
 * step area and footer, with every dynamic value bound by property name to the window's
 * DataContext. InitializeLayout sets the window's size and icon, registers a deferred resource,
 * then calls the four builders. Each builder sets its own grid row and registers its named
 * controls in one shared NameScope, which is attached to the window and completed only after all
 * four have run. The step area shows the current step through a ContentControl whose data
 * templates pick a view builder by the step view model's type.
 */
using System;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorvaNo.SetupWizard.Presentation;
using NorvaNo.SetupWizard.Services;
using NorvaNo.SetupWizard.ViewModels;

namespace NorvaNo.SetupWizard.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The same asset URI feeds both the window icon and the header bitmap, and each use opens its
    /// own stream.
    /// </summary>
    private const string IconUri = "avares://NorvaNo.SetupWizard/Assets/norvano-icon.ico";

    /// <summary>
    /// Assigned only in BuildStepArea; the null! initializer silences the nullable warning, so
    /// reading the field before InitializeLayout has run yields null.
    /// </summary>
    private ScrollViewer ShellContentScroller = null!;

    /// <summary>
    /// Builds the whole shell in code. Every binding here resolves against the window's
    /// DataContext, which is set from outside, so property names like "CurrentStep" and
    /// "NextCommand" must match the view model exactly.
    /// </summary>
    private void InitializeLayout()
    {
        var nameScope = new NameScope();

        Title = "NorvaNo Setup";
        Icon = new WindowIcon(AssetLoader.Open(new Uri(IconUri)));
        // Binding to the resource observable, rather than reading the brush once, lets the
        // background follow later changes to the "Brush.Canvas" resource.
        this.Bind(BackgroundProperty, this.GetResourceObservable("Brush.Canvas"));
        Width = 900;
        Height = 700;
        MinWidth = 760;
        MinHeight = 620;
        CanResize = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // AddDeferred holds the factory, so BuildAgentModelPanelBody runs only when the resource
        // is first looked up, not while the shell is built; if Resources is not a
        // ResourceDictionary, nothing is registered.
        if (Resources is ResourceDictionary resources)
        {
            resources.AddDeferred("AgentModelPanelBody", _ => BuildAgentModelPanelBody());
        }

        // Rows are header, passage rail and footer sized to content, while the step area in the
        // "*" row takes the remaining height; each builder sets Grid.Row itself, so the order of
        // the Add calls does not decide placement.
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto")
        };
        Content = root;

        root.Children.Add(BuildHeader(nameScope));
        root.Children.Add(BuildPassageRail(nameScope));
        root.Children.Add(BuildStepArea(nameScope));
        root.Children.Add(BuildFooter(nameScope));

        // Attaching the scope makes the registered names findable from the window, and Complete
        // closes it to further registrations, so it must come after all four builders.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private Control BuildHeader(NameScope nameScope)
    {
        // Setting Name alone does not enter a control into the scope when it is built in code, so
        // each named control is also passed to Register.
        var header = new Border
        {
            Name = "ShellHeader",
            Padding = new Thickness(32, 18, 32, 10)
        };
        nameScope.Register("ShellHeader", header);
        Grid.SetRow(header, 0);

        // "*,Auto" lets the brand take the free width on the left while the phase context sits at
        // its natural width on the right.
        var headerGrid = new Grid
        {
            MaxWidth = 1000,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        header.Child = headerGrid;

        var brand = new StackPanel
        {
            Name = "ShellBrand",
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };
        nameScope.Register("ShellBrand", brand);
        Grid.SetColumn(brand, 0);
        headerGrid.Children.Add(brand);

        brand.Children.Add(new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri(IconUri))),
            Width = 28,
            Height = 28,
            VerticalAlignment = VerticalAlignment.Center
        });

        var brandText = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            VerticalAlignment = VerticalAlignment.Center
        };
        brand.Children.Add(brandText);

        var brandTitle = new TextBlock { Text = "NorvaNo" };
        brandTitle.Classes.Add("lz-brand-title");
        brandText.Children.Add(brandTitle);

        var brandDescriptor = new TextBlock { Text = "· Setup" };
        brandDescriptor.Classes.Add("lz-brand-descriptor");
        brandText.Children.Add(brandDescriptor);

        // NoWrap keeps the phase context on one line, so longer text widens its Auto column and
        // narrows the brand column.
        var phaseContext = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap
        };
        Grid.SetColumn(phaseContext, 1);
        phaseContext.Classes.Add("lz-phase-context");
        phaseContext.Bind(TextBlock.TextProperty, new Binding("VisiblePhaseContext"));
        headerGrid.Children.Add(phaseContext);

        return header;
    }

    private Control BuildPassageRail(NameScope nameScope)
    {
        var rail = new StackPanel
        {
            Name = "ShellPassageRail",
            Margin = new Thickness(32, 0, 32, 14),
            MaxWidth = 1000,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Spacing = 7
        };
        nameScope.Register("ShellPassageRail", rail);
        Grid.SetRow(rail, 1);

        // The rail is display only: it is neither focusable nor hit-testable, so phases cannot be
        // clicked or tabbed to. Each generated item receives its WizardPhasePresentation as
        // DataContext, so the template ignores its arguments.
        var phases = new ItemsControl
        {
            Focusable = false,
            IsHitTestVisible = false,
            ItemsPanel = new FuncTemplate<Panel?>(() => BuildPhaseRailPanel()),
            ItemTemplate = new FuncDataTemplate<WizardPhasePresentation>((_, _) => BuildPhaseItem())
        };
        phases.Bind(ItemsControl.ItemsSourceProperty, new Binding("Phases"));
        rail.Children.Add(phases);

        var stepContext = new TextBlock();
        stepContext.Classes.Add("lz-step-context");
        stepContext.Bind(TextBlock.TextProperty, new Binding("VisibleStepContext"));
        // Screen readers hear AccessibilitySummary as the name while VisibleStepContext is shown;
        // the Polite setting announces changes without interrupting current speech.
        stepContext.Bind(AutomationProperties.NameProperty, new Binding("AccessibilitySummary"));
        AutomationProperties.SetLiveSetting(stepContext, AutomationLiveSetting.Polite);
        rail.Children.Add(stepContext);

        return rail;
    }

    private Control BuildStepArea(NameScope nameScope)
    {
        // Rows are title, error message and then the scroller, which fills the remaining height.
        var stepGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
            Margin = new Thickness(32, 0, 32, 0),
            MaxWidth = 1000,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        Grid.SetRow(stepGrid, 2);

        var title = new TextBlock
        {
            Name = "ShellTitle",
            Margin = new Thickness(0, 0, 0, 8)
        };
        nameScope.Register("ShellTitle", title);
        Grid.SetRow(title, 0);
        title.Classes.Add("lz-step-title");
        title.Bind(TextBlock.TextProperty, new Binding("CurrentStep.Title"));
        // The title row is shown only when the current step's ShowShellTitle is true, and the Auto
        // row then collapses to zero height.
        title.Bind(IsVisibleProperty, new Binding("CurrentStep.ShowShellTitle"));
        stepGrid.Children.Add(title);

        var error = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };
        Grid.SetRow(error, 1);
        error.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
        error.Bind(TextBlock.ForegroundProperty, error.GetResourceObservable("Brush.ErrorText"));
        AutomationProperties.SetLiveSetting(error, AutomationLiveSetting.Assertive);
        // IsNotNullOrEmpty hides the error for both null and "", collapsing its Auto row. The
        // Assertive setting set above makes a new error interrupt other announcements.
        error.Bind(IsVisibleProperty, new Binding("ErrorMessage")
        {
            Converter = StringConverters.IsNotNullOrEmpty
        });
        stepGrid.Children.Add(error);

        // Disabling the horizontal scrollbar limits content to the viewport width, so step views
        // wrap rather than scroll sideways; vertical scrolling appears only on overflow.
        var scroller = ShellContentScroller = new ScrollViewer
        {
            Name = "ShellContentScroller",
            ClipToBounds = true,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        nameScope.Register("ShellContentScroller", scroller);
        Grid.SetRow(scroller, 2);
        stepGrid.Children.Add(scroller);

        var stepHost = new ContentControl
        {
            Margin = new Thickness(0, 8, 12, 12),
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        // FuncDataTemplate<T> matches when the content is T, and the first matching entry in
        // DataTemplates wins, so a step type deriving from another listed type gets whichever
        // appears earlier.
        stepHost.Bind(ContentControl.ContentProperty, new Binding("CurrentStep"));
        stepHost.DataTemplates.Add(new FuncDataTemplate<WelcomeStepViewModel>((_, _) => BuildWelcomeStepView()));
        stepHost.DataTemplates.Add(new FuncDataTemplate<SelectAgentStepViewModel>((_, _) => BuildSelectAgentStepView()));
        stepHost.DataTemplates.Add(new FuncDataTemplate<SetupStepViewModel>((_, _) => BuildSetupStepView()));
        stepHost.DataTemplates.Add(new FuncDataTemplate<AccessModeStepViewModel>((_, _) => BuildAccessModeStepView()));
        stepHost.DataTemplates.Add(new FuncDataTemplate<SelectIntegrationsStepViewModel>((_, _) => BuildSelectIntegrationsStepView()));
        stepHost.DataTemplates.Add(new FuncDataTemplate<DeployServicesStepViewModel>((_, _) => BuildDeployServicesStepView()));
        stepHost.DataTemplates.Add(new FuncDataTemplate<ModelStepViewModel>((_, _) => BuildModelStepView()));
        stepHost.DataTemplates.Add(new FuncDataTemplate<LocalFastPathStepViewModel>((_, _) => BuildLocalFastPathStepView()));
        stepHost.DataTemplates.Add(new FuncDataTemplate<ReadyStepViewModel>((_, _) => BuildReadyStepView()));
        scroller.Content = stepHost;

        return stepGrid;
    }

    private Control BuildFooter(NameScope nameScope)
    {
        var footer = new Border
        {
            Name = "ShellFooter",
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(32, 12, 32, 16)
        };
        nameScope.Register("ShellFooter", footer);
        Grid.SetRow(footer, 3);
        // The top border brush comes from the resource observable, so it follows changes to
        // "Brush.BorderSubtle" like the canvas background.
        footer.Bind(Border.BorderBrushProperty, footer.GetResourceObservable("Brush.BorderSubtle"));

        var footerGrid = new Grid
        {
            MaxWidth = 1000,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        footer.Child = footerGrid;

        // Right alignment places Back to the left of the primary button at the right edge; when
        // Back is hidden, the primary button stays at the edge.
        var buttons = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Orientation = Orientation.Horizontal,
            Spacing = 12
        };
        footerGrid.Children.Add(buttons);

        var backButton = new Button
        {
            Name = "ShellBackButton",
            Content = "Back",
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(16, 8, 16, 8),
            MinWidth = 80
        };
        nameScope.Register("ShellBackButton", backButton);
        backButton.Classes.Add("lz-quiet");
        // A click runs PreviousCommand from the DataContext; if that property is missing, the
        // binding leaves the button with no command.
        backButton.Bind(Button.CommandProperty, new Binding("PreviousCommand"));
        // Back is hidden rather than disabled when CanGoBack is false. The primary button stays
        // visible and is only disabled through CanGoNext.
        backButton.Bind(IsVisibleProperty, new Binding("CanGoBack"));
        buttons.Children.Add(backButton);

        var primaryButton = new Button
        {
            Name = "ShellPrimaryButton",
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(16, 8, 16, 8),
            MinWidth = 120
        };
        nameScope.Register("ShellPrimaryButton", primaryButton);
        primaryButton.Classes.Add("lz-primary");
        // The label is bound to NextButtonText, so each step can show its own wording on the same
        // button.
        primaryButton.Bind(ContentControl.ContentProperty, new Binding("NextButtonText"));
        primaryButton.Bind(Button.CommandProperty, new Binding("NextCommand"));
        // Button also folds the command's CanExecute into its enabled state, so the button is
        // enabled only when CanGoNext is true and NextCommand can execute.
        primaryButton.Bind(IsEnabledProperty, new Binding("CanGoNext"));
        buttons.Children.Add(primaryButton);

        return footer;
    }
}
