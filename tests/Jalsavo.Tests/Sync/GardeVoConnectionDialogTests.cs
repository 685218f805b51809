/*
 * Tests the bridge connection dialog's view model end to end over HTTPS on loopback.
 * InitializeAsync writes a one-journal backup and a QBO evidence window into a temporary folder,
 * starts StandInServer on a free port to serve them, and points the program at it through the
 * desktop-channel and bridge-URL environment variables. Each test calls OpenDialogAsync to create
 * or reopen a company file and build the view model with its flow, session, import and sync-state
 * services. It then drives the commands (sign-in, connect and download, confirm import, sync now,
 * sign out, disconnect, cancel) and checks the status text together with what
 * LocalCompanyFileDatabase reads back. Because of IAsyncLifetime, xUnit runs InitializeAsync
 * before each test and DisposeAsync after it.
 */
using System.Net;
using System.Net.Sockets;
using Jalsavo.App.Services;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Jalsavo.App.ViewModels;
using Jalsavo.App.Views;
using Jalsavo.Application.Contacts;
using Jalsavo.Application.Sync;
using Jalsavo.Domain.Identity;
using Jalsavo.Domain.Organisations;
using Jalsavo.Domain.Security;
using Jalsavo.Integration.GardeVo;
using Jalsavo.Persistence.Sqlite;
using Jalsavo.Stubs;
using Jalsavo.Tests.Import;
using Microsoft.AspNetCore.Builder;

namespace Jalsavo.Tests.Sync;

/// <summary>
/// The GardeVo connection dialog driven through its view model against the bridge and sign-in
/// stand-ins on loopback, on a company file the test creates.
/// </summary>
public sealed class GardeVoConnectionDialogTests : IAsyncLifetime
{
    private readonly string _folder = Directory.CreateTempSubdirectory("jalsavo-sync-").FullName;
    /// <summary>
    /// The same attachment store is passed to both the flow service and the view model, and it
    /// lasts for the whole test, so a dialog reopened on the same file sees the earlier attachment.
    /// </summary>
    private readonly InMemoryGardeVoBridgeAttachmentStore _attachments = new();
    /// <summary>
    /// The server stays null until InitializeAsync has started it, which is why DisposeAsync checks
    /// it before stopping.
    /// </summary>
    private WebApplication? _standIn;
    private string _backupPath = "";
    private string _window = "";

    public async Task InitializeAsync()
    {
        _backupPath = Path.Combine(_folder, "backup.xml");
        // The journal debits account 610 with 110 and credits 200 with −110, so it balances to
        // zero. The Replace adds OrgID 7, which reappears in the organisation label "Test Co Ltd
        // (7)", and a fresh tenant id to the backup's metadata.
        await File.WriteAllTextAsync(_backupPath, GardeVoBackupTestData.Backup(GardeVoBackupTestData.Journal(1, ("610", "Accounts Receivable", 110m), ("200", "Sales", -110m)))
            .Replace("<GardeVoMetadata>", $"<GardeVoMetadata><OrgID>7</OrgID><XeroTenantId>{Guid.NewGuid()}</XeroTenantId>"));
        // The evidence window is written with an aged-receivables total of 100.00 and served for
        // the QBO path.
        _window = QboEvidenceWindowTests.WriteWindow(_folder, agedReceivablesTotal: "100.00");
        // Port 0 lets the operating system choose a free port, which is read back from the
        // server's URLs once it has started.
        _standIn = await StandInServer.StartAsync(["--xml", _backupPath, "--qbo-window", _window, "--qbo-name", "Qbo Co",
            "--port", "0", "--trust-user-store", "true", "--cert-dir", _folder]);
        // The program finds the bridge through the desktop channel's setting, never a fixed address.
        Environment.SetEnvironmentVariable("JALSAVO_DESKTOP_CHANNEL", "Uat");
        var port = new Uri(_standIn.Urls.First()).Port;
        // Both base URLs end in a slash, so the relative paths the HTTP clients request resolve
        // under /xb/ or /qbo/ instead of replacing the last segment.
        Environment.SetEnvironmentVariable("JALSAVO_GARDEVO_LOCAL_XB_URL", $"https://127.0.0.1:{port}/xb/");
        Environment.SetEnvironmentVariable("JALSAVO_GARDEVO_LOCAL_QBO_URL", $"https://127.0.0.1:{port}/qbo/");
    }

    public async Task DisposeAsync()
    {
        if (_standIn is not null) await _standIn.StopAsync();
        // The variables are cleared, so that nothing run later in the process is pointed at the
        // stopped server.
        Environment.SetEnvironmentVariable("JALSAVO_GARDEVO_LOCAL_XB_URL", null);
        Environment.SetEnvironmentVariable("JALSAVO_GARDEVO_LOCAL_QBO_URL", null);
        Environment.SetEnvironmentVariable("JALSAVO_DESKTOP_CHANNEL", null);
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task SignInConnectConfirmImportSyncSignOutAndDisconnect()
    {
        var (vm, path, org) = await OpenDialogAsync(withLocalContact: true);

        await vm.LoadOrganisationsCommand.ExecuteAsync(null);
        // The status message is passed as the assertion message, so a failed sign-in reports why
        // it failed.
        Assert.True(vm.IsAuthenticated, vm.StatusMessage);
        Assert.Equal("Test Co Ltd (7)", Assert.Single(vm.Organisations).DisplayName);

        // The file already holds a local contact, so the downloaded datapack waits for confirmation.
        await vm.ConnectAndDownloadCommand.ExecuteAsync(null);
        Assert.True(vm.IsDownloadedDatapackImportWarningOpen, vm.StatusMessage);
        // Before confirmation, nothing may have been written: the file still holds no entity
        // snapshots.
        Assert.Equal(0, new LocalCompanyFileDatabase(path).CountEntitySnapshots());
        await vm.ConfirmDownloadedDatapackImportCommand.ExecuteAsync(null);
        Assert.True(vm.WasDownloadedDatapackImported, vm.StatusMessage);
        Assert.True(new LocalCompanyFileDatabase(path).CountEntitySnapshots() > 0);
        Assert.Equal(JalsavoDesktopChannel.Uat, GardeVoSourceEndpointCatalog.CurrentDesktopChannel);
        // Once the import is confirmed, the file's header records the bridge base URL that the
        // view model used.
        Assert.Equal(vm.ApiBaseUrl, new LocalCompanyFileDatabase(path).GetHeader().SourceApiBaseUrl);

        // Sync now: an incremental pull of a later backup that changed the invoice and the customer,
        // then the publishing cycle sends the queued local contact and pulls again to confirm it.
        await File.WriteAllTextAsync(_backupPath, (await File.ReadAllTextAsync(_backupPath)).Replace("<Total>110</Total>", "<Total>132</Total>")
            .Replace("Acme Pty", "Acme Pty Ltd").Replace("2026-05-27T10:00:00Z", "2026-05-28T10:00:00Z"));
        // The workspace is built with a no-op navigation callback. The only thing counted from it
        // is CompanyDataChanged, which must fire exactly once for the sync.
        using var workspace = new SyncWorkspaceViewModel(vm, _ => { });
        var reloads = 0;
        workspace.CompanyDataChanged += (_, _) => reloads++;
        await vm.SyncNowCommand.ExecuteAsync(null);
        Assert.True(vm.SyncStage == "Complete", vm.StatusMessage);
        Assert.Contains(vm.RecentSyncRuns, run => run.Mode == "IncrementalSince" && run.Status == "Completed");
        Assert.StartsWith("Last sync Completed", vm.LastSyncSummary);
        // Three records already present and three new versions come from the rewritten backup. The
        // single attempted and confirmed operation is the local contact created in
        // OpenDialogAsync.
        Assert.Equal("GardeVo update complete · 3 already present · 3 new temporal version(s). Attempted 1; confirmed 1; awaiting evidence 0; failed 0.", vm.StatusMessage);
        Assert.Equal(1, reloads);
        // The bridge ran the contact and its next export shows it, so the contact is confirmed.
        var contact = Assert.Single(new LocalCompanyFileDatabase(path).ListProviderOperations(org));
        Assert.Equal(ProviderOutboundOperationStatuses.Confirmed, contact.Status);
        Assert.Single(new LocalCompanyFileDatabase(path).LoadProviderOutboundAttempts(contact.OperationId));

        await vm.SignOutCommand.ExecuteAsync(null);
        Assert.False(vm.IsAuthenticated);
        // Signing out drops authentication but leaves the file bound to its source.
        Assert.True(vm.IsSourceBound, vm.StatusMessage);

        await vm.LoadOrganisationsCommand.ExecuteAsync(null);
        // The test signs in again before disconnecting, and after the disconnect the dialog must
        // be neither connected nor authenticated.
        await vm.DisconnectCommand.ExecuteAsync(null);
        Assert.False(vm.IsConnected || vm.IsAuthenticated);
        Assert.StartsWith("GardeVo is disconnected.", vm.StatusMessage);

        // Reconnecting the bound file asks for the export that continues from its accepted cursor.
        await vm.LoadOrganisationsCommand.ExecuteAsync(null);
        await vm.ConnectAndDownloadCommand.ExecuteAsync(null);
        await vm.ConfirmDownloadedDatapackImportCommand.ExecuteAsync(null);
        Assert.Equal("GardeVo is attached, the initial export was downloaded, and the confirmed datapack import completed.", vm.StatusMessage);
    }

    [AvaloniaFact]
    public async Task TheShellsSyncListsFollowTheConnectionItsRunsAndItsDisconnect()
    {
        var (vm, path, _) = await OpenDialogAsync(withLocalContact: false);
        // The shell view model uses the same test folder for its recent list and demo path, and
        // opening the dialog's file must report success.
        var shell = new MainWindowViewModel(Path.Combine(_folder, "recent.txt"), Path.Combine(_folder, "demo.jalsavo"));
        Assert.True(shell.OpenCompanyFileAtPath(path, false));
        // The shell's SetCurrentSection and ShowSyncConnection are handed to the workspace, which
        // is how the shell's Sync and Dashboard rows follow the dialog.
        using var workspace = new SyncWorkspaceViewModel(vm, shell.SetCurrentSection, shell.ShowSyncConnection);

        await vm.LoadOrganisationsCommand.ExecuteAsync(null);
        await vm.ConnectAndDownloadCommand.ExecuteAsync(null);
        await vm.SyncNowCommand.ExecuteAsync(null);

        var connection = Assert.Single(shell.GetSectionRows("Sync:Connections"));
        // The connection row carries the organisation name listed by the bridge in its Amount
        // column, which differs from the file's own company name.
        Assert.Equal(("Test Co Ltd", "Connected"), (connection.Amount, connection.Status));
        // The same connection row also appears on the Dashboard under the SYNC-XERO reference.
        Assert.Equal(connection, shell.GetSectionRows("Dashboard").Single(row => row.Reference == "SYNC-XERO"));
        // Sync History rows map each run's Mode to Name and its Status to Status, in the same
        // order as RecentSyncRuns.
        Assert.Equal(vm.RecentSyncRuns.Select(run => (run.Mode, run.Status)), shell.GetSectionRows("Sync:Sync History").Select(row => (row.Name, row.Status)));
        shell.SetCurrentSection("Dashboard");
        // The dashboard is refreshed before its cards are read, and refreshed again after the
        // disconnect to pick up "Not connected".
        shell.Dashboard.Refresh();
        Assert.Equal("Connected", shell.Dashboard.SystemHealthStatusCards.Single(card => card.Title == "Sync").Status);

        await vm.DisconnectCommand.ExecuteAsync(null);
        Assert.Contains("attachment Revoked", workspace.StatusSummary);
        Assert.Equal(("Test Co Ltd", "Revoked"), (shell.GetSectionRows("Sync:Connections").Single().Amount, shell.GetSectionRows("Dashboard").Single(row => row.Reference == "SYNC-XERO").Status));
        shell.Dashboard.Refresh();
        Assert.Equal("Not connected", shell.Dashboard.SystemHealthStatusCards.Single(card => card.Title == "Sync").Status);
    }

    [Fact]
    public async Task AQboDownloadIsAnEvidenceWindowLandedThroughTheQboImporter()
    {
        // With qbo set, OpenDialogAsync uses QboGardeVoBridgeClient and the "qbo" provider key,
        // and the download goes through the QBO evidence importer.
        var (vm, path, _) = await OpenDialogAsync(withLocalContact: false, qbo: true);

        await vm.LoadOrganisationsCommand.ExecuteAsync(null);
        await vm.ConnectAndDownloadCommand.ExecuteAsync(null);

        Assert.True(vm.WasDownloadedDatapackImported, vm.StatusMessage);
        // realm-1 is the realm recorded in the evidence window, and the file keeps it as its
        // accepted QBO source identity.
        Assert.Equal("realm-1", new LocalCompanyFileDatabase(path).GetAcceptedQboSourceIdentity()?.RealmId);
        // Opened again, as the Sync workspace does, the file's accepted QBO window lets Sync now run.
        (vm, _, _) = await OpenDialogAsync(withLocalContact: false, qbo: true, path: path);
        var changed = new List<string?>();
        // Property names are recorded from here on, to prove that CanSyncNow is raised once
        // sign-in completes.
        vm.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        await vm.LoadOrganisationsCommand.ExecuteAsync(null);
        Assert.True(vm.SyncNowCommand.CanExecute(null), vm.StatusMessage);
        // The Sync workspace's Overview shows its Sync now button by this property.
        Assert.Contains(nameof(vm.CanSyncNow), changed);
        await vm.SyncNowCommand.ExecuteAsync(null);
        Assert.True(vm.SyncStage == "Complete", vm.StatusMessage);
        // The first download heads the history, and Sync now continues from its cursor.
        Assert.Equal(["IncrementalSince", "FullLatest"], vm.RecentSyncRuns.Select(run => run.Mode));
    }

    [Fact]
    public async Task ARefusedQboWindowSaysTheImportWasRefused()
    {
        var (vm, path, _) = await OpenDialogAsync(withLocalContact: false, qbo: true);
        await vm.LoadOrganisationsCommand.ExecuteAsync(null);
        // Appending bytes to the window's only zip makes its size differ from the manifest. The
        // import is therefore refused, and no QBO identity is stored.
        await File.AppendAllTextAsync(Directory.GetFiles(_window, "*.zip").Single(), "tampered");

        await vm.ConnectAndDownloadCommand.ExecuteAsync(null);

        Assert.EndsWith("size does not match its manifest.", vm.StatusMessage);
        Assert.Equal("Import refused", vm.DownloadedDatapackImportStatus);
        Assert.Null(new LocalCompanyFileDatabase(path).GetAcceptedQboSourceIdentity());
    }

    [Fact]
    public async Task AnExportThatFailsAtTheBridgeShowsItsErrorAndLeavesTheFileAlone()
    {
        var (vm, path, _) = await OpenDialogAsync(withLocalContact: false);
        await vm.LoadOrganisationsCommand.ExecuteAsync(null);
        // The backup stops reading after the organisation was listed, so the bridge fails the export.
        await File.WriteAllTextAsync(_backupPath, "<GardeVoBackup><broken>");

        await vm.ConnectAndDownloadCommand.ExecuteAsync(null);

        Assert.StartsWith("GardeVo connection failed:", vm.StatusMessage);
        Assert.False(vm.WasDownloadedDatapackImported);
        var database = new LocalCompanyFileDatabase(path);
        // When the export fails, the file holds no evidence state and its header's source
        // environment is still Unspecified.
        Assert.True(database.LoadEvidenceState().IsEmpty);
        Assert.Equal("Unspecified", database.GetHeader().SourceEnvironment.ToString());
    }

    [Fact]
    public async Task CancelStopsARunningSignIn()
    {
        // The browser callback does nothing, so sign-in waits for a callback that never comes. The
        // test starts sign-in, cancels it, and then awaits the task.
        var (vm, _, _) = await OpenDialogAsync(withLocalContact: false, browser: _ => { });

        var signIn = vm.LoadOrganisationsCommand.ExecuteAsync(null);
        vm.CancelOperationCommand.Execute(null);
        await signIn;

        Assert.False(vm.IsBusy || vm.IsAuthenticated);
        Assert.Equal("GardeVo sign-in was cancelled. No connection was changed.", vm.StatusMessage);
    }

    [AvaloniaFact]
    public async Task TheDialogWindowShowsTheConnectionPanelAndSyncHistory()
    {
        var (vm, _, _) = await OpenDialogAsync(withLocalContact: false);
        var window = new GardeVoBridgeConnectionDialogView { DataContext = vm };
        window.Show();

        var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(text => text.Text).ToList();
        Assert.Contains(vm.StatusMessage, texts);
        // The text shown for an empty sync history must appear in the window, along with the
        // current status message.
        Assert.Contains("No sync runs recorded", texts);
        window.Close();
    }

    /// <summary>Opens the dialog on a new company file, or again on the file at path.</summary>
    private async Task<(GardeVoBridgeConnectionDialogViewModel, string, Guid)> OpenDialogAsync(bool withLocalContact, Action<string>? browser = null, bool qbo = false, string? path = null)
    {
        // A null path is replaced with a new file name in the test folder, so the returned path
        // always names the file that was opened.
        var database = new LocalCompanyFileDatabase(path ??= Path.Combine(_folder, $"{Guid.NewGuid():N}.jalsavo"));
        // OpenOrCreate both creates a new file and reopens an existing one when a path is passed
        // in.
        database.OpenOrCreate("Test Co", "test-co");
        var header = database.GetHeader();
        if (withLocalContact)
        {
            // The organisation is built from the header's company GUID, and an owner membership is
            // added, so the contact is created in the file's own company and queued for sending.
            var company = new Organisation(new OrganisationId(header.CompanyGuid), "Test Co");
            var actor = UserId.New();
            var store = new SqliteJalsavoStore(path, company, new OrganisationMembership(company.Id, actor, JalsavoUserRole.Owner));
            await new ContactApplicationService(store).CreateContactAsync(new(company.Id.Value, actor.Value, "Ann Lee", "ann@example.test"));
        }

        var callback = new Uri($"http://{IPAddress.Loopback}:{FreePort()}/callback/");
        // Tokens are stored in a folder inside the test folder, so DisposeAsync deletes them with
        // everything else.
        var tokens = new SecureGardeVoPartnerTokenStore(Path.Combine(_folder, "tokens"), new byte[32]);
        // The flow and session factories receive the bridge's API base URI; qbo chooses both the
        // bridge client and the provider key.
        var vm = new GardeVoBridgeConnectionDialogViewModel(
            "Test Co", path, header.CompanyGuid,
            api => new GardeVoBridgeConnectionFlowService(
                qbo ? new QboGardeVoBridgeClient(new HttpClient { BaseAddress = api }) : new HttpGardeVoBridgeClient(new HttpClient { BaseAddress = api }), _attachments,
                new GardeVoBridgeExportPollingOptions(TimeSpan.FromMilliseconds(50), TimeSpan.FromSeconds(30))),
            api => new GardeVoPartnerSessionService(new OidcGardeVoPartnerAuthorizationClient(
                new GardeVoPartnerAuthorizationOptions(api, callback, "test-client", "openid offline_access jalsavo.sync.execute"),
                new LoopbackSystemBrowser(browser ?? (url => _ = FollowSignInAsync(url)))), tokens),
            new GardeVoBridgeDownloadedDatapackImportService(),
            new GardeVoEvidenceSyncStateStore(path),
            _attachments,
            qbo ? "qbo" : "xero-blue",
            new QboDownloadedEvidenceImportService(),
            desktopChannel: GardeVoSourceEndpointCatalog.CurrentDesktopChannel,
            pinnedCompanyHeader: header);
        // The Local environment and the UK region are chosen before InitializeAsync runs.
        vm.SelectedEnvironment = "Local";
        vm.SelectedRegion = "UK";
        await vm.InitializeAsync();
        return (vm, path, header.CompanyGuid);
    }

    /// <summary>Stands in for the browser: follows the sign-in's redirect back to the loopback callback.</summary>
    private static async Task FollowSignInAsync(string url)
    {
        // Automatic redirects are turned off, so the Location header can be read and then
        // requested separately, which delivers the sign-in result to the loopback callback.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var response = await http.GetAsync(url);
        await http.GetAsync(response.Headers.Location);
    }

    private static int FreePort()
    {
        // Binding to port 0 makes the operating system assign a free port; the port is read back
        // and the listener is stopped before the port is returned.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
