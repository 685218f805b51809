/*
 * Drives the Sync pages from one connection view model. The Page string decides which page shows
 * and its title, and the status texts read the connection's source binding. The constructor
 * subscribes to the connection's import and evidence events, its property changes and its run
 * collection, and turns these into CompanyDataChanged, refreshed status properties and callbacks
 * to the shell. Dispose removes the same handlers and cancels any running operation.
 * InitializeAsync loads the connection state and reports two kinds of failure through
 * ErrorMessage.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// The Sync module's pages (Overview, Connections, Sync History, Diagnostics) over one GardeVo
/// connection for the open company file. Navigation goes back to the shell by section key.
/// </summary>
public sealed partial class SyncWorkspaceViewModel : ViewModelBase, IDisposable
{
    private readonly Action<string> _navigate;
    private readonly Action<GardeVoBridgeConnectionDialogViewModel>? _showConnection;

    /// <summary>
    /// Page values are compared exactly, case included. Any value other than the four page names
    /// sets all four Is...Page flags to false and shows as "Sync · value".
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageTitle), nameof(IsOverviewPage), nameof(IsConnectionsPage), nameof(IsHistoryPage), nameof(IsStatusPage))]
    private string _page = "Overview";

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    /// <summary>
    /// The shell lists the connection and its runs through showConnection whenever they change.
    /// </summary>
    public SyncWorkspaceViewModel(GardeVoBridgeConnectionDialogViewModel connection, Action<string> navigate, Action<GardeVoBridgeConnectionDialogViewModel>? showConnection = null)
    {
        Connection = connection;
        _navigate = navigate;
        _showConnection = showConnection;
        // Both events go to the same handler, so either one makes the shell reload the company
        // file.
        Connection.InitialImportCompleted += OnInitialImportCompleted;
        Connection.EvidenceLanded += OnInitialImportCompleted;
        Connection.PropertyChanged += OnConnectionChanged;
        Connection.SyncRuns.CollectionChanged += OnSyncRunsChanged;
    }

    /// <summary>
    /// Raised when the connection lands evidence in the company file, so the shell reloads it.
    /// </summary>
    public event EventHandler? CompanyDataChanged;

    public GardeVoBridgeConnectionDialogViewModel Connection { get; }

    /// <summary>
    /// For example, Page "Sync History" gives "Sync · Sync History", while Overview shows plain
    /// "Sync".
    /// </summary>
    public string PageTitle => Page == "Overview" ? "Sync" : $"Sync · {Page}";
    public bool IsOverviewPage => Page == "Overview";
    public bool IsConnectionsPage => Page == "Connections";
    public bool IsHistoryPage => Page == "Sync History";
    public bool IsStatusPage => Page == "Diagnostics";
    /// <summary>
    /// This reads a collection rather than a notifying property, so OnSyncRunsChanged raises its
    /// change notice.
    /// </summary>
    public bool HasNoSyncRuns => Connection.SyncRuns.Count == 0;

    /// <summary>
    /// When bound, the remote organisation name is shown. If the binding or its name is null, the
    /// provider name is used instead.
    /// </summary>
    public string StatusTitle => Connection.IsSourceBound
        ? $"Bound to {Connection.SourceBinding?.ExternalOrganisationName ?? Connection.ProviderName}"
        : $"Not connected to {Connection.ProviderName}";

    /// <summary>
    /// A null binding is treated as still loading. Once a binding exists, its evidence, attachment
    /// and sign-in statuses are joined with middle dots.
    /// </summary>
    public string StatusSummary => Connection.SourceBinding is { } binding
        ? $"{binding.EvidenceStatus} · attachment {binding.AttachmentStatus} · sign-in {binding.AuthenticationStatus}"
        : "Loading connection state";

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        IsLoading = true;
        // Cleared before the load, so an earlier failure does not remain after a retry.
        ErrorMessage = string.Empty;
        // Only InvalidOperationException and IOException are turned into ErrorMessage. Any other
        // exception, cancellation included, still propagates, and the finally block clears
        // IsLoading in every case.
        try
        {
            await Connection.InitializeAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException)
        {
            ErrorMessage = $"Could not load the sync state: {exception.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Section keys are the module name and the page name joined by a colon.
    /// </summary>
    [RelayCommand]
    private void ShowConnections() => _navigate("Sync:Connections");

    [RelayCommand]
    private void ShowHistory() => _navigate("Sync:Sync History");

    private void OnInitialImportCompleted(object? sender, EventArgs e) => CompanyDataChanged?.Invoke(this, EventArgs.Empty);

    private void OnConnectionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a SourceBinding change refreshes the status texts and relists the connection in the
        // shell. Other connection property changes are ignored here.
        if (e.PropertyName is nameof(GardeVoBridgeConnectionDialogViewModel.SourceBinding))
        {
            OnPropertyChanged(nameof(StatusTitle));
            OnPropertyChanged(nameof(StatusSummary));
            _showConnection?.Invoke(Connection);
        }
    }

    /// <summary>
    /// Any change to the run collection, whatever its kind, updates the empty-state flag and
    /// relists the connection in the shell.
    /// </summary>
    private void OnSyncRunsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasNoSyncRuns));
        _showConnection?.Invoke(Connection);
    }

    /// <summary>
    /// Removes the four handlers the constructor added, so the connection no longer calls back into
    /// this view model. The cancel command runs only if it reports that it can execute.
    /// </summary>
    public void Dispose()
    {
        Connection.InitialImportCompleted -= OnInitialImportCompleted;
        Connection.EvidenceLanded -= OnInitialImportCompleted;
        Connection.PropertyChanged -= OnConnectionChanged;
        Connection.SyncRuns.CollectionChanged -= OnSyncRunsChanged;
        if (Connection.CancelOperationCommand.CanExecute(null)) Connection.CancelOperationCommand.Execute(null);
    }
}
