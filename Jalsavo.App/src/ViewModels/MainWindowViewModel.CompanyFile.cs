/*
 * Manages which company file the main window has open, and the start screen's list of recent
 * files. Picking a file, choosing a recent one, creating an empty company, importing a snapshot,
 * and opening or resetting the demo all end in OpenCompanyFileAtPath. That method validates the
 * file, swaps the shared database and accounting client, reloads the workspace and records the
 * file in the recent list. CloseCompany clears that state again, and deleting a file is refused
 * while it is the open company. The recent list lives in CompanyFiles and is written to a
 * tab-separated text file after each change.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalsavo.App.Services;
using Jalsavo.Application;
using Jalsavo.Application.Accounting;
using Jalsavo.Domain.Integration;
using Jalsavo.Domain.Identity;
using Jalsavo.Domain.Organisations;
using Jalsavo.Domain.Security;
using Jalsavo.Persistence.Sqlite;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// The start screen's company files: open, create, import, the demo company, close, rename,
/// delete and the recent list.
/// </summary>
public partial class MainWindowViewModel
{
    /// <summary>
    /// The demo file's default path is derived from this slug. The display name labels the seeded
    /// client before any file opens and is given to the demo file's header.
    /// </summary>
    private const string DemoCompanySlug = "demo-company-au";
    private const string DemoCompanyName = "Demo Company (AU)";

    /// <summary>
    /// Text file mirroring CompanyFiles: one line per company, holding location, name and the
    /// round-trip ("O") last-opened time, separated by tabs.
    /// </summary>
    private readonly string _recentCompaniesPath;
    private readonly string _demoCompanyPath;
    /// <summary>
    /// The open company file, or null while none is open. It is disposed when another file replaces
    /// it or the company closes, so only one file is held at a time.
    /// </summary>
    private LocalCompanyFileDatabase? _companyFileDatabase;
    /// <summary>
    /// Never null. Until a company file opens it points at the seeded demo store, and each
    /// successful open replaces it with a client over that file's SQLite store.
    /// </summary>
    private LocalAccountingClient _accountingClient;

    /// <summary>
    /// Default locations: the recent list goes in a Jalsavo folder under the user's application
    /// data folder, and the demo file goes at the default company-file path for the demo slug. The
    /// second constructor takes both paths directly.
    /// </summary>
    public MainWindowViewModel()
        : this(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jalsavo", "recent-companies.txt"),
            LocalCompanyFileDatabase.DefaultCompanyFilePath(DemoCompanySlug))
    {
    }

    public MainWindowViewModel(string recentCompaniesPath, string demoCompanyPath)
    {
        _recentCompaniesPath = recentCompaniesPath;
        _demoCompanyPath = demoCompanyPath;
        _accountingClient = new LocalAccountingClient(
            JalsavoDemoSeed.CreateStore(),
            JalsavoDemoSeed.OrganisationId.Value,
            JalsavoDemoSeed.UserId.Value,
            DemoCompanyName);
        // The window starts on the start screen. The new-company form is prefilled for an
        // Australian company whose financial year starts in month 7, with the first business
        // profile selected.
        IsStartScreenVisible = true;
        StartScreenStatus = "Open a company file or create one.";
        ResetLocalDemoCompanyLabel = "Reset demo company";
        NewCompanyOrganisationName = "New company";
        NewCompanyCountryRegion = "AU";
        NewCompanyBaseCurrency = "AUD";
        NewCompanyFinancialYearStart = "7";
        NewCompanyTaxModeRegion = "AU-GST";
        NewCompanyBusinessProfile = BusinessProfiles[0];
        // Loaded last so the list reflects the file at _recentCompaniesPath; a missing file leaves
        // the list empty.
        LoadRecentCompanyFiles();
    }

    public ObservableCollection<CompanyFileOptionViewModel> CompanyFiles { get; } = [];

    public IReadOnlyList<string> BusinessProfiles { get; } = ["Services", "Retail", "Trades", "Professional"];

    public IReadOnlyList<string> TaxModes { get; } = ["AU-GST", "NZ-GST", "UK-VAT", "None"];

    public string CompanyFileLocation { get; private set; } = string.Empty;

    public string CompanyFileName { get; private set; } = string.Empty;

    public bool IsDemoCompanyOpen { get; private set; }

    public string AppTitle => "Jalsavo";

    public string AppSubtitle => "Local accounting company files";

    public string AppVersionText => "Version " + (typeof(MainWindowViewModel).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");

    [ObservableProperty] private string _companyNameDraft = string.Empty;
    [ObservableProperty] private bool _isCompanyNameEditorOpen;

    /// <summary>
    /// Pickers and dialogs supplied by the view. The commands here treat a missing handler like a
    /// cancelled picker and do nothing.
    /// </summary>
    public Func<Task<string?>>? OpenCompanyFilePickerHandlerAsync { get; set; }

    public Func<string, Task<string?>>? SaveCompanyFilePickerHandlerAsync { get; set; }

    public Func<Task<string?>>? OpenGardeVoBackupPickerHandlerAsync { get; set; }

    public Func<GardeVoImportSourceKind, Task<string?>>? OpenGardeVoImportSourcePickerHandlerAsync { get; set; }

    public Func<Task>? OpenGardeVoBridgeConnectionHandlerAsync { get; set; }

    public Func<Task<string?>>? OpenCompanyLogoPickerHandlerAsync { get; set; }

    public Func<RenderedInvoiceFileRequest, Task<RenderedInvoiceFileResult>>? SaveRenderedInvoiceFileHandlerAsync { get; set; }

    /// <summary>
    /// Opens a company file. A file that is not a company file is refused with the validation's
    /// message and the start screen stays up.
    /// </summary>
    public bool OpenCompanyFileAtPath(string path, bool isDemoCompany)
    {
        var validation = LocalCompanyFileDatabase.ValidateCompanyFile(path);
        if (!validation.IsValid || validation.Header is null)
        {
            // A refused file leaves the current company, if any, untouched; only the status text
            // changes.
            StartScreenStatus = CompanyFileAccessRecovery.MessageFor(path, validation);
            return false;
        }

        var header = validation.Header;
        // The new database is created before the old one is disposed, and every later step reads
        // from it, so nothing below sees the previous file.
        var database = new LocalCompanyFileDatabase(path);
        _companyFileDatabase?.Dispose();
        _companyFileDatabase = database;
        // The company identity comes from the file header. Its GUID becomes the organisation id,
        // and the local user becomes an active member with the header's owner role.
        var organisationId = new OrganisationId(header.CompanyGuid);
        var organisation = new Organisation(organisationId, header.CompanyName);
        var membership = new OrganisationMembership(organisationId, JalsavoDemoSeed.UserId, header.LocalOwnerRole, OrganisationMembershipStatus.Active);
        _accountingClient = new LocalAccountingClient(
            new SqliteJalsavoStore(database.DatabasePath, organisation, membership),
            header.CompanyGuid,
            JalsavoDemoSeed.UserId.Value,
            header.CompanyName);
        // Drafts, settlements and the cached import belong to the previous company, so they are
        // cleared before the workspace loads and none of it carries over.
        _draftsById.Clear();
        _settlementsByDraftId.Clear();
        _recordsImport = null;
        DraftRows.Clear();

        // Sections are built from the file first; then the item overlay counts are applied, and
        // payroll and ledger state are loaded from the same database.
        LoadWorkspace(BuildCompanySections(database, header), header.SourceDialect);
        ApplyItemOverlayCounts();
        LoadPayrollCompanyState(database);
        LoadLocalLedgerState(database);
        var connection = GardeVoBridgeConnectionDialogViewModel.CreateLive(header.CompanyName, database.DatabasePath, header.CompanyGuid, header.SourceDialect);
        // Blocks the calling thread until the sync connection has initialised, so it is ready
        // before it is shown.
        Task.Run(() => connection.InitializeAsync()).GetAwaiter().GetResult();
        ShowSyncConnection(connection);
        // These properties have private setters without generated notification, so each change is
        // announced explicitly below.
        CompanyFileLocation = database.DatabasePath;
        CompanyFileName = header.CompanyName;
        ShowCompanyProfileRow();
        CompanyLogoPath = header.CompanyLogoPath ?? string.Empty;
        IsDemoCompanyOpen = isDemoCompany;
        OnPropertyChanged(nameof(CompanyFileLocation));
        OnPropertyChanged(nameof(CompanyFileName));
        OnPropertyChanged(nameof(IsDemoCompanyOpen));
        IsCompanyOpen = true;
        IsStartScreenVisible = false;
        StartScreenStatus = $"Opened {header.CompanyName}.";
        // Stores the file's full database path and moves it to the top of the recent list, stamped
        // with the current time.
        RememberCompanyFile(database.DatabasePath, header.CompanyName);
        return true;
    }

    [RelayCommand]
    private async Task OpenCompanyFile()
    {
        // No handler, or a cancelled picker, gives null or blank and nothing happens.
        var path = OpenCompanyFilePickerHandlerAsync is null ? null : await OpenCompanyFilePickerHandlerAsync();
        if (!string.IsNullOrWhiteSpace(path))
        {
            OpenCompanyFileAtPath(path, false);
        }
    }

    [RelayCommand]
    private void OpenSelectedCompanyFile()
    {
        if (SelectedCompanyFile is null)
        {
            StartScreenStatus = "Select a recent company first.";
            return;
        }

        // The demo flag is set only when the entry's path matches the demo path exactly, compared
        // ordinally and case-sensitively.
        OpenCompanyFileAtPath(SelectedCompanyFile.Location, string.Equals(SelectedCompanyFile.Location, _demoCompanyPath, StringComparison.Ordinal));
    }

    /// <summary>
    /// Deletes the selected recent company's file from disk and drops it from the list. The open
    /// company cannot be deleted.
    /// </summary>
    [RelayCommand]
    private void RequestDeleteCompany()
    {
        if (SelectedCompanyFile is not { } company)
        {
            StartScreenStatus = "Select a recent company to delete.";
            return;
        }

        // Compared by exact path, so the file behind the open company cannot be deleted while it
        // is in use.
        if (IsCompanyOpen && string.Equals(company.Location, CompanyFileLocation, StringComparison.Ordinal))
        {
            StartScreenStatus = "Close the company before deleting its file.";
            return;
        }

        // Only IOException is reported here. The list entry is removed only after the delete
        // succeeds.
        try
        {
            DeleteCompanyFileFromDisk(company.Location);
        }
        catch (IOException exception)
        {
            StartScreenStatus = $"Could not delete {company.Name}: {exception.Message}";
            return;
        }

        CompanyFiles.Remove(company);
        SaveRecentCompanyFiles();
        StartScreenStatus = $"Deleted {company.Name}.";
    }

    [RelayCommand]
    private async Task CreateEmptyCompany()
    {
        // A blank name falls back to "New company". The same name feeds both the suggested file
        // name and the slug.
        var name = string.IsNullOrWhiteSpace(NewCompanyOrganisationName) ? "New company" : NewCompanyOrganisationName.Trim();
        var path = await ChooseNewCompanyFileAsync(name);
        if (path is null)
        {
            return;
        }

        var database = new LocalCompanyFileDatabase(path);
        // The financial year start must parse to a month from 1 to 12; anything else, such as "13"
        // or "July", falls back to 7.
        database.OpenOrCreate(
            name,
            Slug(name),
            SafeText(NewCompanyCountryRegion, "AU"),
            SafeText(NewCompanyBaseCurrency, "AUD"),
            int.TryParse(NewCompanyFinancialYearStart, out var month) && month is >= 1 and <= 12 ? month : 7,
            SafeText(NewCompanyTaxModeRegion, "AU-GST"));
        // The file is created first and then opened through the normal path, so it gets the same
        // validation as any other file.
        OpenCompanyFileAtPath(path, false);
    }

    [RelayCommand]
    private async Task ImportSnapshot()
    {
        // Prefers the import-source picker, asking for a single snapshot, and falls back to the
        // backup picker. With neither handler the import is cancelled.
        var sourcePath = OpenGardeVoImportSourcePickerHandlerAsync is not null
            ? await OpenGardeVoImportSourcePickerHandlerAsync(GardeVoImportSourceKind.SingleSnapshot)
            : OpenGardeVoBackupPickerHandlerAsync is null ? null : await OpenGardeVoBackupPickerHandlerAsync();
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            return;
        }

        // The suggested name is the backup's file name without its extension.
        // CreateCompanyFromSnapshot may replace it with the company name found inside the backup.
        var name = Path.GetFileNameWithoutExtension(sourcePath);
        var path = await ChooseNewCompanyFileAsync(name);
        if (path is not null)
        {
            CreateCompanyFromSnapshot(path, sourcePath, name, false);
        }
    }

    [RelayCommand]
    private async Task ImportDatapack()
    {
        var datapackPath = OpenGardeVoImportSourcePickerHandlerAsync is null
            ? null
            : await OpenGardeVoImportSourcePickerHandlerAsync(GardeVoImportSourceKind.SyntheticBackup);
        if (string.IsNullOrWhiteSpace(datapackPath))
        {
            return;
        }

        // When this returns true the datapack has already been handled, and no file is asked for
        // here.
        if (await CreateCompanyFromQboWindowAsync(datapackPath))
        {
            return;
        }

        // Trimming a trailing separator first means a folder path such as packs/acme/ suggests
        // "acme" rather than an empty name.
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(datapackPath));
        var path = await ChooseNewCompanyFileAsync(name);
        if (path is null)
        {
            return;
        }

        await CreateCompanyFromDatapackAsync(path, datapackPath, name);
    }

    /// <summary>
    /// Opens the local demo company, creating it from the shipped demo backup the first time.
    /// </summary>
    [RelayCommand]
    private void OpenDemoCompany()
    {
        // An existing demo file is opened as it is; the demo backup is read only when the file is
        // missing.
        var path = _demoCompanyPath;
        if (File.Exists(path))
        {
            OpenCompanyFileAtPath(path, true);
            return;
        }

        CreateDemoCompany(path);
    }

    [RelayCommand]
    private void ResetLocalDemoCompany()
    {
        var path = _demoCompanyPath;
        // If the demo company is open it is closed first, so its database is disposed before its
        // files are deleted and recreated.
        if (IsCompanyOpen && string.Equals(CompanyFileLocation, path, StringComparison.Ordinal))
        {
            CloseCompany();
        }

        DeleteCompanyFileFromDisk(path);
        CreateDemoCompany(path);
    }

    [RelayCommand]
    private void CloseCompany()
    {
        // Detail panes close before any state is cleared. Then the database is disposed and the
        // sections, navigation and page rows are reset.
        CloseContactDetail();
        CloseItemDetail();
        CloseReferenceDetail();
        Payroll.ClosePayrollEmployeeDetailModalCommand.Execute(null);
        _draftsById.Clear();
        _settlementsByDraftId.Clear();
        DraftRows.Clear();
        DraftWorkflowStatus = WorkItemWorkflowGuidance = string.Empty;
        LoadDocumentDetail(null);
        _companyFileDatabase?.Dispose();
        _companyFileDatabase = null;
        _sections = new Dictionary<string, WorkspaceSectionViewModel>(StringComparer.Ordinal);
        NavigationItems.Clear();
        CurrentSection = null;
        CurrentSectionKey = string.Empty;
        DashboardAsAtDatePickerDate = null;
        CurrentSectionPageRows.Clear();
        // The name is captured before it is cleared so the status can say which company was
        // closed.
        var name = CompanyFileName;
        CompanyFileLocation = string.Empty;
        CompanyFileName = string.Empty;
        IsDemoCompanyOpen = false;
        OnPropertyChanged(nameof(CompanyFileLocation));
        OnPropertyChanged(nameof(CompanyFileName));
        OnPropertyChanged(nameof(IsDemoCompanyOpen));
        IsCompanyOpen = false;
        IsStartScreenVisible = true;
        StartScreenStatus = string.IsNullOrEmpty(name) ? "Open a company file or create one." : $"Closed {name}.";
    }

    [RelayCommand]
    private void OpenEditCompanyName()
    {
        // Does nothing on the start screen. The draft starts from the current name.
        if (IsCompanyOpen)
        {
            CompanyNameDraft = CompanyFileName;
            IsCompanyNameEditorOpen = true;
        }
    }

    /// <summary>
    /// Renames the open company to the name being edited; the file keeps its path.
    /// </summary>
    [RelayCommand]
    private void RenameCompany()
    {
        // A blank draft or no open file changes nothing and leaves the editor open.
        if (_companyFileDatabase is null || string.IsNullOrWhiteSpace(CompanyNameDraft))
        {
            return;
        }

        // The name shown is the one returned in the updated header, not the raw draft text.
        var header = _companyFileDatabase.UpdateCompanyName(CompanyNameDraft);
        CompanyFileName = header.CompanyName;
        ShowCompanyProfileRow();
        OnPropertyChanged(nameof(CompanyFileName));
        IsCompanyNameEditorOpen = false;
        // Replaces the recent entry for the same path with the new name and moves it to the top.
        RememberCompanyFile(CompanyFileLocation, header.CompanyName);
        StartScreenStatus = $"Renamed the company to {header.CompanyName}.";
    }

    [RelayCommand]
    private void OpenNewCompanySetup()
    {
        // Any open company is closed first, so the setup form appears on the start screen.
        if (IsCompanyOpen)
        {
            CloseCompany();
        }

        IsNewCompanySetupOpen = true;
        StartScreenStatus = "Choose Create Company, then Start empty, to set up the new company.";
    }

    [RelayCommand]
    private void OpenImportSourceWizard()
    {
        if (IsCompanyOpen)
        {
            CloseCompany();
        }

        IsImportSourceWizardOpen = true;
        StartScreenStatus = "Choose Create Company, then Import, to pick a backup snapshot or a datapack.";
    }

    private void CreateDemoCompany(string path)
    {
        try
        {
            // A missing demo backup shows its exception message on the start screen instead of
            // propagating.
            var rawXml = DemoAccountingWorkspace.ReadDemoBackupRawXml();
            CreateCompanyFromRawXml(path, rawXml, "GardeVo_Demo Company (AU).xml", DemoCompanyName, DemoCompanySlug, true);
        }
        catch (FileNotFoundException exception)
        {
            StartScreenStatus = exception.Message;
        }
    }

    /// <summary>
    /// Creates a new company file holding one backup snapshot, named after the backup's company
    /// (the given name when it has none), then opens it. The target must not exist: an existing
    /// company file is never overwritten.
    /// </summary>
    internal bool CreateCompanyFromSnapshot(string path, string sourcePath, string companyName, bool isDemoCompany)
    {
        string rawXml;
        // The backup is read and parsed here only to find its company name. The listed exception
        // types mark an unreadable or unsuitable backup: they set the status, return false and
        // create no file. Any other exception propagates.
        try
        {
            rawXml = File.ReadAllText(sourcePath);
            companyName = SafeText(DemoAccountingWorkspace.LoadImportResultFromRawXml(rawXml, Path.GetFileName(sourcePath), Checksum(rawXml)).Metadata?.CompanyName, companyName);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Xml.XmlException or InvalidOperationException or ArgumentException)
        {
            StartScreenStatus = $"{Path.GetFileName(sourcePath)} is not a backup Jalsavo can import: {exception.Message}";
            return false;
        }

        // The slug comes from the final company name, not from the backup's file name.
        return CreateCompanyFromRawXml(path, rawXml, Path.GetFileName(sourcePath), companyName, Slug(companyName), isDemoCompany);
    }

    private bool CreateCompanyFromRawXml(string path, string rawXml, string sourceFileName, string companyName, string slug, bool isDemoCompany)
    {
        // Checked here as well because the demo path and direct callers of
        // CreateCompanyFromSnapshot never pass through ChooseNewCompanyFileAsync.
        if (File.Exists(path))
        {
            StartScreenStatus = $"{Path.GetFileName(path)} already exists. Existing company files are never overwritten.";
            return false;
        }

        var database = new LocalCompanyFileDatabase(path);
        // New files are stamped with the XeroBlue source dialect. The import batch is saved first,
        // and its result is passed to UpsertSourceRecords together with the parsed snapshots. Both
        // use the same checksum of the raw XML.
        database.OpenOrCreate(companyName, slug);
        database.AssignSourceDialect(JalsavoSourceDialect.XeroBlue);
        var checksum = Checksum(rawXml);
        database.UpsertSourceRecords(database.SaveImportBatch(sourceFileName, checksum, rawXml), DemoAccountingWorkspace.LoadImportResultFromRawXml(rawXml, sourceFileName, checksum).SourceSnapshots);
        return OpenCompanyFileAtPath(path, isDemoCompany);
    }

    private async Task<string?> ChooseNewCompanyFileAsync(string suggestedName)
    {
        // The suggested file name is the slug plus ".jalsavo"; for example, "Acme & Co." suggests
        // "acme---co.jalsavo".
        var path = SaveCompanyFilePickerHandlerAsync is null ? null : await SaveCompanyFilePickerHandlerAsync(Slug(suggestedName) + ".jalsavo");
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // An existing file is refused rather than overwritten.
        if (File.Exists(path))
        {
            StartScreenStatus = $"{Path.GetFileName(path)} already exists. Existing company files are never overwritten.";
            return null;
        }

        return path;
    }

    /// <summary>
    /// Sections come from the company's latest imported backup or datapack; a company without one
    /// gets the empty workspace. The source report archive lists the saved source reports.
    /// </summary>
    private static Dictionary<string, WorkspaceSectionViewModel> BuildCompanySections(LocalCompanyFileDatabase database, LocalCompanyFileHeader header)
    {
        // A company with no import gets EmptyImportResult under the header's name, so the
        // workspace still builds.
        var result = LoadCompanyImport(database) ?? EmptyImportResult(header.CompanyName);
        var sections = DemoAccountingWorkspace.BuildSections(result);
        WorkspaceRouteFactory.EnsureSections(sections);
        // Only QuickBooks Online companies have their accepted evidence projection applied over
        // the sections.
        if (header.SourceDialect == JalsavoSourceDialect.QuickBooksOnline)
        {
            QboWorkspaceProjectionApplicator.Apply(sections, new QboEvidencePersistenceImporter().LoadAcceptedProjection(database));
        }

        // Each stored source report becomes an informational "Saved" row in the source report
        // archive.
        foreach (var report in database.LoadStoredSourceReports())
        {
            sections["Evidence:Source reports"].Rows.Add(new WorkItemRowViewModel(report.Period, report.Name, report.Kind, report.BasisDisplay, "Saved", "info"));
        }

        return sections;
    }

    /// <summary>
    /// The metadata carries the company name in two positions. There is no summary, and every
    /// section and record list is empty.
    /// </summary>
    internal static Jalsavo.Import.GardeVo.GardeVoImportResult EmptyImportResult(string companyName) =>
        new(
            string.Empty,
            string.Empty,
            new Jalsavo.Import.GardeVo.GardeVoMetadataRecord(null, companyName, null, companyName, null, null, null, null, null, null, null, null),
            null,
            new Dictionary<string, Jalsavo.Import.GardeVo.GardeVoSectionSummary>(),
            [], [], [], [], [], [], [], [], [], [], [], [], []);

    private void LoadRecentCompanyFiles()
    {
        // Cleared first so a reload never duplicates entries.
        CompanyFiles.Clear();
        if (!File.Exists(_recentCompaniesPath))
        {
            return;
        }

        foreach (var line in File.ReadAllLines(_recentCompaniesPath))
        {
            // Each line holds location, tab, name and optionally a last-opened time. Lines with
            // fewer than two fields are skipped, and an unparsable time becomes null.
            var parts = line.Split('\t');
            if (parts.Length >= 2)
            {
                DateTimeOffset? opened = parts.Length > 2 && DateTimeOffset.TryParse(parts[2], out var value) ? value : null;
                CompanyFiles.Add(new CompanyFileOptionViewModel(parts[1], parts[0], opened));
            }
        }
    }

    private void RememberCompanyFile(string path, string name)
    {
        // Entries are matched by exact ordinal path.
        var existing = CompanyFiles.FirstOrDefault(company => string.Equals(company.Location, path, StringComparison.Ordinal));
        if (existing is not null)
        {
            CompanyFiles.Remove(existing);
        }

        var entry = new CompanyFileOptionViewModel(name, path, DateTimeOffset.Now);
        CompanyFiles.Insert(0, entry);
        // The selection moves to the new entry only when the replaced entry was selected or
        // nothing was selected; otherwise the current selection is kept.
        if (existing is not null && (SelectedCompanyFile is null || ReferenceEquals(SelectedCompanyFile, existing)))
        {
            SelectedCompanyFile = entry;
        }

        SaveRecentCompanyFiles();
    }

    private void SaveRecentCompanyFiles()
    {
        // Creates the folder on first save. A path with no directory part writes to the current
        // directory.
        Directory.CreateDirectory(Path.GetDirectoryName(_recentCompaniesPath) ?? ".");
        // A null last-opened time is written as an empty third field, which reads back as null.
        File.WriteAllLines(
            _recentCompaniesPath,
            CompanyFiles.Select(company => $"{company.Location}\t{company.Name}\t{company.LastOpened:O}"));
    }

    private static void DeleteCompanyFileFromDisk(string path)
    {
        // Pooled SQLite connections are released so they stop holding the file. Then the database
        // and its -wal and -shm companion files are each deleted if present.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        foreach (var file in new[] { path, path + "-wal", path + "-shm" })
        {
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }
    }

    /// <summary>
    /// Lower-case hex of the SHA-256 of the UTF-8 text: always 64 characters, and the same for
    /// identical XML.
    /// </summary>
    private static string Checksum(string rawXml) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rawXml))).ToLowerInvariant();

    private static string Slug(string name)
    {
        // Lower-cases the name, turns each character that is not a letter or digit into '-', and
        // trims dashes from both ends. Inner runs of dashes are kept, so "Acme & Co." becomes
        // "acme---co". A name with no letters or digits, such as "!!!", gives "company".
        var slug = new string(name.Trim().ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        return string.IsNullOrEmpty(slug) ? "company" : slug;
    }
}
