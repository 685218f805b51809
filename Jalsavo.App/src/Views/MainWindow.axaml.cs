/*
 * Builds the main Avalonia window from its paired XAML markup.
 */
using Avalonia.Controls;
using Jalsavo.App.ViewModels;

namespace Jalsavo.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
