/*
 * Code-behind for a start screen that shows at most one of three sub-panels (creation choices,
 * import choices, empty setup) and swaps primary and secondary styling between the open and create
 * buttons to mark the active mode. Recent-company actions pass through to view-model commands, but
 * only when the DataContext is a MainWindowViewModel and the command can execute. The GardeVo
 * import is handed to the hosting MainWindow.
 */
using Jalsavo.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Jalsavo.App.Views;

public partial class CompanyStartView : UserControl
{
    public CompanyStartView()
    {
        InitializeComponent();
    }

    private void OnCreateCompanyClick(object? sender, RoutedEventArgs e) => Show(CreateChoices);
    private void OnCancelClick(object? sender, RoutedEventArgs e) => HideAll();
    private void OnBackClick(object? sender, RoutedEventArgs e) => Show(CreateChoices);
    private void OnImportClick(object? sender, RoutedEventArgs e) => Show(ImportChoices);
    private void OnEmptyClick(object? sender, RoutedEventArgs e) => Show(EmptySetup);

    /// <summary>
    /// Does nothing unless the DataContext is a MainWindowViewModel and this view is hosted in a
    /// MainWindow, which does the actual creation.
    /// </summary>
    private async void OnGardeVoClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel { } viewModel && TopLevel.GetTopLevel(this) is MainWindow window)
        {
            await window.CreateCompanyFromGardeVoAsync(viewModel);
        }
    }

    private void OnRecentCompanyDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is MainWindowViewModel { OpenSelectedCompanyFileCommand: { } openCommand } && openCommand.CanExecute(null))
        {
            openCommand.Execute(null);
            // Marking the event handled stops the double-tap from reaching handlers further up the
            // tree.
            e.Handled = true;
        }
    }

    private void OnOpenRecentCompanyClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel { OpenSelectedCompanyFileCommand: { } openCommand } && openCommand.CanExecute(null))
        {
            openCommand.Execute(null);
        }
    }

    private void OnDeleteRecentCompanyClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel { RequestDeleteCompanyCommand: { } deleteCommand } && deleteCommand.CanExecute(null))
        {
            deleteCommand.Execute(null);
        }
    }

    /// <summary>
    /// Hiding every panel first keeps only one visible, and showing any panel switches the buttons
    /// to create mode.
    /// </summary>
    private void Show(Control visible)
    {
        HidePanels();
        visible.IsVisible = true;
        SetCreateMode(true);
    }

    private void HideAll()
    {
        HidePanels();
        SetCreateMode(false);
    }

    private void HidePanels()
    {
        CreateChoices.IsVisible = false;
        ImportChoices.IsVisible = false;
        EmptySetup.IsVisible = false;
    }

    /// <summary>
    /// The two buttons always get opposite classes: with isActive true, Create is primary and Open
    /// is secondary.
    /// </summary>
    private void SetCreateMode(bool isActive)
    {
        SetButtonClass(OpenCompanyAction, "primary", !isActive);
        SetButtonClass(OpenCompanyAction, "secondary", isActive);
        SetButtonClass(CreateCompanyAction, "primary", isActive);
        SetButtonClass(CreateCompanyAction, "secondary", !isActive);
    }

    private static void SetButtonClass(Button button, string className, bool enabled)
    {
        if (enabled)
        {
            // The check keeps the class from being added twice, while removing a class that is
            // absent is harmless.
            if (!button.Classes.Contains(className))
            {
                button.Classes.Add(className);
            }

            return;
        }

        button.Classes.Remove(className);
    }
}
