/*
 * Tracks which top-level workspace the main window shows and keeps the UI state that depends on it
 * in step. The constructor builds the child view models, subscribes to their requests, and starts
 * a client-files refresh without waiting for it. InitializeAsync then restores the last client
 * from the selection model and opens that client's context, or falls back to the home page when
 * none comes back. Workspace switches go through SetCurrentWorkspace, which records the previous
 * workspace, picks the background brush, recomputes the selection flags and refreshes the toolbar
 * and navigation.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Jalsavo.Contracts;
using Jalsavo.Application;
using System;
using System.Runtime;
using System.Threading.Tasks;

namespace Jalsavo.App
{
    public partial class MainViewModel
    {
        /// <summary>
        /// Displays controls in the top menu, in display order
        /// </summary>
        public WorkspaceHeaderViewModel WorkspaceHeader { get; }

        /// <summary>
        /// The single current top-level app workspace.
        /// </summary>
        public object? CurrentWorkspace { get; private set; }

        /// <summary>
        /// The last workspace the user was on.
        /// </summary>
        public object? PreviousWorkspace { get; private set; }

        public DashboardViewModel HomePage { get; }

        public HomeWorkspacesViewModel HomeWorkspacesVm { get; }

        /// <summary>
        /// Engagement pane with statements/tasks/cycles.
        /// Hosted using the SelectedClient scope.
        /// </summary>
        public TransactionPaneViewModel LedgerTransactionPaneVm { get; }

        public TransactionPaneViewModel ReconciliationTransactionPaneVm { get; }

        /// <summary>
        /// Current cycle pane with scope-sensitive menu and content modifications.
        /// Hosted using the SelectedClient and SelectedPeriod scopes.
        /// </summary>
        public EngagementPaneViewModel CurrentEngagementPaneVm { get; }

        // Internal storage (do not bind to these)
        private Brush _workspaceBackgroundProp;

        /// <summary>
        /// The Background property used by the WorkspaceArea control.
        /// Updates automatically based on the active workspace.
        /// </summary>
        public Brush WorkspaceBackground
        {
            get => _workspaceBackgroundProp;
            private set => SetProperty(ref _workspaceBackgroundProp, value);
        }

        /// <summary>
        /// Runs OpenAuxModal with the string parameter supplied by the binding.
        /// </summary>
        public RelayCommand<string?> OpenAuxModalCmd { get; }

        public MainViewModel()
        {
            HomeWorkspacesVm = new HomeWorkspacesViewModel();
            // Subscribe to child request
            HomeWorkspacesVm.EngagementHomeOpenRequested += OnEngagementHomeOpenRequested;

            //--- Pane View Models
            LedgerTransactionPaneVm = new TransactionPaneViewModel(
                TransactionPaneStatementKind.OriginalStatements,
                selectedPeriod: SelectedPeriod,
                engagementService: _engagementService);

            // Built without an engagement service, unlike the ledger pane, and shows lifecycle
            // state rather than original statements.
            ReconciliationTransactionPaneVm = new TransactionPaneViewModel(
                TransactionPaneStatementKind.LifecycleState,
                selectedPeriod: SelectedPeriod);

            CurrentEngagementPaneVm = new EngagementPaneViewModel(
                selectedClient: SelectedClient!,
                selectedPeriod: SelectedPeriod,
                selectedEngagement: SelectedEngagement);
            // Property changes and the ledger and reconciliation reset requests raised by the
            // engagement pane are routed to handlers on this class.
            CurrentEngagementPaneVm.PropertyChanged += CurrentEngagementPaneVm_PropertyChanged;
            CurrentEngagementPaneVm.LedgerResetRequestedAsync += OnEngagementWorkpaperResetRequestedAsync;
            CurrentEngagementPaneVm.ReconciliationResetRequestedAsync += OnEngagementReconciliationResetRequestedAsync;

            StatementManagerVm = new StatementManagerViewModel(MakeAnalysisVm());
            HomePage = new DashboardViewModel(_stagingPanelKindPreference);
            // The task is discarded, so the constructor returns before the client-files refresh
            // finishes and the panel may fill in later.
            _ = RefreshClientFilesPanelAsync();
            OpenAuxModalCmd = new RelayCommand<string?>(OpenAuxModal);
        }

        /// <summary>
        /// Call after construction; it creates the client selection model and chooses the first
        /// workspace, so CurrentWorkspace stays null until it runs.
        /// </summary>
        public async Task InitializeAsync()
        {
            ClientSelectionModel = new ClientSelectionModel(_clientService);

            var last = ClientSelectionModel.CreateAndLoad();

            SelectedClient = last;

            if (SelectedClient is not null)
            {
                // Puts the restored client's name in the search box before its context opens; the
                // return below skips the home fallback.
                ClientSelectionModel.Search = SelectedClient.Name;
                await OpenClientContextAsync(SelectedClient);
                return;
            }

            GoHomeWorkspace();
        }

        private void SetCurrentWorkspace(object? workspace)
        {
            // Compared by reference, so re-selecting the current workspace keeps PreviousWorkspace
            // but still refreshes the background, flags and toolbar below. Example: going from
            // Home to Payroll leaves PreviousWorkspace as Home.
            if (!ReferenceEquals(CurrentWorkspace, workspace))
            {
                PreviousWorkspace = CurrentWorkspace;
                CurrentWorkspace = workspace;
                RaisePropertyChanged(nameof(PreviousWorkspace));
                RaisePropertyChanged(nameof(CurrentWorkspace));
            }

            // The home page gets a darker grey (224) than every other workspace, null included
            // (245).
            WorkspaceBackground = workspace == HomePage
                ? new SolidColorBrush(Color.FromRgb(224, 224, 224))
                : new SolidColorBrush(Color.FromRgb(245, 245, 245));

            // Each flag is recomputed on every call, so switching to a workspace that matches none
            // of them clears all four.
            IsHomeWorkspaceSelected = workspace == HomePage; // derived toggle
            IsMaintenanceWorkspaceSelected = workspace == MaintenanceVm;
            IsSystemSettingsWorkspaceSelected = workspace == SystemSettingsVm;
            IsStatementsAndTasksWorkspaceSelected = workspace == StatementManagerVm;


            // Toolbar updates
            SearchClientsCmd.NotifyCanExecuteChanged();
            InspectorBar.RefreshButtons();
            RefreshNavigationUx();
        }

        private void GoHomeWorkspace() => SetCurrentWorkspace(HomePage);

        private void GoAuxWorkspace(object o) => SetCurrentWorkspace(o);

        /// <summary>
        /// Payroll data is loaded through the workspace host before the tab and workspace change,
        /// so the view appears with its data; if LoadAsync throws, the current workspace stays as
        /// it was.
        /// </summary>
        private async Task OpenW2WorkspaceAsync()
        {
            var host = GetWorkspaceHost();
            await PayrollWorkspaceVm.LoadAsync(host);

            SelectedWorkspace = ClientWorkspaceTab.Payroll;
            // Going through SetCurrentWorkspace updates PreviousWorkspace, the selection flags,
            // the toolbar and navigation.
            SetCurrentWorkspace(PayrollWorkspaceVm);
            WorkspaceBackground = new SolidColorBrush(Color.FromRgb(245, 245, 245));
            RaisePropertyChanged(nameof(CurrentWorkspace));
            RaisePropertyChanged(nameof(IsHomeWorkspaceSelected));
            RaisePropertyChanged(nameof(IsMaintenanceWorkspaceSelected));
            RaisePropertyChanged(nameof(IsSystemSettingsWorkspaceSelected));
            RaisePropertyChanged(nameof(IsStatementsAndTasksWorkspaceSelected));
        }
    }
}
