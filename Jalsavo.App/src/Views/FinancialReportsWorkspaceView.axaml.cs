/*
 * Keeps a nested report-comparison panel in step with the main window view model by listening to
 * its property and report-row changes. Each change queues a refresh on the UI thread, and a burst
 * of changes is merged into one pending refresh. A reload clears the panel's data context, so the
 * next refresh builds a new comparison model over the current company file. A lighter refresh
 * reuses the existing model. If loading fails, a placeholder is shown instead.
 */
using Jalsavo.App.ViewModels;
using Jalsavo.Persistence.Sqlite;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Jalsavo.App.Views;

public partial class FinancialReportsWorkspaceView : UserControl
{
    private MainWindowViewModel? _shell;
    /// <summary>
    /// True while a refresh is posted but not yet run, so later change events in the same burst add
    /// no second post.
    /// </summary>
    private bool _queued;

    public FinancialReportsWorkspaceView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Attach();
        AttachedToVisualTree += (_, _) => Attach();
        DetachedFromVisualTree += (_, _) => Detach();
    }

    private void Attach()
    {
        // Unsubscribes first, because both the data-context change and the visual-tree attach call
        // this, and handlers must not be added twice.
        Detach();
        _shell = DataContext as MainWindowViewModel;
        if (_shell is null) return;
        _shell.PropertyChanged += Changed;
        _shell.SimpleReportRows.CollectionChanged += RowsChanged;
        QueueRefresh(reload: true);
    }

    private void Detach()
    {
        if (_shell is not null)
        {
            _shell.PropertyChanged -= Changed;
            _shell.SimpleReportRows.CollectionChanged -= RowsChanged;
        }
        _shell = null;
        ContentRoot.DataContext = null;
    }

    private void Changed(object? sender, PropertyChangedEventArgs e)
    {
        // A change of section, file or open state needs a new model; other properties whose names
        // start with "SimpleReport" only refresh the current one.
        if (e.PropertyName is nameof(MainWindowViewModel.CurrentSection) or nameof(MainWindowViewModel.CompanyFileLocation) or nameof(MainWindowViewModel.IsCompanyOpen))
            QueueRefresh(reload: true);
        else if (e.PropertyName?.StartsWith("SimpleReport", StringComparison.Ordinal) == true)
            QueueRefresh(reload: false);
    }

    private void RowsChanged(object? sender, NotifyCollectionChangedEventArgs e) => QueueRefresh(reload: false);

    private void QueueRefresh(bool reload)
    {
        // Cleared even when a post is already pending, so that pending post builds a new model
        // rather than reusing the stale one.
        if (reload) ContentRoot.DataContext = null;
        if (_queued) return;
        _queued = true;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _queued = false;
            // Checked when the post runs, not when it was queued, so it sees the latest state.
            if (_shell?.IsCompanyOpen != true || !_shell.IsSimpleStandardFinancialStatementReportVisible)
                return;
            try
            {
                var comparison = ContentRoot.DataContext as FinancialReportsWorkspaceViewModel
                    ?? new FinancialReportsWorkspaceViewModel(_shell, new LocalCompanyFileDatabase(_shell.CompanyFileLocation!));
                ContentRoot.DataContext = comparison;
                comparison.RefreshComparison();
            }
            catch (Exception ex)
            {
                Program.WriteCrashLog("Loading saved-report comparison", ex);
                // The anonymous object supplies the shell and placeholder texts in place of a
                // comparison model.
                ContentRoot.DataContext = new { Shell = _shell, PlaceholderMessage = "Saved-report comparison could not be loaded.", PlaceholderTitle = "Comparison unavailable" };
                ToolTip.SetTip(this, "Source reports could not be loaded: " + ex.Message);
            }
        });
    }
}
