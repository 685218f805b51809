/*
 * Supplies one shared template that renders any item as a vertical stack, with its Name above its
 * Detail, and the Detail text styled with the muted class.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;

namespace Jalsavo.App.Views;

public partial class GardeVoConnectionPanelView : UserControl
{
    /// <summary>
    /// Both lambda arguments are ignored, so the bindings resolve against the DataContext that the
    /// presenting control assigns to each built item.
    /// </summary>
    internal static readonly FuncDataTemplate<object> ItemTemplate = new((_, _) => BuildItem());

    private static Control BuildItem()
    {
        var panel = new StackPanel();

        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        panel.Children.Add(title);

        var detail = new TextBlock();
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Classes.Add("muted");
        panel.Children.Add(detail);

        return panel;
    }
}
