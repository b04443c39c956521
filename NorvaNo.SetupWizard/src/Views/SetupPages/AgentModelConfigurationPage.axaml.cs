using Avalonia.Controls;

namespace NorvaNo.SetupWizard.Views.SetupPages
{
    /// <summary>Per-agent/tool model configuration page (Customize-only).</summary>
    public partial class AgentModelConfigurationPage : UserControl
    {
        /// <summary>
        /// Code-behind only loads the markup; the bindings expect an
        /// ModelStepViewModel as DataContext.
        /// </summary>
        public AgentModelConfigurationPage()
        {
            InitializeComponent();
        }
    }
}
