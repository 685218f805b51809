/*
 * Makes each prepared message row scroll into view when its message asks, keeping one detach
 * action per row container so reused or cleared rows drop their old handler. It also selects the
 * last message as it is prepared, and builds a report button that passes its bound item to the
 * workspace's open-report command.
 */
using Jalsavo.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace Jalsavo.App.Views;

public partial class ReportWorkspaceView : UserControl
{
    /// <summary>
    /// Holds at most one entry per container: the action that unsubscribes its current scroll
    /// handler.
    /// </summary>
    private readonly Dictionary<Control, Action> _scrollCleanups = new();

    public ReportWorkspaceView()
    {
        InitializeComponent();
        MessagesList.ContainerPrepared += (_, e) =>
        {
            if (DataContext is ReportWorkspaceViewModel vm && e.Container is Control container && container.DataContext is ReportMessage message)
            {
                // A container can be prepared again for another message, so the earlier handler is
                // detached first; otherwise the old message would still scroll this row.
                if (_scrollCleanups.Remove(container, out var previous))
                {
                    previous();
                }
                void Scroll() => container.BringIntoView();
                message.RequestScrollIntoView += Scroll;
                // The removal captures the same Scroll delegate, which is what makes unsubscribing
                // work.
                _scrollCleanups[container] = () => message.RequestScrollIntoView -= Scroll;
                // Only the last message becomes the selection when prepared, so the latest one stays
                // selected while older ones are scrolled into view.
                if (e.Index == MessagesList.ItemCount - 1)
                {
                    vm.SelectedMessage = message;
                }
            }
        };
        MessagesList.ContainerClearing += (_, e) =>
        {
            if (_scrollCleanups.Remove(e.Container, out var cleanup))
            {
                cleanup();
            }
        };
    }

    private static Control BuildReportButton()
    {
        var button = new Button
        {
            Margin = new Thickness(0, 0, 8, 8)
        };
        button.Classes.Add("secondary");
        // The button's own DataContext is the report item, so the command is read through the
        // element named Root.
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenReportCommand") { ElementName = "Root" });
        // An empty binding passes the report item itself as the parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var panel = new StackPanel();

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        panel.Children.Add(title);

        var description = new TextBlock();
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Classes.Add("muted");
        panel.Children.Add(description);

        button.Content = panel;
        return button;
    }
}
