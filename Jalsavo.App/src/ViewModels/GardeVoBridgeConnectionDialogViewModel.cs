/*
 * Runs a dialog that signs in to GardeVo, binds a local company file to one Xero or QuickBooks
 * organisation, downloads and imports an initial evidence export, and later runs incremental
 * evidence syncs followed by a local publishing cycle. The chosen provider, environment and region
 * resolve an endpoint profile that sets ApiBaseUrl; once evidence has been imported, that profile
 * is written into the company file header and the choices lock. The commands share _accessToken
 * from sign-in, _activeAttachment from the attachment store or the connect result, and the
 * accepted cursor held by the sync state store. The sign-in, connect, sync, disconnect and
 * sign-out commands each call BeginOperation, set IsBusy, and clear the cancellation field and
 * IsBusy in finally. The expected order is InitializeAsync, then LoadOrganisations (sign-in), then
 * ConnectAndDownload, then Sync now.
 */
using System.Collections.ObjectModel;

using Jalsavo.App.Services;
using Jalsavo.Application.Sync;
using Jalsavo.Domain.Integration;
using Jalsavo.Integration.GardeVo;
using Jalsavo.Persistence.Sqlite;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Jalsavo.App.ViewModels;

public sealed partial class GardeVoBridgeConnectionDialogViewModel : ViewModelBase
{
    public const string DefaultApiBaseUrl = "https://api.xb.v31.uk.gardevo.com/";
    public const string DefaultQboApiBaseUrl = "https://api.qbo.v3.gardevo.com/";
    public const string XeroNewZealandApiBaseUrl = "https://v3-api.gardevo.com/";
    /// <summary>
    /// Builds a connection flow service for an API base URI. It is called afresh for each
    /// operation, always with EnsureTrailingSlash applied. _sessionFactory works the same way and
    /// returns the session service that obtains and revokes tokens.
    /// </summary>
    private readonly Func<Uri, GardeVoBridgeConnectionFlowService> _serviceFactory;
    private readonly Func<Uri, GardeVoPartnerSessionService> _sessionFactory;
    /// <summary>
    /// The optional collaborators below decide which features work. Without the datapack importer,
    /// a Xero download is only reported and never imported. Without the sync state store,
    /// CanSyncNow stays false. Without the attachment store, RefreshSourceBindingAsync falls back
    /// to the in-memory _sourceBindingAttachment.
    /// </summary>
    private readonly GardeVoBridgeDownloadedDatapackImportService? _downloadedDatapackImporter;
    private readonly QboDownloadedEvidenceImportService? _qboDownloadedEvidenceImporter;
    private readonly IGardeVoEvidenceSyncStateStore? _syncStateStore;
    private readonly IGardeVoBridgeAttachmentStore? _attachmentStore;
    /// <summary>
    /// These static stores are shared by every instance that CreateLive builds, so attachments and
    /// tokens persist across dialogs opened in the same process.
    /// </summary>
    private static readonly FileGardeVoBridgeAttachmentStore DesktopAttachmentStore = new();
    private static readonly SecureGardeVoPartnerTokenStore DesktopTokenStore = new();
    private readonly Guid _localOrganisationId;
    private readonly CanonicalSourceBindingProjectionService _bindingProjectionService = new();
    /// <summary>
    /// Holds "qbo", "xero-blue" or "none". IsQbo compares it ordinally with "qbo", so "none"
    /// behaves as Xero until OnSelectedProviderChanged replaces it, which only happens while
    /// provider choice is allowed.
    /// </summary>
    private string _sourceDialect;
    /// <summary>
    /// True only when the view model was constructed with the dialect "none". Otherwise the
    /// provider is fixed by the caller and the provider picker stays disabled.
    /// </summary>
    private readonly bool _canChooseProvider;
    private readonly JalsavoDesktopChannel _desktopChannel;
    /// <summary>
    /// Set by the region resolver or from a pinned header. Once _sourceEndpointIsPinned is true,
    /// the region and environment change handlers return early, so the profile and ApiBaseUrl can
    /// no longer move.
    /// </summary>
    private GardeVoSourceEndpointProfile? _sourceEndpointProfile;
    private bool _sourceEndpointIsPinned;

    [ObservablePropertyAttribute]
    private string? _selectedRegion;

    /// <summary>
    /// Only ApplySourceEndpointProfile and ClearSourceEndpointProfile write this value. An empty
    /// string fails Uri.TryCreate, which disables sign-in and connect until a region resolves an
    /// endpoint.
    /// </summary>
    [ObservablePropertyAttribute]
    [NotifyCanExecuteChangedFor(nameof(LoadOrganisationsCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConnectAndDownloadCommand))]
    private string _apiBaseUrl = string.Empty;

    [ObservablePropertyAttribute]
    private string _selectedProvider = "Xero";

    [ObservablePropertyAttribute]
    private string _selectedEnvironment = JalsavoSourceEnvironment.Production.ToString();
    [ObservablePropertyAttribute]
    private string? _localCompanyName;
    [ObservablePropertyAttribute]
    private string? _localCompanyFileLocation;
    [ObservablePropertyAttribute]
    private string? _localDatabaseFingerprint;

    /// <summary>
    /// Each notification listed below makes its command re-read its guard. Every guard tests
    /// IsBusy, so toggling it enables or disables all of them at once.
    /// </summary>
    [ObservablePropertyAttribute]
    [NotifyCanExecuteChangedFor(nameof(LoadOrganisationsCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConnectAndDownloadCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmDownloadedDatapackImportCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelOperationCommand))]
    [NotifyCanExecuteChangedFor(nameof(DisconnectCommand))]
    [NotifyCanExecuteChangedFor(nameof(SignOutCommand))]
    [NotifyCanExecuteChangedFor(nameof(SyncNowCommand))]
    private bool _isBusy;

    [ObservablePropertyAttribute]
    private bool _isConnected;

    [ObservablePropertyAttribute]
    [NotifyCanExecuteChangedFor(nameof(DisconnectCommand))]
    [NotifyCanExecuteChangedFor(nameof(SignOutCommand))]
    private bool _isAuthenticated;
    [ObservablePropertyAttribute]
    private CanonicalSourceBindingProjection? _sourceBinding;

    [ObservablePropertyAttribute]
    [NotifyCanExecuteChangedFor(nameof(ConnectAndDownloadCommand))]
    private GardeVoBridgeOrganisationOptionViewModel? _selectedOrganisation;

    public ObservableCollection<GardeVoBridgeOrganisationOptionViewModel> Organisations { get; } = [];
    public ObservableCollection<GardeVoEvidenceSyncRunViewModel> SyncRuns { get; } = [];
    /// <summary>
    /// Returns the same collection instance as SyncRuns, so both bindings see the same refreshed
    /// list.
    /// </summary>
    public ObservableCollection<GardeVoEvidenceSyncRunViewModel> RecentSyncRuns => SyncRuns;

    [ObservablePropertyAttribute]
    private string _statusMessage = "Sign in to GardeVo, choose the Xero organisation for this Jalsavo file, then connect and download.";

    [ObservablePropertyAttribute]
    private string _attachmentId = "-";

    [ObservablePropertyAttribute]
    private string _xeroTenantId = "-";

    [ObservablePropertyAttribute]
    private string _exportJobId = "-";

    [ObservablePropertyAttribute]
    private string _downloadedFilePath = "-";

    [ObservablePropertyAttribute]
    [NotifyCanExecuteChangedFor(nameof(ConfirmDownloadedDatapackImportCommand))]
    private bool _isDownloadedDatapackImportWarningOpen;

    [ObservablePropertyAttribute]
    private string _downloadedDatapackImportWarningTitle = "Confirm downloaded datapack import";

    [ObservablePropertyAttribute]
    private string _downloadedDatapackImportWarningMessage = string.Empty;

    [ObservablePropertyAttribute]
    private string _downloadedDatapackImportStatus = "Not imported";

    [ObservablePropertyAttribute]
    private bool _isImportSummaryVisible;

    [ObservablePropertyAttribute]
    private string _importSummaryTitle = "Import complete";

    [ObservablePropertyAttribute]
    private string _importSummarySourceRows = "0";

    [ObservablePropertyAttribute]
    private string _importSummaryAlreadyPresent = "0";

    [ObservablePropertyAttribute]
    private string _importSummaryNewVersions = "0";

    [ObservablePropertyAttribute]
    private string _importSummarySnapshots = "0";

    [ObservablePropertyAttribute]
    private string _importSummaryEvidenceChecks = "0";

    [ObservablePropertyAttribute]
    private string _importSummaryElapsed = "-";
    [ObservablePropertyAttribute]
    private string _acceptedCursorSummary = "Not established";
    [ObservablePropertyAttribute]
    private string _lastSuccessfulSyncSummary = "No completed evidence sync";
    [ObservablePropertyAttribute]
    private string _publishingDiagnosticsSummary = "No local publishing activity";
    [ObservablePropertyAttribute]
    private string _publishingTaskSummary = string.Empty;

    [ObservablePropertyAttribute]
    private string _syncStage = "Idle";
    [ObservablePropertyAttribute]
    private string _lastSyncSummary = "No sync runs recorded";
    [ObservablePropertyAttribute]
    private string _lastExportResult = string.Empty;
    [ObservablePropertyAttribute]
    private string _lastStableArtefacts = string.Empty;
    [ObservablePropertyAttribute]
    private string _lastStableArtefactRoot = string.Empty;
    [ObservablePropertyAttribute]
    private string _lastSyncError = string.Empty;
    [ObservablePropertyAttribute]
    private string _gardeVoUploadError = string.Empty;

    /// <summary>
    /// Set only after a successful sign-in or token refresh, and cleared on sign-out or disconnect.
    /// CanConnect and CanSyncNow both require it to be non-blank.
    /// </summary>
    private string? _accessToken;
    /// <summary>
    /// The cancellation source of the running operation. The finally blocks reset it to null after
    /// the using has disposed it, so a later BeginOperation or CancelOperation never touches a
    /// disposed source.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;
    private GardeVoBridgeDownloadedDatapackImportPreparation? _pendingDownloadedDatapackImport;
    private GardeVoBridgeInitialExportResult? _lastDownloadedExport;
    /// <summary>
    /// The attachment that commands act on. _sourceBindingAttachment differs from it: it is the
    /// attachment the file's accepted evidence came from, kept only once an evidence frontier
    /// exists, and the rebinding guard and FindBoundOrganisation compare against it.
    /// </summary>
    private GardeVoBridgeAttachmentIdentity? _activeAttachment;
    private GardeVoBridgeAttachmentIdentity? _sourceBindingAttachment;
    private bool _hasAcceptedEvidenceFrontier;
    private bool _initialImportCompletionNotified;

    /// <summary>
    /// Raised at most once per instance through NotifyInitialImportCompleted, after IsBusy has been
    /// reset.
    /// </summary>
    public event EventHandler? InitialImportCompleted;

    /// <summary>
    /// Raised after Sync now landed new temporal versions in the company file.
    /// </summary>
    public event EventHandler? EvidenceLanded;

    public IReadOnlyList<string> ProviderChoices { get; } = ["Xero", "QuickBooks"];
    public ObservableCollection<string> RegionChoices { get; } = [];

    public ObservableCollection<string> EnvironmentChoices { get; } = [];

    /// <summary>
    /// The order of steps matters. The pinned flag is set before SelectedEnvironment, so a pinned
    /// file's environment handler returns early. RefreshRegionChoices is then called explicitly
    /// because the environment setter raises no change when the value is unchanged. Finally the
    /// pinned profile is applied, or the endpoint is cleared and the user must pick a region.
    /// </summary>
    public GardeVoBridgeConnectionDialogViewModel(
        string localCompanyName,
        string localCompanyFileLocation,
        Guid localOrganisationId,
        Func<Uri, GardeVoBridgeConnectionFlowService> serviceFactory,
        Func<Uri, GardeVoPartnerSessionService> sessionFactory,
        GardeVoBridgeDownloadedDatapackImportService? downloadedDatapackImporter = null,
        IGardeVoEvidenceSyncStateStore? syncStateStore = null,
        IGardeVoBridgeAttachmentStore? attachmentStore = null,
        string sourceDialect = "xero-blue",
        QboDownloadedEvidenceImportService? qboDownloadedEvidenceImporter = null,
        JalsavoDesktopChannel desktopChannel = JalsavoDesktopChannel.Production,
        LocalCompanyFileHeader? pinnedCompanyHeader = null)
    {
        LocalCompanyName = localCompanyName;
        LocalCompanyFileLocation = localCompanyFileLocation;
        // The fingerprint sent with the export request is the company file location itself.
        LocalDatabaseFingerprint = localCompanyFileLocation;
        _localOrganisationId = localOrganisationId;
        _serviceFactory = serviceFactory;
        _sessionFactory = sessionFactory;
        _downloadedDatapackImporter = downloadedDatapackImporter;
        _syncStateStore = syncStateStore;
        _attachmentStore = attachmentStore;
        _sourceDialect = sourceDialect;
        _canChooseProvider = string.Equals(sourceDialect, "none", StringComparison.Ordinal);
        _desktopChannel = desktopChannel;
        _qboDownloadedEvidenceImporter = qboDownloadedEvidenceImporter;
        // CanSyncNow is a computed property, so relaying the command's CanExecuteChanged is what
        // lets bindings to CanSyncNow refresh.
        SyncNowCommand.CanExecuteChanged += (_, _) => OnPropertyChanged(nameof(CanSyncNow));
        // While this runs, OnSelectedProviderChanged returns early unless provider choice is
        // allowed. For "none", IsQbo is false and the value stays "Xero", so no change event fires
        // at all.
        SelectedProvider = IsQbo ? "QuickBooks" : "Xero";
        foreach (var environment in GardeVoSourceEndpointCatalog.SelectableEnvironments(desktopChannel))
        {
            EnvironmentChoices.Add(environment.ToString());
        }
        // A header whose environment is Unspecified does not pin anything.
        _sourceEndpointIsPinned = pinnedCompanyHeader is not null && pinnedCompanyHeader.SourceEnvironment != JalsavoSourceEnvironment.Unspecified;
        // Indexing requires the catalog to yield at least one environment for the channel.
        SelectedEnvironment = EnvironmentChoices[0];
        RefreshRegionChoices();
        if (_sourceEndpointIsPinned)
        {
            // The non-null assertion holds because _sourceEndpointIsPinned is true only when the
            // header exists and its environment is not Unspecified.
            _sourceEndpointProfile = GardeVoSourceEndpointCatalog.FromPinnedHeader(pinnedCompanyHeader!);
            ApplySourceEndpointProfile();
        }
        else ClearSourceEndpointProfile();
        // With no pinned header, the profile is null here because RefreshRegionChoices cleared it,
        // so the user is first told to pick a connection.
        StatusMessage = _sourceEndpointProfile is null
            ? "Choose a GardeVo connection before signing in."
            : IsQbo
                ? "Sign in to GardeVo, choose the QuickBooks organisation for this Jalsavo file, then connect and download."
                : "Sign in to GardeVo, choose the Xero organisation for this Jalsavo file, then connect and download.";
    }

    /// <summary>
    /// Reads a pinned header only when the company file already exists; a new file starts unpinned.
    /// The dialect enum is mapped to the strings this class compares on, with any value other than
    /// QuickBooksOnline or None becoming "xero-blue".
    /// </summary>
    public static GardeVoBridgeConnectionDialogViewModel CreateLive(
        string localCompanyName,
        string localCompanyFileLocation,
        Guid localOrganisationId,
        JalsavoSourceDialect sourceDialect = JalsavoSourceDialect.XeroBlue)
    {
        LocalCompanyFileHeader? pinnedCompanyHeader = null;
        if (File.Exists(localCompanyFileLocation))
        {
            var database = new LocalCompanyFileDatabase(localCompanyFileLocation);
            pinnedCompanyHeader = database.GetHeader();
        }
        var productSourceDialect = sourceDialect switch
        {
            JalsavoSourceDialect.QuickBooksOnline => "qbo",
            JalsavoSourceDialect.None => "none",
            _ => "xero-blue"
        };
        return new GardeVoBridgeConnectionDialogViewModel(
            localCompanyName,
            localCompanyFileLocation,
            localOrganisationId,
            apiUri =>
            {
                // For dialect None the provider is inferred per call from the host. For example,
                // any host containing "qbo" in any case selects the QBO client; every other host
                // gets the Xero HTTP client. Each call creates a new HttpClient bound to that URI.
                var isQbo = sourceDialect == JalsavoSourceDialect.QuickBooksOnline ||
                            (sourceDialect == JalsavoSourceDialect.None &&
                             apiUri.Host.Contains("qbo", StringComparison.OrdinalIgnoreCase));
                var client = new HttpClient { BaseAddress = apiUri };
                IGardeVoBridgeClient bridgeClient = isQbo ? new QboGardeVoBridgeClient(client) : new HttpGardeVoBridgeClient(client);
                return new GardeVoBridgeConnectionFlowService(bridgeClient, DesktopAttachmentStore);
            },
            apiUri =>
            {
                var isQbo = sourceDialect == JalsavoSourceDialect.QuickBooksOnline ||
                            (sourceDialect == JalsavoSourceDialect.None &&
                             apiUri.Host.Contains("qbo", StringComparison.OrdinalIgnoreCase));
                // The requested scopes differ by provider. QBO adds attachment management and
                // operations read, while Xero asks for sync read instead. Both include
                // offline_access.
                var scopes = isQbo
                    ? "openid profile offline_access jalsavo.organisations.read jalsavo.attachments.manage jalsavo.operations.read jalsavo.evidence.read jalsavo.evidence.export jalsavo.sync.execute"
                    : "openid profile offline_access jalsavo.organisations.read jalsavo.evidence.read jalsavo.evidence.export jalsavo.sync.read jalsavo.sync.execute";
                return new GardeVoPartnerSessionService(
                    new OidcGardeVoPartnerAuthorizationClient(new GardeVoPartnerAuthorizationOptions(
                        apiUri,
                        new Uri("http://127.0.0.1:38101/callback/"),
                        isQbo ? "YOUR_QBO_DESKTOP_CLIENT_ID" : "YOUR_DESKTOP_CLIENT_ID",
                        scopes: scopes),
                        new LoopbackSystemBrowser()),
                    DesktopTokenStore);
            },
            new GardeVoBridgeDownloadedDatapackImportService(),
            new GardeVoEvidenceSyncStateStore(localCompanyFileLocation),
            DesktopAttachmentStore,
            productSourceDialect,
            new QboDownloadedEvidenceImportService(),
            GardeVoSourceEndpointCatalog.CurrentDesktopChannel,
            pinnedCompanyHeader);
    }

    public string SourceOrganisationLabel => IsQbo ? "QuickBooks Realm" : "Xero tenant";
    public string ProviderName => IsQbo ? "QuickBooks" : "Xero";
    public bool IsQbo => string.Equals(_sourceDialect, "qbo", StringComparison.Ordinal);

    public bool WasDownloadedDatapackImported { get; private set; }
    public bool HasOrganisations => Organisations.Count > 0;

    public bool IsSourceBound => SourceBinding?.IsBound == true;
    public bool IsSourceUnbound => !IsSourceBound;
    public bool IsBoundSignedOut => IsSourceBound && !IsAuthenticated;
    /// <summary>
    /// IsBoundReady and IsBoundReconnectRequired split the bound, signed-in state. For example, a
    /// bound file whose stored attachment was not Active has a null _activeAttachment, so reconnect
    /// is required. A binding that demands full revalidation also forces reconnect, even when an
    /// attachment exists.
    /// </summary>
    public bool IsBoundReady => IsSourceBound && IsAuthenticated && _activeAttachment is not null && SourceBinding?.RequiresFullRevalidation != true;
    public bool IsBoundReconnectRequired => IsSourceBound && IsAuthenticated && (_activeAttachment is null || SourceBinding?.RequiresFullRevalidation == true);
    public string SourceEnvironmentLabel => _sourceEndpointProfile?.Environment.ToString() ?? "Not selected";
    public string SourceInstanceId => _sourceEndpointProfile?.SourceInstanceId ?? "Choose a connection";
    public string SourceEnvironmentDisclosure => _sourceEndpointProfile?.Disclosure ?? "No GardeVo server is selected.";
    /// <summary>
    /// The environment picker also needs more than one environment, so a channel offering a single
    /// environment never shows a choice.
    /// </summary>
    public bool CanChooseEnvironment => _canChooseProvider && !_sourceEndpointIsPinned && !IsAuthenticated && !IsConnected && EnvironmentChoices.Count > 1;
    /// <summary>
    /// Region stays selectable while disconnected, or while connected to a file that is already
    /// source-bound. Being signed in or pinned always locks it.
    /// </summary>
    public bool CanChooseRegion => !_sourceEndpointIsPinned && !IsAuthenticated && (!IsConnected || IsSourceBound);

    public string ProvisioningSummary => IsQbo
        ? "NZ and AU endpoints are being provisioned."
        : "UK, NZ and AU production connections are available.";

    public bool CanChooseProvider => _canChooseProvider && !_sourceEndpointIsPinned && !IsAuthenticated && !IsConnected;

    /// <summary>
    /// Sign-in requires an absolute https URI; any other scheme keeps the command disabled.
    /// </summary>
    public bool CanLoadOrganisations =>
        !IsBusy &&
        Uri.TryCreate(ApiBaseUrl, UriKind.Absolute, out var uri) &&
        uri.Scheme == Uri.UriSchemeHttps;

    /// <summary>
    /// Connecting needs a token from a prior sign-in and an organisation whose own IsConnected flag
    /// is set. CanConnect does not check the scheme itself.
    /// </summary>
    public bool CanConnect =>
        !IsBusy &&
        Uri.TryCreate(ApiBaseUrl, UriKind.Absolute, out _) &&
        !string.IsNullOrWhiteSpace(_accessToken) &&
        SelectedOrganisation is not null && SelectedOrganisation.IsConnected;

    public bool CanConfirmDownloadedDatapackImport =>
        !IsBusy &&
        IsDownloadedDatapackImportWarningOpen &&
        _pendingDownloadedDatapackImport is not null &&
        _pendingDownloadedDatapackImport.CanImport;

    public bool CanCancelOperation => IsBusy;
    public bool CanDisconnect => !IsBusy && IsAuthenticated;
    public bool CanSignOut => !IsBusy && IsAuthenticated;
    /// <summary>
    /// Sync now requires a completed initial import, a sync state store, an attachment and a token,
    /// and it stays disabled while the binding demands full revalidation.
    /// </summary>
    public bool CanSyncNow =>
        !IsBusy &&
        IsAuthenticated &&
        WasDownloadedDatapackImported &&
        _syncStateStore is not null &&
        _activeAttachment is not null &&
        SourceBinding?.RequiresFullRevalidation != true &&
        !string.IsNullOrWhiteSpace(_accessToken);

    /// <summary>
    /// Restores persisted state before any sign-in. For QBO, a stored attachment counts as active
    /// whatever its status; for Xero, only an Active one counts. The binding attachment is kept
    /// only when an evidence frontier exists, and that frontier also marks the initial import as
    /// done.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        if (_attachmentStore is not null)
        {
            var attachment = await _attachmentStore.GetAttachmentAsync(_localOrganisationId, cancellationToken);
            var syncState = _syncStateStore is null
                ? null
                : await _syncStateStore.GetStateAsync(_localOrganisationId, cancellationToken);
            _hasAcceptedEvidenceFrontier = HasAcceptedEvidenceFrontier(syncState);
            _sourceBindingAttachment = _hasAcceptedEvidenceFrontier ? attachment : null;
            _activeAttachment = IsQbo || attachment?.Status == GardeVoBridgeAttachmentStatus.Active ? attachment : null;
            IsConnected = _activeAttachment is not null;
            WasDownloadedDatapackImported = _hasAcceptedEvidenceFrontier;
            // Shows at most the first 18 characters of the cursor plus an ellipsis. A 40-character
            // cursor shows 18 characters; a 10-character cursor shows all 10, still followed by
            // the ellipsis.
            AcceptedCursorSummary = string.IsNullOrWhiteSpace(syncState?.AcceptedCursor)
                ? "Not established"
                : "Accepted · " + syncState.AcceptedCursor[..Math.Min(18, syncState.AcceptedCursor.Length)] + "…";
            if (_sourceBindingAttachment is not null)
            {
                AttachmentId = _sourceBindingAttachment.AttachmentId.ToString("D");
                XeroTenantId = _sourceBindingAttachment.SourceOrganisationRef ?? _sourceBindingAttachment.XeroTenantId.ToString("D");
            }
        }
        // The binding is refreshed after the attachment fields are set, because the projection
        // reads the stored attachment and the sync state directly.
        await RefreshSourceBindingAsync(cancellationToken);
        await RefreshSyncActivityAsync(cancellationToken);
        RefreshPublishingDiagnostics();
        if (IsSourceBound) StatusMessage = "This company is bound to its canonical accounting source. Sign in to check for updates.";
    }

    /// <summary>
    /// Xero needs a non-blank accepted cursor. QBO also counts an accepted QBO source identity
    /// stored in the company file, and that file is opened only when the cursor is blank.
    /// </summary>
    private bool HasAcceptedEvidenceFrontier(GardeVoEvidenceSyncState? syncState) =>
        !string.IsNullOrWhiteSpace(syncState?.AcceptedCursor) ||
        (IsQbo && new LocalCompanyFileDatabase(LocalCompanyFileLocation!).GetAcceptedQboSourceIdentity() is not null);

    [RelayCommand(CanExecute = nameof(CanLoadOrganisations))]
    private async Task LoadOrganisationsAsync()
    {
        if (!Uri.TryCreate(ApiBaseUrl, UriKind.Absolute, out var apiBaseUri))
        {
            StatusMessage = "Check the GardeVo API URL.";
            return;
        }

        // Clears sign-in state before the browser opens, so a failed or cancelled sign-in leaves
        // the dialog signed out with no organisations listed.
        using var operation = BeginOperation();
        IsBusy = true;
        IsConnected = false;
        IsAuthenticated = false;
        SelectedOrganisation = null;
        _accessToken = null;
        Organisations.Clear();
        OnPropertyChanged(nameof(HasOrganisations));
        StatusMessage = "Opening GardeVo in your browser. Complete sign-in, MFA, and consent there...";

        try
        {
            var service = _serviceFactory(EnsureTrailingSlash(apiBaseUri));
            // forceInteractive: true always goes through the browser, even when the token store
            // already holds tokens for this organisation.
            var tokens = await _sessionFactory(EnsureTrailingSlash(apiBaseUri)).GetTokensAsync(_localOrganisationId, forceInteractive: true, operation.Token);
            var organisations = await service.ListOrganisationsAsync(tokens.AccessToken, operation.Token);
            // The token is stored only after the organisation list succeeded; a failure above
            // leaves _accessToken null and connect disabled.
            _accessToken = tokens.AccessToken;
            foreach (var organisation in organisations)
            {
                Organisations.Add(GardeVoBridgeOrganisationOptionViewModel.From(organisation));
            }
            IsAuthenticated = true;
            if (_attachmentStore is not null)
            {
                var attachment = await _attachmentStore.GetAttachmentAsync(_localOrganisationId, operation.Token);
                var syncState = _syncStateStore is null
                    ? null
                    : await _syncStateStore.GetStateAsync(_localOrganisationId, operation.Token);
                _hasAcceptedEvidenceFrontier = HasAcceptedEvidenceFrontier(syncState);
                _sourceBindingAttachment = _hasAcceptedEvidenceFrontier ? attachment : null;
                // Unlike InitializeAsync, only an Active attachment counts here, whichever
                // provider is selected.
                _activeAttachment = attachment?.Status == GardeVoBridgeAttachmentStatus.Active ? attachment : null;
                if (_activeAttachment is not null)
                {
                    AttachmentId = _activeAttachment.AttachmentId.ToString("D");
                    XeroTenantId = _activeAttachment.SourceOrganisationRef ?? _activeAttachment.XeroTenantId.ToString("D");
                    IsConnected = true;
                    if (_syncStateStore is not null)
                    {
                        WasDownloadedDatapackImported = _hasAcceptedEvidenceFrontier;
                        await RefreshSyncActivityAsync(operation.Token);
                        SyncNowCommand.NotifyCanExecuteChanged();
                    }
                }
            }
            // Selection priority: the organisation matching the file's binding, then the first one
            // GardeVo marks connected, then the first in the list, else null.
            SelectedOrganisation = FindBoundOrganisation()
                ?? Organisations.FirstOrDefault(organisation => organisation.IsConnected)
                ?? Organisations.FirstOrDefault();
            await RefreshSourceBindingAsync(operation.Token);
            OnPropertyChanged(nameof(HasOrganisations));
            ConnectAndDownloadCommand.NotifyCanExecuteChanged();
            StatusMessage = Organisations.Count == 0
                ? "GardeVo sign-in succeeded, but no organisations are available for this user."
                : IsSourceBound
                    ? _activeAttachment is null
                        ? "GardeVo sign-in succeeded. Reconnect the preserved source attachment to continue."
                        : "GardeVo sign-in succeeded. The canonical source is ready to check for updates."
                    : "GardeVo sign-in succeeded. Choose the organisation that belongs to this Jalsavo file.";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "GardeVo sign-in was cancelled. No connection was changed.";
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or HttpRequestException)
        {
            StatusMessage = $"GardeVo sign-in failed: {exception.Message}";
        }
        finally
        {
            // The using above disposes the source, so the field is dropped here to keep
            // CancelOperation and the next BeginOperation away from it.
            _operationCancellation = null;
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanConnect))]
    private async Task ConnectAndDownloadAsync()
    {
        if (!Uri.TryCreate(ApiBaseUrl, UriKind.Absolute, out var apiBaseUri) ||
            SelectedOrganisation is null ||
            string.IsNullOrWhiteSpace(_accessToken))
        {
            StatusMessage = "Sign in and choose a connected GardeVo organisation first.";
            return;
        }

        // Rebinding guard. A company file whose evidence came from one source organisation must
        // not receive evidence from another one. QBO compares both the GardeVo company id and
        // the realm id against the identity stored in the file.
        if (IsQbo)
        {
            var database = new LocalCompanyFileDatabase(LocalCompanyFileLocation!);
            database.OpenExisting();
            var acceptedQboIdentity = database.GetAcceptedQboSourceIdentity();
            if (acceptedQboIdentity is not null &&
                (acceptedQboIdentity.GardeVoCompanyId != SelectedOrganisation.GardeVoOrganisationId ||
                 !string.Equals(acceptedQboIdentity.RealmId, SelectedOrganisation.SourceOrganisationRef, StringComparison.Ordinal)))
            {
                StatusMessage = $"This Jalsavo company file is already bound to QBO realm {acceptedQboIdentity.RealmId}. " +
                    $"The selected organisation uses realm {SelectedOrganisation.SourceOrganisationRef}. " +
                    "Choose the original QuickBooks company or create a separate Jalsavo company file.";
                return;
            }
        }
        else if (_hasAcceptedEvidenceFrontier && _sourceBindingAttachment is not null &&
                 !MatchesSourceBinding(SelectedOrganisation, _sourceBindingAttachment))
        {
            StatusMessage = $"This Jalsavo company file is already bound to {ProviderName} organisation {_sourceBindingAttachment.OrganisationName ?? _sourceBindingAttachment.GardeVoOrganisationId.ToString()}. " +
                "Choose the original company or create a separate Jalsavo company file.";
            return;
        }

        using var operation = BeginOperation();
        IsBusy = true;
        IsConnected = false;
        StatusMessage = "Creating the Jalsavo attachment and requesting the initial export...";
        var initialImportCompleted = false;

        try
        {
            // Unlike sign-in, this does not force the browser; the session service is expected to
            // reuse or refresh the stored tokens.
            var tokens = await _sessionFactory(EnsureTrailingSlash(apiBaseUri)).GetTokensAsync(_localOrganisationId, cancellationToken: operation.Token);
            _accessToken = tokens.AccessToken;
            // A file bound to Xero evidence continues from its accepted cursor, the only window the
            // landing committer accepts.
            var acceptedCursor = IsQbo || _syncStateStore is null ? null : (await _syncStateStore.GetStateAsync(_localOrganisationId, operation.Token))?.AcceptedCursor;
            var result = await _serviceFactory(EnsureTrailingSlash(apiBaseUri)).ConnectAndDownloadInitialExportAsync(
                new GardeVoBridgeAuthenticatedInitialExportRequest(
                    EnsureTrailingSlash(apiBaseUri),
                    tokens.AccessToken,
                    _localOrganisationId,
                    SelectedOrganisation.GardeVoOrganisationId,
                    LocalDatabaseFingerprint!,
                    DefaultDownloadDirectory(),
                    SelectedOrganisation.SourceDialect,
                    SelectedOrganisation.SourceOrganisationRef,
                    acceptedCursor),
                operation.Token);

            AttachmentId = result.Attachment.AttachmentId.ToString("D");
            XeroTenantId = result.Attachment.SourceOrganisationRef ?? result.Attachment.XeroTenantId.ToString("D");
            ExportJobId = result.ExportJob.JobId.ToString("D");
            // A null path means the export job was accepted but nothing was downloaded yet;
            // PrepareDownloadedDatapackImportAsync then skips the import.
            DownloadedFilePath = result.DownloadedFilePath ?? "Export accepted; download will be available after processing.";
            _lastDownloadedExport = result;
            _activeAttachment = result.Attachment;
            IsConnected = true;

            // Depending on provider and preparation, this imports at once, pauses for
            // confirmation, or only reports the download. Only an import that ran sets
            // WasDownloadedDatapackImported.
            await PrepareDownloadedDatapackImportAsync(result);
            if (WasDownloadedDatapackImported)
            {
                _sourceBindingAttachment = result.Attachment;
                _hasAcceptedEvidenceFrontier = true;
            }
            // CancellationToken.None keeps a late cancel from skipping the binding refresh after
            // an import has already landed.
            await RefreshSourceBindingAsync(CancellationToken.None);
            initialImportCompleted = WasDownloadedDatapackImported;
        }
        catch (OperationCanceledException)
        {
            DownloadedDatapackImportStatus = "Export/download cancelled";
            StatusMessage = "The GardeVo export wait was cancelled. The durable job can be resumed by retrying this connection.";
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or ArgumentException or HttpRequestException or IOException or System.Text.Json.JsonException)
        {
            StatusMessage = $"GardeVo connection failed: {exception.Message}";
        }
        finally
        {
            _operationCancellation = null;
            IsBusy = false;
        }

        // Raised after the finally block, so handlers observe IsBusy as false and the operation
        // field cleared.
        if (initialImportCompleted) NotifyInitialImportCompleted();
    }

    [RelayCommand(CanExecute = nameof(CanCancelOperation))]
    private void CancelOperation() => _operationCancellation?.Cancel();

    [RelayCommand(CanExecute = nameof(CanSyncNow))]
    private async Task SyncNowAsync()
    {
        if (_syncStateStore is null || _activeAttachment is null || string.IsNullOrWhiteSpace(_accessToken) ||
            !Uri.TryCreate(ApiBaseUrl, UriKind.Absolute, out var apiBaseUri))
        {
            StatusMessage = "Complete the initial GardeVo import before checking for updates.";
            return;
        }

        using var operation = BeginOperation();
        IsBusy = true;
        SyncStage = "Restoring GardeVo authorisation";
        StatusMessage = "Checking GardeVo for new evidence and importing the verified incremental window...";
        var landedNewVersions = false;

        try
        {
            // A local copy is taken so the whole run, including the confirmation pulls, uses one
            // attachment even if the field changes. The guard above ensures it is non-null.
            var attachment = _activeAttachment;
            var tokens = await _sessionFactory(EnsureTrailingSlash(apiBaseUri)).GetTokensAsync(_localOrganisationId, cancellationToken: operation.Token);
            _accessToken = tokens.AccessToken;
            SyncStage = "Discovering remote evidence";
            var result = await RunEvidenceSyncAsync(attachment, tokens.AccessToken, apiBaseUri, operation.Token);
            // Counts only the main pull here. The confirmation callback below can also set the
            // flag, which raises EvidenceLanded once after the run.
            landedNewVersions = result.Landing.NewRecordCount > 0;
            SyncStage = "Verifying inbound evidence";
            ExportJobId = result.Pull.ExportJobId.ToString("D");
            DownloadedFilePath = result.Pull.DownloadedFilePath;
            ShowImportSummary(result.Landing);
            WasDownloadedDatapackImported = true;
            DownloadedDatapackImportStatus = result.Landing.IncomingRecordCount == 0
                ? "Verified · no source changes"
                : $"Complete · {result.Landing.ExistingRecordCount:N0} already present · {result.Landing.NewRecordCount:N0} new temporal version(s)";
            ImportSummaryElapsed = "Verified during atomic landing";
            var localDatabase = new LocalCompanyFileDatabase(LocalCompanyFileLocation!);
            var sourceDialect = IsQbo ? "QBO" : "XB";
            var tenantId = attachment.SourceOrganisationRef ?? attachment.XeroTenantId.ToString("D");
            // Eligible local contacts and sales invoices are queued for this attachment before the
            // publishing cycle dispatches them. The short dialect codes "QBO" and "XB" and the
            // tenant reference identify the target source.
            var publishingCandidates = new ProviderPublishingCandidateService(localDatabase, localDatabase);
            publishingCandidates.QueueEligibleContacts(_localOrganisationId, attachment.AttachmentId);
            publishingCandidates.QueueEligibleSalesInvoices(_localOrganisationId, attachment.AttachmentId, sourceDialect, tenantId);
            var publishingHttpClient = new HttpClient { BaseAddress = EnsureTrailingSlash(apiBaseUri) };
            IGardeVoPublishingClient publishingClient = IsQbo
                ? new QboGardeVoBridgeClient(publishingHttpClient)
                : new HttpGardeVoBridgeClient(publishingHttpClient);
            var publishingSync = await new GardeVoPublishingSyncCycle(localDatabase, publishingClient, localDatabase).RunAsync(
                _localOrganisationId,
                attachment.AttachmentId,
                sourceDialect,
                tenantId,
                tokens.AccessToken,
                async cancellationToken =>
                {
                    // The summary below reports what this sync landed, not the confirmation pull.
                    var confirmation = await RunEvidenceSyncAsync(attachment, tokens.AccessToken, apiBaseUri, cancellationToken);
                    landedNewVersions |= confirmation.Landing.NewRecordCount > 0;
                },
                operation.Token,
                stage => SyncStage = stage switch
                {
                    GardeVoPublishingSyncStage.Dispatching => "Publishing local outcomes",
                    GardeVoPublishingSyncStage.RepairingOutcome => "Recovering ambiguous outcomes",
                    GardeVoPublishingSyncStage.BootstrappingEvidence => "Pulling confirmation evidence",
                    GardeVoPublishingSyncStage.Reconciling => "Verifying provider confirmation",
                    GardeVoPublishingSyncStage.Complete => "Complete",
                    _ => SyncStage
                });
            await RefreshSyncActivityAsync(CancellationToken.None);
            await RefreshSourceBindingAsync(CancellationToken.None);
            var importSummary = result.Landing.NewRecordCount == 0
                ? $"GardeVo is up to date · {result.Landing.ExistingRecordCount:N0} source row(s) already present."
                : $"GardeVo update complete · {result.Landing.ExistingRecordCount:N0} already present · {result.Landing.NewRecordCount:N0} new temporal version(s).";
            // Publishing counts are appended only when any of them is non-zero. For example,
            // dispatched 2 and confirmed 1 adds the full "Attempted … failed" sentence; all zeros
            // leaves just the import summary.
            StatusMessage = publishingSync.DispatchedCount == 0 && publishingSync.ConfirmedCount == 0 && publishingSync.AwaitingConfirmationCount == 0 && publishingSync.FailedCount == 0
                ? importSummary
                : $"{importSummary} Attempted {publishingSync.DispatchedCount:N0}; confirmed {publishingSync.ConfirmedCount:N0}; awaiting evidence {publishingSync.AwaitingConfirmationCount:N0}; failed {publishingSync.FailedCount:N0}.";
        }
        catch (OperationCanceledException)
        {
            SyncStage = "Cancelled";
            StatusMessage = "GardeVo update cancelled. The previously accepted cursor was preserved.";
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or HttpRequestException or ArgumentException)
        {
            var presentation = GardeVoSyncFailurePresentation.Create(SyncStage, exception);
            SyncStage = presentation.Stage;
            StatusMessage = presentation.Message;
        }
        finally
        {
            _operationCancellation = null;
            IsBusy = false;
        }

        // Raised after the finally block, so handlers run with IsBusy already false.
        if (landedNewVersions) EvidenceLanded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Runs one evidence pull for the attachment. QBO uses the QBO sync service, which needs the
    /// concrete company-file state store and the QBO importer. Xero uses an orchestrator that lands
    /// through a gateway keyed by the attachment's organisation and tenant.
    /// </summary>
    private async Task<GardeVoEvidenceSyncResult> RunEvidenceSyncAsync(
        GardeVoBridgeAttachmentIdentity attachment,
        string accessToken,
        Uri apiBaseUri,
        CancellationToken cancellationToken)
    {
        var request = new GardeVoEvidenceSyncRequest(
            _localOrganisationId,
            attachment.AttachmentId,
            accessToken,
            DefaultDownloadDirectory());
        if (IsQbo)
        {
            // A missing or different store type throws InvalidOperationException, which
            // SyncNowAsync turns into a staged failure message.
            if (_syncStateStore is not GardeVoEvidenceSyncStateStore stateStore)
            {
                throw new InvalidOperationException("QBO update requires the company-file evidence state store.");
            }
            var qboService = new QboGardeVoEvidenceSyncService(
                stateStore,
                _serviceFactory(EnsureTrailingSlash(apiBaseUri)),
                _qboDownloadedEvidenceImporter!);
            return await qboService.RunAsync(request, LocalCompanyFileLocation!, cancellationToken);
        }

        // The Xero landing gateway is keyed by the GardeVo organisation id and the Xero tenant
        // id of the captured attachment.
        var landingGateway = new GardeVoEvidenceLandingGateway(
            _localOrganisationId,
            LocalCompanyFileLocation!,
            attachment.GardeVoOrganisationId,
            attachment.XeroTenantId);
        var serviceFactory = _serviceFactory(EnsureTrailingSlash(apiBaseUri));
        var orchestrator = new GardeVoEvidenceSyncOrchestrator(
            _syncStateStore!,
            serviceFactory,
            landingGateway);
        return await orchestrator.RunAsync(request, cancellationToken);
    }

    /// <summary>
    /// Disconnects in two steps: the remote attachment first, then the local OAuth session.
    /// attachmentRevoked lets the failure path tell the user which step completed. With no active
    /// attachment, only the session is revoked.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDisconnect))]
    private async Task DisconnectAsync()
    {
        if (!Uri.TryCreate(ApiBaseUrl, UriKind.Absolute, out var apiBaseUri))
        {
            StatusMessage = "Check the GardeVo API URL.";
            return;
        }

        using var operation = BeginOperation();
        IsBusy = true;
        StatusMessage = "Disconnecting the durable GardeVo company attachment, then revoking local authorisation...";
        var attachmentRevoked = false;
        try
        {
            var session = _sessionFactory(EnsureTrailingSlash(apiBaseUri));
            var attachment = _activeAttachment;
            if (attachment is not null)
            {
                var tokens = await session.GetTokensAsync(_localOrganisationId, cancellationToken: operation.Token);
                var response = await _serviceFactory(EnsureTrailingSlash(apiBaseUri)).DisconnectAttachmentAsync(
                    attachment.AttachmentId,
                    tokens.AccessToken,
                    operation.Token);
                attachmentRevoked = true;
                if (_attachmentStore is not null)
                {
                    // The remote response's status and time are written back so later loads see
                    // the attachment as no longer active.
                    await _attachmentStore.SaveAttachmentAsync(attachment with
                    {
                        Status = response.Status,
                        UpdatedUtc = response.UpdatedUtc
                    }, operation.Token);
                }
            }
            await session.DisconnectAsync(_localOrganisationId, operation.Token);
            _accessToken = null;
            _activeAttachment = null;
            _lastDownloadedExport = null;
            IsAuthenticated = false;
            IsConnected = false;
            Organisations.Clear();
            SelectedOrganisation = null;
            OnPropertyChanged(nameof(HasOrganisations));
            // Imported evidence and the binding attachment are not removed; the refresh reloads
            // the binding from the stores, so the file can stay bound.
            await RefreshSourceBindingAsync(operation.Token);
            StatusMessage = "GardeVo is disconnected. Imported accounting evidence remains in this company file.";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "GardeVo disconnect was cancelled.";
        }
        catch (Exception exception) when (exception is InvalidOperationException or HttpRequestException)
        {
            // Once the remote attachment is gone, local state is cleared even though session
            // revocation failed, so the dialog stops acting on a dead attachment.
            if (attachmentRevoked)
            {
                _accessToken = null;
                _activeAttachment = null;
                _lastDownloadedExport = null;
                IsAuthenticated = false;
                IsConnected = false;
                StatusMessage = $"The GardeVo company attachment was disconnected, but OAuth revocation could not be confirmed: {exception.Message}";
            }
            else StatusMessage = $"GardeVo company disconnect failed; the durable attachment remains active: {exception.Message}";
        }
        finally
        {
            _operationCancellation = null;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Revokes only the local session. _activeAttachment is kept, so after the next sign-in the
    /// same attachment can be used again without reconnecting.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSignOut))]
    private async Task SignOutAsync()
    {
        if (!Uri.TryCreate(ApiBaseUrl, UriKind.Absolute, out var apiBaseUri))
        {
            StatusMessage = "Check the GardeVo API URL.";
            return;
        }
        using var operation = BeginOperation();
        IsBusy = true;
        StatusMessage = "Signing out of GardeVo...";
        try
        {
            await _sessionFactory(EnsureTrailingSlash(apiBaseUri)).DisconnectAsync(_localOrganisationId, operation.Token);
            _accessToken = null;
            IsAuthenticated = false;
            Organisations.Clear();
            SelectedOrganisation = null;
            OnPropertyChanged(nameof(HasOrganisations));
            await RefreshSourceBindingAsync(operation.Token);
            StatusMessage = "Signed out of GardeVo. This company remains bound to " + (SourceBinding?.ExternalOrganisationName ?? "its accounting source") + ".";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "GardeVo sign-out was cancelled.";
        }
        catch (Exception exception) when (exception is InvalidOperationException or HttpRequestException)
        {
            StatusMessage = $"GardeVo sign-out failed: {exception.Message}";
        }
        finally
        {
            _operationCancellation = null;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Imports the datapack that PrepareDownloadedDatapackImportAsync held back for confirmation.
    /// The import runs on the thread pool through Task.Run so the dialog stays responsive during a
    /// large import.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanConfirmDownloadedDatapackImport))]
    private async Task ConfirmDownloadedDatapackImportAsync()
    {
        if (_downloadedDatapackImporter is null || _pendingDownloadedDatapackImport is null)
        {
            IsDownloadedDatapackImportWarningOpen = false;
            DownloadedDatapackImportStatus = "No pending import";
            StatusMessage = "No pending GardeVo datapack import is available.";
            return;
        }

        IsBusy = true;
        StatusMessage = "Importing the downloaded GardeVo datapack into the current company file...";
        DownloadedDatapackImportStatus = "Importing downloaded datapack";
        var initialImportCompleted = false;

        try
        {
            // The field is re-read under a throw so the lambda captures a non-null local rather
            // than the mutable field.
            var pendingImport = _pendingDownloadedDatapackImport
                ?? throw new InvalidOperationException("No pending GardeVo datapack import is available.");
            var result = await Task.Run(() => _downloadedDatapackImporter.Import(pendingImport));
            await CompleteDownloadedDatapackImportAsync(result, confirmed: true);
            initialImportCompleted = WasDownloadedDatapackImported;
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            DownloadedDatapackImportStatus = "Import failed";
            StatusMessage = $"Downloaded datapack import failed: {exception.Message}";
        }
        finally
        {
            IsBusy = false;
        }

        if (initialImportCompleted) NotifyInitialImportCompleted();
    }

    /// <summary>
    /// The flag makes the event fire at most once per instance, even when both the connect path and
    /// the confirm path complete an import.
    /// </summary>
    private void NotifyInitialImportCompleted()
    {
        if (_initialImportCompletionNotified) return;
        _initialImportCompletionNotified = true;
        InitialImportCompleted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Discards the pending preparation. The downloaded file and the attachment stay as they are,
    /// and WasDownloadedDatapackImported is unchanged.
    /// </summary>
    [RelayCommand]
    private void CancelDownloadedDatapackImport()
    {
        _pendingDownloadedDatapackImport = null;
        IsDownloadedDatapackImportWarningOpen = false;
        DownloadedDatapackImportStatus = "Downloaded but not imported";
        StatusMessage = "GardeVo is attached and the initial export was downloaded. Import was cancelled before changing the current company file.";
        ConfirmDownloadedDatapackImportCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Chooses among three outcomes for a Xero download: report only, when no importer or file
    /// exists; pause for confirmation, or block when the preparation cannot import; otherwise
    /// import at once. QBO downloads are handed to the QBO path.
    /// </summary>
    private async Task PrepareDownloadedDatapackImportAsync(GardeVoBridgeInitialExportResult result)
    {
        if (IsQbo)
        {
            await ImportDownloadedQboWindowAsync(result);
            return;
        }
        if (_downloadedDatapackImporter is null || string.IsNullOrWhiteSpace(result.DownloadedFilePath))
        {
            DownloadedDatapackImportStatus = "Downloaded";
            StatusMessage = "GardeVo is attached and the initial Jalsavo export has been downloaded.";
            return;
        }

        var preparation = await _downloadedDatapackImporter.PrepareAsync(
            new GardeVoBridgeDownloadedDatapackImportRequest(
                LocalCompanyFileLocation!,
                result.DownloadedFilePath,
                result.Attachment.GardeVoOrganisationId,
                result.Attachment.XeroTenantId));

        if (preparation.RequiresConfirmation)
        {
            // A blocked preparation is not kept, so the confirm command stays disabled while the
            // dialog shows the blocking reason above the warnings.
            _pendingDownloadedDatapackImport = preparation.CanImport ? preparation : null;
            DownloadedDatapackImportWarningTitle = preparation.CanImport
                ? "Confirm downloaded datapack import"
                : "Downloaded datapack cannot be imported here";
            DownloadedDatapackImportWarningMessage = preparation.CanImport
                ? preparation.WarningSummary
                : preparation.BlockingReason + Environment.NewLine + preparation.WarningSummary;
            DownloadedDatapackImportStatus = preparation.CanImport
                ? "Import pending confirmation"
                : "Import blocked";
            IsDownloadedDatapackImportWarningOpen = true;
            StatusMessage = preparation.CanImport
                ? "GardeVo export downloaded. Import is paused because the current company file needs confirmation."
                : "GardeVo export downloaded, but the current company file cannot receive this datapack.";
            ConfirmDownloadedDatapackImportCommand.NotifyCanExecuteChanged();
            return;
        }

        DownloadedDatapackImportStatus = "Importing downloaded datapack";
        StatusMessage = "Importing the downloaded GardeVo datapack into the current company file...";
        var importResult = await Task.Run(() => _downloadedDatapackImporter.Import(preparation));
        await CompleteDownloadedDatapackImportAsync(importResult, confirmed: false);
    }

    /// <summary>
    /// Records the QBO download as a "FullLatest" sync run, imports it, and then either fails the
    /// run and rethrows or completes it with the cursor the import accepted. The rethrow reaches
    /// ConnectAndDownloadAsync, whose catch shows the exception message.
    /// </summary>
    private async Task ImportDownloadedQboWindowAsync(GardeVoBridgeInitialExportResult result)
    {
        if (_qboDownloadedEvidenceImporter is null || string.IsNullOrWhiteSpace(result.DownloadedFilePath))
        {
            DownloadedDatapackImportStatus = "Downloaded but QBO import is unavailable";
            StatusMessage = "The QBO evidence window was downloaded, but the QBO importer is unavailable.";
            return;
        }
        DownloadedDatapackImportStatus = "Verifying QBO evidence";
        StatusMessage = "Verifying and importing the downloaded QBO evidence window...";
        QboDownloadedEvidenceImportResult import;
        // The download is recorded as a full run, as Sync now records its pulls, so the accounting
        // gate advances that run's accepted cursor and the history lists it.
        var stateStore = _syncStateStore as GardeVoEvidenceSyncStateStore;
        // Without the concrete state store, no run is recorded, but the import still proceeds.
        var run = stateStore is null ? null : await stateStore.BeginRunAsync(_localOrganisationId, result.Attachment.AttachmentId, "FullLatest", null, DateTime.UtcNow, CancellationToken.None);
        try
        {
            import = await _qboDownloadedEvidenceImporter.ImportAsync(LocalCompanyFileLocation!, result.DownloadedFilePath);
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or IOException)
        {
            // The connection's failure message tells why the window was refused.
            DownloadedDatapackImportStatus = "Import refused";
            if (run is not null) await stateStore!.FailRunAsync(run.RunId, exception.GetType().Name, exception.Message, DateTime.UtcNow, CancellationToken.None);
            throw;
        }
        if (run is not null) await stateStore!.CompleteRunAfterVerifiedCursorAdvanceAsync(run.RunId, _localOrganisationId, import.AcceptedCursor, result.ExportJob.JobId, import.ImportId, DateTime.UtcNow, CancellationToken.None);
        WasDownloadedDatapackImported = true;
        ImportSummaryTitle = $"Verified {import.IncomingEvidenceObjectCount:N0} QBO evidence object(s)";
        ImportSummarySourceRows = $"{import.IncomingEvidenceObjectCount:N0}";
        // Already present is incoming minus new. For example, 120 incoming objects with 20 new
        // snapshots shows 100.
        ImportSummaryAlreadyPresent = $"{import.IncomingEvidenceObjectCount - import.NewSnapshotCount:N0}";
        ImportSummaryNewVersions = $"{import.NewSnapshotCount:N0}";
        ImportSummarySnapshots = $"{import.ProjectedRecordCount:N0}";
        ImportSummaryEvidenceChecks = $"{import.AccountingCheckCount:N0}";
        ImportSummaryElapsed = "Verified during atomic landing";
        IsImportSummaryVisible = true;
        DownloadedDatapackImportStatus = $"Accounting verified · {import.NewSnapshotCount:N0} new temporal version(s)";
        StatusMessage = "GardeVo is attached, and the QBO evidence window was downloaded, verified, and imported.";
        // Writes the endpoint profile into the company file header and locks the provider,
        // environment and region choices.
        PinCurrentSourceInstance();
        await RefreshSyncActivityAsync(CancellationToken.None);
        SyncNowCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Shared finish for the immediate and the confirmed Xero import. It shows the summary, commits
    /// the export window as the accepted cursor, pins the endpoint and refreshes the binding.
    /// </summary>
    private async Task CompleteDownloadedDatapackImportAsync(
        GardeVoBridgeDownloadedDatapackImportResult import,
        bool confirmed)
    {
        _pendingDownloadedDatapackImport = null;
        IsDownloadedDatapackImportWarningOpen = false;
        WasDownloadedDatapackImported = true;
        if (_activeAttachment is not null)
        {
            _sourceBindingAttachment = _activeAttachment;
            _hasAcceptedEvidenceFrontier = true;
        }
        ShowImportSummary(new GardeVoEvidenceLandingResult(
            import.ImportId, import.IncomingSourceRecordCount, import.ExistingSourceRecordCount,
            import.NewEntitySnapshotCount));
        ImportSummarySnapshots = $"{import.SnapshotCount:N0}";
        // Evidence checks are the new stream outcomes plus the new field coverage entries; for
        // example, 3 and 12 show 15.
        ImportSummaryEvidenceChecks = $"{import.NewStreamOutcomeCount + import.NewFieldCoverageCount:N0}";
        ImportSummaryElapsed = FormatElapsed(import.Elapsed);
        IsImportSummaryVisible = true;
        DownloadedDatapackImportStatus =
            $"Complete · {import.ExistingSourceRecordCount:N0} already present · {import.NewEntitySnapshotCount:N0} new temporal version(s)";
        StatusMessage = confirmed
            ? "GardeVo is attached, the initial export was downloaded, and the confirmed datapack import completed."
            : "GardeVo is attached, and the initial Jalsavo export has been downloaded and imported into the current company file.";
        if (_syncStateStore is not null && _lastDownloadedExport is not null)
        {
            var exportJob = _lastDownloadedExport.ExportJob;
            // The throw comes after the import and summary above, so the company file holds the
            // imported data while no cursor is committed for it.
            if (string.IsNullOrWhiteSpace(exportJob.WindowEndCursor))
                throw new InvalidDataException("GardeVo completed the initial export without a resumable cursor.");
            // The committer records the export window from start to end cursor against the job and
            // the import, and that end cursor is what a later connect or sync resumes from.
            var committer = new GardeVoEvidenceLandingCommitter(_syncStateStore);
            await committer.CommitAsync(new GardeVoEvidenceLandedExport(
                    _localOrganisationId,
                    _lastDownloadedExport.Attachment.AttachmentId,
                    exportJob.Mode.ToString(),
                    exportJob.WindowStartCursor,
                    exportJob.WindowEndCursor,
                    exportJob.JobId,
                    import.ImportId),
                CancellationToken.None);
            await RefreshSyncActivityAsync(CancellationToken.None);
        }
        PinCurrentSourceInstance();
        SyncNowCommand.NotifyCanExecuteChanged();
        ConfirmDownloadedDatapackImportCommand.NotifyCanExecuteChanged();
        await RefreshSourceBindingAsync(CancellationToken.None);
    }

    /// <summary>
    /// Fills only the row counts and title. The callers set the snapshot, check and elapsed fields,
    /// which differ between landing results and datapack imports.
    /// </summary>
    private void ShowImportSummary(GardeVoEvidenceLandingResult import)
    {
        ImportSummaryTitle = $"Processed {import.IncomingRecordCount:N0} source row(s)";
        ImportSummarySourceRows = $"{import.IncomingRecordCount:N0}";
        ImportSummaryAlreadyPresent = $"{import.ExistingRecordCount:N0}";
        ImportSummaryNewVersions = $"{import.NewRecordCount:N0}";
        IsImportSummaryVisible = true;
    }

    /// <summary>
    /// Below one second it shows milliseconds with a floor of 1, so 0.3 ms shows "1 ms" and 450 ms
    /// shows "450 ms". Otherwise it shows seconds to one decimal, so 2.345 s shows "2.3 s".
    /// Separators follow the current culture.
    /// </summary>
    private static string FormatElapsed(TimeSpan elapsed) =>
        elapsed.TotalSeconds < 1
            ? $"{Math.Max(1, elapsed.TotalMilliseconds):N0} ms"
            : $"{elapsed.TotalSeconds:N1} s";

    private GardeVoBridgeOrganisationOptionViewModel? FindBoundOrganisation()
    {
        if (_sourceBindingAttachment is null) return null;
        return Organisations.FirstOrDefault(organisation => MatchesSourceBinding(organisation, _sourceBindingAttachment));
    }

    /// <summary>
    /// The binding falls back to its Xero tenant GUID in "D" format when it has no source
    /// reference. Ordinal comparison makes the match case-sensitive.
    /// </summary>
    private static bool MatchesSourceBinding(GardeVoBridgeOrganisationOptionViewModel organisation, GardeVoBridgeAttachmentIdentity binding) =>
        organisation.GardeVoOrganisationId == binding.GardeVoOrganisationId &&
        string.Equals(
            organisation.SourceOrganisationRef,
            binding.SourceOrganisationRef ?? binding.XeroTenantId.ToString("D"),
            StringComparison.Ordinal);

    private async Task RefreshSourceBindingAsync(CancellationToken cancellationToken)
    {
        // With an attachment store, the stored record wins over the in-memory field, so a status
        // saved by Disconnect is reflected in the projection.
        var storedAttachment = _attachmentStore is null
            ? _sourceBindingAttachment
            : await _attachmentStore.GetAttachmentAsync(_localOrganisationId, cancellationToken);
        var syncState = _syncStateStore is null
            ? null
            : await _syncStateStore.GetStateAsync(_localOrganisationId, cancellationToken);
        SourceBinding = _bindingProjectionService.Build(
            LocalCompanyFileLocation,
            _sourceDialect,
            storedAttachment,
            syncState,
            IsAuthenticated);
    }

    /// <summary>
    /// Rebuilds the run history and summaries from the state store; without a store it does
    /// nothing.
    /// </summary>
    private async Task RefreshSyncActivityAsync(CancellationToken cancellationToken)
    {
        if (_syncStateStore is null) return;
        var syncState = await _syncStateStore.GetStateAsync(_localOrganisationId, cancellationToken);
        AcceptedCursorSummary = string.IsNullOrWhiteSpace(syncState?.AcceptedCursor)
            ? "Not established"
            : "Accepted · " + syncState.AcceptedCursor[..Math.Min(18, syncState.AcceptedCursor.Length)] + "…";
        SyncRuns.Clear();
        var runs = await _syncStateStore.ListRunsAsync(_localOrganisationId, cancellationToken);
        foreach (var run in runs)
        {
            SyncRuns.Add(GardeVoEvidenceSyncRunViewModel.From(run));
        }
        // The store lists the newest run first.
        var latestRun = runs.FirstOrDefault();
        var latestCompleted = runs.FirstOrDefault(run => run.Status == GardeVoEvidenceSyncRunStatus.Completed);
        var latestFailed = runs.FirstOrDefault(run => run.Status == GardeVoEvidenceSyncRunStatus.Failed);
        LastSyncSummary = latestRun is null
            ? "No sync runs recorded"
            : $"Last sync {latestRun.Status} · {latestRun.Mode} · {latestRun.StartedAtUtc.ToLocalTime():g}";
        LastExportResult = latestCompleted is null
            ? string.Empty
            : $"Export {latestCompleted.ExportJobId:D} landed as import {latestCompleted.DatapackImportId:D}";
        LastStableArtefacts = latestCompleted is null
            ? string.Empty
            : "Accepted cursor " + (latestCompleted.CandidateEndCursor ?? syncState?.AcceptedCursor ?? "-");
        LastStableArtefactRoot = latestCompleted is null ? string.Empty : "Downloads in " + DefaultDownloadDirectory();
        // An error shows only when the newest run is the failed one. For example, runs ordered
        // Completed then Failed show no error, because a later success supersedes the failure.
        LastSyncError = latestFailed is null || latestFailed != latestRun
            ? string.Empty
            : $"{latestFailed.ErrorCode}: {latestFailed.ErrorMessage}";
        // Matches on the run view model's Status text, so it must equal the enum name exactly.
        var lastSuccessfulRun = SyncRuns.FirstOrDefault(run => run.Status == GardeVoEvidenceSyncRunStatus.Completed.ToString());
        LastSuccessfulSyncSummary = lastSuccessfulRun is null
            ? "No completed evidence sync"
            : lastSuccessfulRun.CompletedAt + " · " + lastSuccessfulRun.Mode;
        RefreshPublishingDiagnostics();
    }

    /// <summary>
    /// Summarises queued, waiting, failed and conflicting local publishing operations from the
    /// company file. It resets to "No local publishing activity" when the file is missing or
    /// nothing has been queued.
    /// </summary>
    private void RefreshPublishingDiagnostics()
    {
        if (string.IsNullOrWhiteSpace(LocalCompanyFileLocation) || !File.Exists(LocalCompanyFileLocation))
        {
            PublishingDiagnosticsSummary = "No local publishing activity";
            PublishingTaskSummary = string.Empty;
            return;
        }
        var projection = new ProviderPublishingStatusProjectionService(new LocalCompanyFileDatabase(LocalCompanyFileLocation))
            .Load(_localOrganisationId);
        // The upload error is set before the empty check, so it is cleared even when the
        // projection has no operations.
        GardeVoUploadError = projection.FailedOrBlocked == 0
            ? string.Empty
            : $"{projection.FailedOrBlocked:N0} local change(s) could not be published to GardeVo.";
        if (projection.Total == 0)
        {
            PublishingDiagnosticsSummary = "No local publishing activity";
            PublishingTaskSummary = string.Empty;
            return;
        }
        var oldestWaiting = projection.OldestOpenOperationAge is null
            ? "none waiting"
            : "oldest waiting " + FormatElapsed(projection.OldestOpenOperationAge.Value);
        var confirmationLatency = projection.AverageConfirmationLatency is null
            ? "no confirmed latency"
            : "confirmation avg " + FormatElapsed(projection.AverageConfirmationLatency.Value);
        PublishingDiagnosticsSummary =
            $"Publishing · {projection.Pending:N0} queued · {projection.AwaitingConfirmation:N0} awaiting evidence · {projection.FailedOrBlocked:N0} blocked/failed · {projection.OpenTasks:N0} tasks · {oldestWaiting} · {confirmationLatency} · {projection.RetryCount:N0} retries · {projection.ConflictCount:N0} conflicts · {projection.ThrottleCount:N0} throttles · {projection.UnknownOutcomeCount:N0} unknown outcomes";
        PublishingTaskSummary = string.Join(Environment.NewLine, projection.OpenTaskSummaries);
    }

    /// <summary>
    /// The computed availability and binding properties raise no change events of their own, so
    /// this handler and the two below forward notifications whenever their inputs change.
    /// </summary>
    partial void OnIsConnectedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanChooseProvider));
        OnPropertyChanged(nameof(CanChooseEnvironment));
        OnPropertyChanged(nameof(CanChooseRegion));
        OnPropertyChanged(nameof(IsBoundReady));
        OnPropertyChanged(nameof(IsBoundReconnectRequired));
    }

    partial void OnIsAuthenticatedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanChooseProvider));
        OnPropertyChanged(nameof(CanChooseEnvironment));
        OnPropertyChanged(nameof(CanChooseRegion));
        OnPropertyChanged(nameof(IsBoundSignedOut));
        OnPropertyChanged(nameof(IsBoundReady));
        OnPropertyChanged(nameof(IsBoundReconnectRequired));
    }

    partial void OnSourceBindingChanged(CanonicalSourceBindingProjection? value)
    {
        OnPropertyChanged(nameof(IsSourceBound));
        OnPropertyChanged(nameof(IsSourceUnbound));
        OnPropertyChanged(nameof(CanChooseRegion));
        OnPropertyChanged(nameof(IsBoundSignedOut));
        OnPropertyChanged(nameof(IsBoundReady));
        OnPropertyChanged(nameof(IsBoundReconnectRequired));
        SyncNowCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedOrganisationChanged(GardeVoBridgeOrganisationOptionViewModel? value) => ConnectAndDownloadCommand.NotifyCanExecuteChanged();

    /// <summary>
    /// When provider choice is locked, the bound value still changes but the dialect does not.
    /// Otherwise it switches the dialect and rebuilds regions, which also clears the endpoint and
    /// ApiBaseUrl.
    /// </summary>
    partial void OnSelectedProviderChanged(string value)
    {
        if (!CanChooseProvider) return;
        _sourceDialect = string.Equals(value, "QuickBooks", StringComparison.Ordinal)
            ? "qbo"
            : "xero-blue";
        RefreshRegionChoices();
        StatusMessage = "Choose a GardeVo connection before signing in.";
        OnPropertyChanged(nameof(IsQbo));
        OnPropertyChanged(nameof(ProviderName));
        OnPropertyChanged(nameof(SourceOrganisationLabel));
        OnPropertyChanged(nameof(ProvisioningSummary));
    }

    /// <summary>
    /// Ignored once pinned. Otherwise it resolves the new region to an endpoint, or clears it when
    /// the region is null.
    /// </summary>
    partial void OnSelectedRegionChanged(string? value)
    {
        if (_sourceEndpointIsPinned) return;
        UpdateApiBaseUrl();
        StatusMessage = _sourceEndpointProfile is null
            ? "Choose a GardeVo connection before signing in."
            : IsQbo
                ? "Sign in to GardeVo, choose the QuickBooks organisation for this Jalsavo file, then connect and download."
                : "Sign in to GardeVo, choose the Xero organisation for this Jalsavo file, then connect and download.";
    }

    partial void OnSelectedEnvironmentChanged(string value)
    {
        if (_sourceEndpointIsPinned) return;
        RefreshRegionChoices();
    }

    /// <summary>
    /// UK is always offered; NZ and AU are added only for Xero in Production. Resetting
    /// SelectedRegion forces a fresh choice, and the explicit clear covers pinned files, where the
    /// region handler returns early.
    /// </summary>
    private void RefreshRegionChoices()
    {
        RegionChoices.Clear();
        RegionChoices.Add("UK");
        if (!IsQbo && SelectedSourceEnvironment == JalsavoSourceEnvironment.Production)
        {
            RegionChoices.Add("NZ");
            RegionChoices.Add("AU");
        }
        SelectedRegion = null;
        ClearSourceEndpointProfile();
    }

    private void UpdateApiBaseUrl()
    {
        if (string.IsNullOrWhiteSpace(SelectedRegion))
        {
            ClearSourceEndpointProfile();
            return;
        }
        _sourceEndpointProfile = ResolveSelectedEndpoint();
        ApplySourceEndpointProfile();
    }

    /// <summary>
    /// An environment string that cannot be parsed falls back to Production.
    /// </summary>
    private JalsavoSourceEnvironment SelectedSourceEnvironment =>
        Enum.TryParse<JalsavoSourceEnvironment>(SelectedEnvironment, out var environment)
            ? environment
            : JalsavoSourceEnvironment.Production;

    private GardeVoSourceEndpointProfile? ResolveSelectedEndpoint() => GardeVoSourceEndpointCatalog.Resolve(
        _desktopChannel,
        SelectedSourceEnvironment,
        IsQbo ? JalsavoSourceDialect.QuickBooksOnline : JalsavoSourceDialect.XeroBlue,
        SelectedRegion);

    /// <summary>
    /// A null profile is handled as a clear. For a pinned profile, the environment picker is also
    /// set to match the profile, and its change handler returns early because the profile is
    /// pinned.
    /// </summary>
    private void ApplySourceEndpointProfile()
    {
        if (_sourceEndpointProfile is null)
        {
            ClearSourceEndpointProfile();
            return;
        }
        ApiBaseUrl = _sourceEndpointProfile.ApiBaseUri.AbsoluteUri;
        if (_sourceEndpointIsPinned)
        {
            SelectedEnvironment = _sourceEndpointProfile.Environment.ToString();
        }
        OnPropertyChanged(nameof(SourceEnvironmentLabel));
        OnPropertyChanged(nameof(SourceInstanceId));
        OnPropertyChanged(nameof(SourceEnvironmentDisclosure));
        OnPropertyChanged(nameof(CanChooseEnvironment));
    }

    private void ClearSourceEndpointProfile()
    {
        _sourceEndpointProfile = null;
        ApiBaseUrl = string.Empty;
        OnPropertyChanged(nameof(SourceEnvironmentLabel));
        OnPropertyChanged(nameof(SourceInstanceId));
        OnPropertyChanged(nameof(SourceEnvironmentDisclosure));
        OnPropertyChanged(nameof(CanChooseEnvironment));
        OnPropertyChanged(nameof(CanChooseRegion));
    }

    /// <summary>
    /// Records provider, environment, instance id and API URI in the company file, so the next
    /// constructor reads them through FromPinnedHeader. It does nothing when the file or the
    /// profile is missing.
    /// </summary>
    private void PinCurrentSourceInstance()
    {
        if (!File.Exists(LocalCompanyFileLocation) || _sourceEndpointProfile is null) return;
        var database = new LocalCompanyFileDatabase(LocalCompanyFileLocation!);
        database.AssignSourceInstance(
            IsQbo ? JalsavoSourceDialect.QuickBooksOnline : JalsavoSourceDialect.XeroBlue,
            _sourceEndpointProfile.Environment,
            _sourceEndpointProfile.SourceInstanceId,
            _sourceEndpointProfile.ApiBaseUri);
        _sourceEndpointIsPinned = true;
        OnPropertyChanged(nameof(CanChooseProvider));
        OnPropertyChanged(nameof(CanChooseEnvironment));
        OnPropertyChanged(nameof(CanChooseRegion));
    }

    /// <summary>
    /// Cancels and disposes any earlier source before starting a new one, so at most one operation
    /// holds a live token. Callers dispose the returned source with using.
    /// </summary>
    private CancellationTokenSource BeginOperation()
    {
        _operationCancellation?.Cancel();
        _operationCancellation?.Dispose();
        _operationCancellation = new CancellationTokenSource();
        return _operationCancellation;
    }

    /// <summary>
    /// A base URI must end with "/" for HttpClient to resolve relative paths beneath it; without it
    /// the last path segment is replaced. For example, a base ending in /api becomes /api/, and a
    /// URI that already ends with "/" is returned as an equal new URI.
    /// </summary>
    private static Uri EnsureTrailingSlash(Uri uri) =>
        new(uri.AbsoluteUri.EndsWith("/", StringComparison.Ordinal) ? uri.AbsoluteUri : uri.AbsoluteUri + "/", UriKind.Absolute);

    /// <summary>
    /// Downloads go under the user's roaming application data folder, in
    /// Jalsavo\GardeVoBridgeDownloads, whichever company file is open.
    /// </summary>
    private static string DefaultDownloadDirectory() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Jalsavo",
            "GardeVoBridgeDownloads");
}
