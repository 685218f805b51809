/*
 * Avalonia user control whose constructor builds its visual tree from paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Jalsavo.App.Views;

public partial class RecordProvenanceStripView : UserControl
{
    public RecordProvenanceStripView()
    {
        InitializeComponent();
    }
}
