using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Jalsavo.App.Views
{
    /// <summary>
    /// Column-label strip rendered above the payroll list.
    /// </summary>
    public partial class PayrollListHeaderView : UserControl
    {
        /// <summary>
        /// Caption texts come through compiled bindings against ItemizedTransformViewModel.Labels.
        /// </summary>
        public PayrollListHeaderView()
        {
            // Loads the paired axaml; without it the grid and captions never appear.
            InitializeComponent();
        }
    }
}
