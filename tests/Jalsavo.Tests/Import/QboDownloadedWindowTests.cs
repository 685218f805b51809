/*
 * Covers landing a QBO evidence window written by `QboEvidenceWindowTests.WriteWindow` in three
 * ways. The download import service takes it as a zip and refuses an entry that climbs out of the
 * target. The shell's datapack import command turns it into a new QBO company, with the Sync and
 * Dashboard views checked. The window reader refuses a run package whose hash no longer matches.
 */
using System.IO.Compression;
using Avalonia.Headless.XUnit;
using Jalsavo.App.Services;
using Jalsavo.App.ViewModels;
using Jalsavo.Import.Qbo;
using Jalsavo.Persistence.Sqlite;

namespace Jalsavo.Tests.Import;

public sealed class QboDownloadedWindowTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("jalsavo-qbo-download-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task ADownloadedWindowZipLandsAndAnUnsafeEntryIsRefused()
    {
        var window = QboEvidenceWindowTests.WriteWindow(_root, agedReceivablesTotal: "100.00");
        var zip = Path.Combine(_root, "window.zip");
        ZipFile.CreateFromDirectory(window, zip);
        var companyPath = Path.Combine(_root, "qbo.jalsavo");
        // The company file is created first, because the service imports into an existing company
        // file path.
        new LocalCompanyFileDatabase(companyPath).OpenOrCreate("Qbo Co", "qbo-co");

        await new QboDownloadedEvidenceImportService().ImportAsync(companyPath, zip);

        Assert.Equal("realm-1", new LocalCompanyFileDatabase(companyPath).GetAcceptedQboSourceIdentity()?.RealmId);
        var unsafeZip = Path.Combine(_root, "unsafe.zip");
        // The only entry is named "../escaped.json", which points outside the folder it would be
        // extracted to, so the import must throw `InvalidDataException`.
        using (var archive = ZipFile.Open(unsafeZip, ZipArchiveMode.Create))
        {
            using var writer = new StreamWriter(archive.CreateEntry("../escaped.json").Open());
            writer.Write("{}");
        }

        await Assert.ThrowsAsync<InvalidDataException>(() => new QboDownloadedEvidenceImportService().ImportAsync(companyPath, unsafeZip));
    }

    [AvaloniaFact]
    public async Task AWindowFolderChosenAsADownloadedFolderBecomesAQboCompany()
    {
        var shell = new MainWindowViewModel(Path.Combine(_root, "recent.txt"), Path.Combine(_root, "demo.jalsavo"));
        shell.OpenGardeVoImportSourcePickerHandlerAsync = _ => Task.FromResult<string?>(QboEvidenceWindowTests.WriteWindow(_root, agedReceivablesTotal: "100.00"));
        // The save handler uses the suggested name as given, which is how the test sees the
        // company file named after the realm.
        shell.SaveCompanyFilePickerHandlerAsync = name => Task.FromResult<string?>(Path.Combine(_root, name));

        await shell.ImportDatapackCommand.ExecuteAsync(null);

        Assert.Equal("Imported and verified 1 QBO run(s); accepted cursor advanced.", shell.WorkItemWorkflowGuidance);
        Assert.Equal("quickbooks-realm-1.jalsavo", Path.GetFileName(shell.CompanyFileLocation));
        Assert.Equal("1001", Assert.Single(shell.GetSectionRows("Sales")).Reference);
        // The Sync workspace shows the window's organisation, sync and cursor.
        var header = new LocalCompanyFileDatabase(shell.CompanyFileLocation).GetHeader();
        // Builds a live Sync view model from the reopened company file's header; the empty
        // callback ignores whatever it is passed.
        using var sync = new SyncWorkspaceViewModel(GardeVoBridgeConnectionDialogViewModel.CreateLive(shell.CompanyFileName, shell.CompanyFileLocation, header.CompanyGuid, header.SourceDialect), _ => { });
        await sync.InitializeAsync();
        Assert.Equal("Bound to QBO realm realm-1", sync.StatusTitle);
        Assert.EndsWith(" · FullLatest", sync.Connection.LastSuccessfulSyncSummary);
        // The cursor summary is cut short and ends with an ellipsis.
        Assert.Equal("Accepted · 2026-07-09T10:00:0…", sync.Connection.AcceptedCursorSummary);
        shell.SetCurrentSection("Dashboard");
        shell.Dashboard.Refresh();
        var p = shell.Dashboard.Projection!;
        // Receivables show one open item of 100, from the aged receivables total given to
        // `WriteWindow`; payables show one item of 40.
        Assert.Equal((100m, 1, 40m, 1), (p.Receivables.OpenAmount, p.Receivables.OpenCount, p.Payables.OpenAmount, p.Payables.OpenCount));
    }

    [Fact]
    public async Task ARunPackageThatNoLongerMatchesItsHashIsRefused()
    {
        var window = QboEvidenceWindowTests.WriteWindow(_root, agedReceivablesTotal: "100.00");
        var package = Directory.GetFiles(window, "*.zip").Single();
        // Appending text to the run package changes its hash, so the reader must refuse the window
        // and name the QBO run package in its error.
        await File.AppendAllTextAsync(package, "tampered");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new QboEvidenceWindowReader().ReadAsync(window));

        Assert.Contains("QBO run package", error.Message);
    }
}
