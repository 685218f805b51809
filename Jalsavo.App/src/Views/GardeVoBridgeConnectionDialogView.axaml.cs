/*
 * Drives a dialog window whose view model runs an initial import. When the window opens, it
 * subscribes to the import-completed event and starts the view model's initialization. On
 * completion it closes with a result of true, and when closing it cancels any operation still
 * allowed to run and unsubscribes.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Jalsavo.App.ViewModels;

namespace Jalsavo.App.Views;

public partial class GardeVoBridgeConnectionDialogView : Window
{
    public GardeVoBridgeConnectionDialogView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        // With any other DataContext, nothing is hooked up or initialized.
        if (DataContext is not GardeVoBridgeConnectionDialogViewModel viewModel)
        {
            return;
        }

        // Removing the handler before adding it keeps at most one subscription.
        viewModel.InitialImportCompleted -= OnInitialImportCompleted;
        viewModel.InitialImportCompleted += OnInitialImportCompleted;

        await viewModel.InitializeAsync();
    }

    private void OnInitialImportCompleted(object? sender, EventArgs e)
    {
        // A caller awaiting this dialog receives true.
        Close(true);
    }

    protected override void OnClosed(EventArgs e)
    {
        if (DataContext is GardeVoBridgeConnectionDialogViewModel viewModel)
        {
            // Checking CanExecute first means Execute only runs when the command reports it can,
            // such as while an operation is in progress.
            if (viewModel.CancelOperationCommand.CanExecute(null))
            {
                viewModel.CancelOperationCommand.Execute(null);
            }

            viewModel.InitialImportCompleted -= OnInitialImportCompleted;
        }

        base.OnClosed(e);
    }
}
