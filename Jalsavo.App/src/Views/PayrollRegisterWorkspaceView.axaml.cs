/*
 * Opens the selected payroll row through the shell's command on double tap or Enter, and returns
 * keyboard focus to that row once the employee detail modal closes, by following whichever view
 * model is the current data context.
 */
using System;
using Jalsavo.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;

namespace Jalsavo.App.Views;

public partial class PayrollRegisterWorkspaceView : UserControl
{
	private PayrollWorkspaceViewModel? _viewModel;

	public PayrollRegisterWorkspaceView()
	{
		InitializeComponent();
		DataContextChanged += OnDataContextChanged;
	}

	/// <summary>
	/// Detaches from the previous view model first, so replacing the data context leaves no stale
	/// handler firing for it.
	/// </summary>
	private void OnDataContextChanged(object? sender, EventArgs e)
	{
		if (_viewModel is not null)
			_viewModel.PropertyChanged -= OnViewModelPropertyChanged;

		_viewModel = DataContext as PayrollWorkspaceViewModel;

		if (_viewModel is not null)
			_viewModel.PropertyChanged += OnViewModelPropertyChanged;
	}

	private void OnPayrollRecordDoubleTapped(object? sender, TappedEventArgs e) => OpenSelectedRecord();

	private void OnPayrollRecordKeyDown(object? sender, KeyEventArgs e)
	{
		if (e.Key == Key.Enter)
		{
			OpenSelectedRecord();
		}
	}

	private void OpenSelectedRecord() => _viewModel?.Shell.OpenPayrollReferenceCommand.Execute(_viewModel.RegisterSelectedRow);

	private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		// Continues only when the modal flag has just become false; a null view model also
		// returns, because null is not false.
		if (e.PropertyName != nameof(PayrollWorkspaceViewModel.IsPayrollEmployeeDetailModalOpen) ||
			_viewModel?.IsPayrollEmployeeDetailModalOpen != false)
		{
			return;
		}

		// Loaded priority defers the lookup until layout has run, so the selected item's container
		// exists to take focus.
		Dispatcher.UIThread.Post(() =>
		{
			var listBox = this.FindControl<ListBox>("PayrollRecordListBox");

			if (listBox?.SelectedItem is not null &&
				listBox.ContainerFromItem(listBox.SelectedItem) is ListBoxItem item)
			{
				item.Focus(NavigationMethod.Directional);
			}
		}, DispatcherPriority.Loaded);
	}
}
