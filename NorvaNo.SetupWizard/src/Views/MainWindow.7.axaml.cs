using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using NorvaNo.SetupWizard.ViewModels;

namespace NorvaNo.SetupWizard.Views
{
    public sealed partial class MainWindow : Window
    {
    }
}
