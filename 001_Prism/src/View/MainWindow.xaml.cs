using System.Windows;

namespace Prism.View;

/// <summary>
/// Prism's main window; its DataContext is a <see cref="ViewModel.PrismViewModel"/>.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
