/*
 * Code-behind that loads the view's Avalonia markup when the payroll workspace view is
 * constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Jalsavo.App.Views
{
    public partial class PayrollWorkspaceView : UserControl
    {
        public PayrollWorkspaceView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
