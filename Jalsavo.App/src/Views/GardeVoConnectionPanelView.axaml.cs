/*
 * Avalonia user control whose layout is defined in markup.
 */
using Avalonia.Controls;

namespace Jalsavo.App.Views;

public partial class GardeVoConnectionPanelView : UserControl
{
    public GardeVoConnectionPanelView()
    {
        // Loads the markup layout; without it the control stays empty.
        InitializeComponent();
    }
}
