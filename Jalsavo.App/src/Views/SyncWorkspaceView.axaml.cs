/*
 * Shows the sync workspace for the open company file, but only while the shell's current section
 * has module name "Sync". The view follows the shell view model held in its DataContext and
 * re-evaluates whenever the section, file path or open state changes. It disposes the workspace
 * when the file closes or its path changes. Load errors replace the content with a message.
 * Reported data changes make the shell reopen the file and restore the section.
 */
using System;
using System.ComponentModel;
using Jalsavo.App.ViewModels;
using Jalsavo.Persistence.Sqlite;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Jalsavo.App.Views;

public partial class SyncWorkspaceView : UserControl
{
	private MainWindowViewModel _shell;
	private SyncWorkspaceViewModel _workspace;
	private string _companyPath;

	public SyncWorkspaceView()
	{
		InitializeComponent();
		IsVisible = false;
		DataContextChanged += (_, _) => AttachShell();
		DetachedFromVisualTree += (_, _) => DetachShell();
		AttachedToVisualTree += (_, _) => AttachShell();
	}

	private void AttachShell()
	{
		// DataContextChanged and AttachedToVisualTree both call this, so the check keeps the
		// handler from being subscribed twice.
		if (ReferenceEquals(_shell, DataContext)) return;
		DetachShell();
		_shell = DataContext as MainWindowViewModel;
		if (_shell is null) return;
		_shell.PropertyChanged += OnShellChanged;
		UpdateWorkspace();
	}

	private void DetachShell()
	{
		if (_shell is not null) _shell.PropertyChanged -= OnShellChanged;
		_workspace?.Dispose();
		_workspace = null;
		_companyPath = null;
		WorkspaceContent.DataContext = null;
		_shell = null;
	}

	private void OnShellChanged(object sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName is nameof(MainWindowViewModel.CurrentSection) or
			nameof(MainWindowViewModel.CompanyFileLocation) or nameof(MainWindowViewModel.IsCompanyOpen))
			UpdateWorkspace();
	}

	private async void UpdateWorkspace()
	{
		var shell = _shell;
		if (shell is null) return;
		// A workspace is never reused for another path: closing the file, or opening one at a
		// different location, clears it so the next visible update builds a new one.
		if (!shell.IsCompanyOpen || _companyPath != shell.CompanyFileLocation)
		{
			_workspace?.Dispose();
			_workspace = null;
			WorkspaceContent.DataContext = null;
			_companyPath = null;
		}
		IsVisible = shell.IsCompanyOpen && shell.CurrentSection?.ModuleName == "Sync";
		if (!IsVisible) return;
		if (_workspace is null)
		{
			_companyPath = shell.CompanyFileLocation;
			LoadFailure.IsVisible = false;
			WorkspaceContent.IsVisible = true;
			try
			{
				var database = new LocalCompanyFileDatabase(_companyPath);
				var header = database.GetHeader();
				var connection = GardeVoBridgeConnectionDialogViewModel.CreateLive(shell.CompanyFileName,
					_companyPath, header.CompanyGuid, header.SourceDialect);
				_workspace = new SyncWorkspaceViewModel(connection, shell.SetCurrentSection, shell.ShowSyncConnection);
				_workspace.CompanyDataChanged += OnCompanyDataChanged;
				WorkspaceContent.DataContext = _workspace;
				_workspace.Page = PageFor(shell.CurrentSection);
				// Errors from construction or initialization both reach the catch below.
				await _workspace.InitializeAsync();
			}
			catch (Exception ex)
			{
				_workspace?.Dispose();
				_workspace = null;
				WorkspaceContent.DataContext = null;
				WorkspaceContent.IsVisible = false;
				LoadFailure.Text = $"Could not open sync for this company file: {ex.Message}";
				LoadFailure.IsVisible = true;
			}
		}
		else
		{
			_workspace.Page = PageFor(shell.CurrentSection);
		}
	}

	private static string PageFor(WorkspaceSectionViewModel section)
	{
		// The module's root section opens the Overview page, and other sections use their title.
		return section.WorkspaceKey == "Sync" ? "Overview" : section.Title;
	}

	private void OnCompanyDataChanged(object sender, EventArgs e)
	{
		// These are captured now so the posted callback can skip events from a replaced workspace
		// or a closed or changed file.
		var workspace = _workspace;
		var path = _companyPath;
		Dispatcher.UIThread.Post(() =>
		{
			if (!ReferenceEquals(workspace, _workspace) || _shell is null || path != _shell.CompanyFileLocation ||
				!_shell.IsCompanyOpen) return;
			// The section key is read before the reopen so the same section can be restored
			// afterwards.
			var section = _shell.CurrentSection.WorkspaceKey;
			_shell.OpenCompanyFileAtPath(path, false);
			_shell.SetCurrentSection(section);
		});
	}
}
