using Avalonia.Controls;

namespace Jalsavo.App.Views;

public partial class MainWindow : Window
{
}
