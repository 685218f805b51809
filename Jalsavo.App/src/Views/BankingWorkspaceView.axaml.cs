/*
 * Keeps keyboard focus in the banking queue list while the view model rebuilds its rows. Each
 * data-context change moves the refresh handlers to the new view model; before a refresh it notes
 * whether focus was inside the list, and afterwards it refocuses the selected row's container.
 */
using Jalsavo.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace Jalsavo.App.Views;

public partial class BankingWorkspaceView : UserControl
{
    private BankingWorkspaceViewModel? _viewModel;
    /// <summary>
    /// Set before each refresh, then read and cleared by the following refresh-done handler.
    /// </summary>
    private bool _restoreQueueFocus;

    public BankingWorkspaceView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unhook the old view model so it stops driving this view.
        if (_viewModel is not null)
        {
            _viewModel.QueueRowsRefreshing -= CaptureQueueFocus;
            _viewModel.QueueRowsRefreshed -= RestoreQueueFocus;
        }

        _viewModel = DataContext as BankingWorkspaceViewModel;

        if (_viewModel is not null)
        {
            _viewModel.QueueRowsRefreshing += CaptureQueueFocus;
            _viewModel.QueueRowsRefreshed += RestoreQueueFocus;
        }
    }

    private void CaptureQueueFocus()
    {
        var queueListBox = this.FindControl<ListBox>(nameof(BankingQueueListBox));
        _restoreQueueFocus = queueListBox?.IsKeyboardFocusWithin == true;
    }

    private void RestoreQueueFocus()
    {
        if (!_restoreQueueFocus)
        {
            return;
        }

        _restoreQueueFocus = false;

        // Loaded priority lets the containers for the new rows be created before the lookup; with
        // no selection, nothing gets focus.
        Dispatcher.UIThread.Post(() =>
        {
            var queueListBox = this.FindControl<ListBox>(nameof(BankingQueueListBox));
            var selectedContainer = queueListBox?.SelectedItem is null
                ? null
                : queueListBox.ContainerFromItem(queueListBox.SelectedItem) as ListBoxItem;

            selectedContainer?.Focus(NavigationMethod.Directional);
        }, DispatcherPriority.Loaded);
    }
}
