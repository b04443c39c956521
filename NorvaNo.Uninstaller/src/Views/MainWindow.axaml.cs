using Avalonia.Controls;

namespace NorvaNo.Uninstaller.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Compiled bindings in the markup expect an UninstallViewModel DataContext.
    /// </summary>
    public MainWindow()
    {
        // Builds the controls declared in the markup.
        InitializeComponent();
    }
}
