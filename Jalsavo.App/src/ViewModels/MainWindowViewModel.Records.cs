/*
 * Backs the contacts, items and projects workspaces with rows, filters, detail modals and local
 * saves. Opening a contact or item fills the editor from the newest overlay in the company file,
 * falling back to the import, which RecordsImport loads once per company file. Saving writes the
 * next overlay revision and rebuilds the affected rows. _editingContactReference is set by
 * OpenContact or NewContact and read by SaveContact, so a save always targets the contact opened
 * last. Item filters and overlay counts both work on the live section rows and on the unfiltered
 * rows kept per section, so the two stay in step.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using Jalsavo.App.Services;
using Jalsavo.Import.GardeVo;
using Jalsavo.Persistence.Sqlite;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// Contacts, items, projects and fixed assets: the workspaces' filters, the detail modals and the
/// local saves of contacts, items and projects into the company file.
/// </summary>
public partial class MainWindowViewModel
{
    /// <summary>
    /// References with this prefix are contacts created here rather than imported;
    /// AddLocalContactRows uses it, case-insensitively, to tell local overlays from overlays on
    /// imported contacts.
    /// </summary>
    private const string LocalContactPrefix = "LOCAL-CON-";
    /// <summary>
    /// SaveProject appends the first 8 hex digits of a new GUID, uppercased, giving references such
    /// as LOCAL-PROJ-3F9A0C1B.
    /// </summary>
    private const string LocalProjectPrefix = "LOCAL-PROJ-";
    /// <summary>
    /// Written as the entity type of every saved project overlay, and used by AddLocalProjectRows
    /// to pick those overlays back out.
    /// </summary>
    private const string ProjectOverlayEntityType = "Project";

    private ContactWorkspaceViewModel? _contactWorkspace;
    private ItemWorkspaceViewModel? _itemWorkspace;
    /// <summary>
    /// Keyed by section instance (reference equality), so each section keeps its own snapshot. It
    /// holds the rows a section had when it was first filtered.
    /// </summary>
    private readonly Dictionary<WorkspaceSectionViewModel, List<WorkItemRowViewModel>> _itemFilterBaseRows = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// The cached import is tagged with the database path it came from, so opening another company
    /// file forces a reload.
    /// </summary>
    private (string Location, GardeVoImportResult Result)? _recordsImport;
    /// <summary>
    /// Used by SaveContact as the overlay key for the edit.
    /// </summary>
    private string _editingContactReference = string.Empty;

    /// <summary>
    /// Created on first read, and that instance is reused after that.
    /// </summary>
    public ContactWorkspaceViewModel ContactWorkspace => _contactWorkspace ??= new ContactWorkspaceViewModel(this);

    /// <summary>
    /// The item workspace re-reads the shell's page members whenever the page summary changes.
    /// </summary>
    public ItemWorkspaceViewModel ItemWorkspace
    {
        get
        {
            // The handler is attached inside this null check, so reading the property repeatedly
            // attaches only one handler.
            if (_itemWorkspace is null)
            {
                _itemWorkspace = new ItemWorkspaceViewModel(this);
                PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(WorkItemPageSummary))
                    {
                        _itemWorkspace.NotifyChanged();
                    }
                };
            }

            return _itemWorkspace;
        }
    }

    public ObservableCollection<InspectorEventViewModel> ContactActivityRows { get; } = [];

    public ObservableCollection<ItemUsageRowViewModel> ItemActivityRows { get; } = [];

    public IReadOnlyList<string> ContactFilterPresets { get; } = ["All contacts", "Customers", "Suppliers", "Archived"];

    public IReadOnlyList<string> ItemMasterScopeFilters { get; } = ["All items", "Sold items", "Bought items"];

    public IReadOnlyList<string> ItemMasterLocalStateFilters { get; } = ["All local states", "With local overlay", "Source only"];

    public bool IsContactMasterDetailWorkspaceVisible => CurrentSection?.IsContactSurface == true;

    public bool CanUseItemWorkspaceFilter => CurrentSection?.IsItemMasterSurface == true;

    internal void NotifyContactWorkspaceModeChanged() => OnPropertyChanged(nameof(ContactWorkspace));

    internal void NotifyContactFilterCompatibilityChanged() => OnPropertyChanged(nameof(ContactFilterPresets));

    internal void NotifyItemFilterCompatibilityChanged() => OnPropertyChanged(nameof(ItemMasterScopeFilters));

    /// <summary>
    /// A contact preset opens the Contacts page of that role; the archived state opens the
    /// archived page.
    /// </summary>
    internal void RefreshContactFilterStateFromWorkspace()
    {
        // The archived state takes precedence over the role. For example, role Customers with
        // state Archived/inactive opens Contacts:Archived Contacts.
        var key = ContactWorkspace.LocalStateFilter == "Archived/inactive"
            ? "Contacts:Archived Contacts"
            : ContactWorkspace.RoleFilter switch
            {
                "Customers" => "Contacts:Customers",
                "Suppliers" => "Contacts:Suppliers",
                _ => "Contacts:All Contacts"
            };
        // Switches page only when the target differs from the page already shown.
        if (!string.Equals(CurrentSectionKey, key, StringComparison.Ordinal))
        {
            SetCurrentSection(key);
        }
    }

    /// <summary>
    /// Filters the current item page's rows in place; the unfiltered rows are kept per section so
    /// choosing "All" brings them back.
    /// </summary>
    internal void RefreshItemMasterFilterStateFromWorkspace()
    {
        // Only item master pages are filtered; on any other page this returns without touching
        // rows.
        if (CurrentSection is not { IsItemMasterSurface: true } section)
        {
            return;
        }

        // Each filter starts from this first snapshot, not from rows an earlier filter already
        // removed, so widening a filter brings rows back.
        if (!_itemFilterBaseRows.TryGetValue(section, out var all))
        {
            _itemFilterBaseRows[section] = all = [.. section.Rows];
        }

        // A filter value other than the four tested passes every row. For example, a row with
        // LocalOverlayCount 2 passes "With local overlay" and fails "Source only".
        var scope = ItemWorkspace.ScopeFilter;
        var state = ItemWorkspace.LocalStateFilter;
        // The collection is cleared and refilled rather than replaced, so anything bound to
        // section.Rows keeps the same instance.
        section.Rows.Clear();
        foreach (var row in all.Where(row =>
                     (scope != "Sold items" || row.SourceStatus == "Yes")
                     && (scope != "Bought items" || row.LocalOperationalStatus == "Yes")
                     && (state != "With local overlay" || row.LocalOverlayCount > 0 || row.IsLocalOverlay)
                     && (state != "Source only" || (row.LocalOverlayCount == 0 && !row.IsLocalOverlay))))
        {
            section.Rows.Add(row);
        }

        // Resets to page 1 because the filtered set may have fewer pages than the current page
        // number.
        CurrentWorkItemPage = 1;
        RefreshCurrentSectionPage();
    }

    /// <summary>
    /// Loads the surface's local rows, or reapplies the item filters, before the workspaces and
    /// reports are told about the new section.
    /// </summary>
    partial void OnCurrentSectionChanged(WorkspaceSectionViewModel? value)
    {
        if (value?.IsContactSurface == true)
        {
            AddLocalContactRows();
        }
        else if (value?.IsProjectSurface == true)
        {
            AddLocalProjectRows();
        }
        else if (value?.IsItemMasterSurface == true)
        {
            RefreshItemMasterFilterStateFromWorkspace();
        }

        // Null-conditional calls, so workspaces not yet created are not created here.
        _contactWorkspace?.NotifyChanged();
        _itemWorkspace?.NotifyVisibilityChanged();
        NotifySalesPurchaseReportChanged();
        // Payroll is notified only when a section is actually selected, not when it changes to
        // null.
        if (value is not null)
        {
            Payroll.NotifyListLayoutChanged();
            Payroll.NotifyRegisterChanged();
        }

        RefreshSimpleReport();
    }

    [RelayCommand]
    private void OpenContact(WorkItemRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }

        // Stored first so that a later SaveContact writes its overlay against this row's
        // reference.
        _editingContactReference = row.Reference;
        // Null when no import is available or the reference is not an imported contact, as with
        // local contacts.
        var source = RecordsImport() is { } result
            ? DemoAccountingWorkspace.BuildContactSourceDocuments(result).GetValueOrDefault(row.Reference)
            : null;
        SelectedContactSourceDocument = source;
        // Each field takes the newest overlay value, then the source, then the row or empty. A
        // saved empty string still wins over the source, because GetValueOrDefault returns ""
        // rather than null. For example, an email cleared in an earlier save hides the imported
        // email.
        var payload = LatestContactOverlay(row.Reference) is { } overlay ? ReadPayload(overlay.PayloadJson) : [];
        ContactOverlayDisplayName = payload.GetValueOrDefault("displayName") ?? source?.Name ?? row.Name;
        ContactOverlayEmail = payload.GetValueOrDefault("email") ?? source?.Email ?? string.Empty;
        ContactOverlayPhone = payload.GetValueOrDefault("phone") ?? source?.Phone ?? string.Empty;
        ContactOverlayTaxNumber = payload.GetValueOrDefault("taxNumber") ?? source?.TaxNumber ?? string.Empty;
        ContactOverlayPostalAddress = payload.GetValueOrDefault("postalAddress") ?? source?.PostalAddress ?? string.Empty;
        // Flags are stored as the strings "true" and "false". Any other stored value reads as
        // false, and a missing key falls back to the source.
        ContactOverlayIsCustomer = payload.TryGetValue("isCustomer", out var customer) ? customer == "true" : source?.IsCustomer ?? false;
        ContactOverlayIsSupplier = payload.TryGetValue("isSupplier", out var supplier) ? supplier == "true" : source?.IsSupplier ?? false;
        ContactRoleDisplay = source?.Role ?? row.Type;
        ContactEmailDisplay = ContactOverlayEmail;
        ContactPhoneDisplay = ContactOverlayPhone;
        ContactTaxNumberDisplay = ContactOverlayTaxNumber;
        // Overdue amounts come only from the source document, so local contacts show
        // MoneyDisplay(null).
        ContactReceivablesAmountDisplay = MoneyDisplay(source?.OverdueReceivableAmount);
        ContactPayablesAmountDisplay = MoneyDisplay(source?.OverduePayableAmount);
        // The payload's localContactId lets documents posted against a local contact be found. A
        // missing or unparsable id passes null.
        ShowContactDocuments(source, Guid.TryParse(payload.GetValueOrDefault("localContactId"), out var localContactId) ? localContactId : null);
        ContactEditorTitle = ContactOverlayDisplayName;
        ContactEditorSubtitle = row.Reference;
        ContactEditorSaveLabel = "Save contact";
        ContactValidationStatus = ContactOverlayStatus = string.Empty;
        IsContactEditMode = false;
        // Without a localContactId in the payload, LoadContactAuditEvents leaves the activity list
        // empty.
        LoadContactAuditEvents(payload.GetValueOrDefault("localContactId"));
        IsContactDetailModalOpen = true;
    }

    [RelayCommand]
    private void NewContact()
    {
        // Only the reference is assigned here; nothing is stored until SaveContact. A second
        // NewContact before saving replaces the reference with a new one.
        _editingContactReference = LocalContactPrefix + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        SelectedContactSourceDocument = null;
        ContactOverlayDisplayName = ContactOverlayEmail = ContactOverlayPhone = ContactOverlayTaxNumber = ContactOverlayPostalAddress = string.Empty;
        // With the Suppliers filter the new contact starts as a supplier only; with any other
        // filter it starts as a customer only.
        ContactOverlayIsCustomer = ContactWorkspace.RoleFilter != "Suppliers";
        ContactOverlayIsSupplier = ContactWorkspace.RoleFilter == "Suppliers";
        ContactReceivablesAmountDisplay = ContactPayablesAmountDisplay = MoneyDisplay(null);
        ShowContactDocuments(null);
        ContactEditorTitle = "Add contact";
        ContactEditorSubtitle = "Review the body, then save.";
        ContactEditorSaveLabel = "Save contact";
        ContactValidationStatus = ContactOverlayStatus = string.Empty;
        ContactActivityRows.Clear();
        IsContactEditMode = true;
        IsContactDetailModalOpen = true;
    }

    [RelayCommand]
    private void EditContact() => IsContactEditMode = true;

    [RelayCommand]
    private void CloseContactDetail()
    {
        IsContactEditMode = false;
        IsContactDetailModalOpen = false;
    }

    /// <summary>
    /// A local contact is created or updated through the accounting client; every contact's edits
    /// are kept as a new revision of its overlay in the company file.
    /// </summary>
    [RelayCommand]
    private void SaveContact()
    {
        // The trimmed name is validated before the company file is checked, so a blank name
        // reports that error even when no file is open.
        var name = ContactOverlayDisplayName?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            ContactValidationStatus = "Contact display name is required.";
            return;
        }

        if (_companyFileDatabase is not { } database)
        {
            ContactValidationStatus = "Open a company file before saving a contact.";
            return;
        }

        // Starting from the newest payload carries forward keys this editor doesn't set, such as
        // localContactId, into the new revision.
        var latest = LatestContactOverlay(_editingContactReference);
        var payload = latest is null ? new Dictionary<string, string>() : ReadPayload(latest.PayloadJson);
        // A blank email goes to the projection service as null but is stored in the payload as an
        // empty string.
        var email = string.IsNullOrWhiteSpace(ContactOverlayEmail) ? null : ContactOverlayEmail.Trim();
        payload["displayName"] = name;
        payload["email"] = email ?? string.Empty;
        payload["phone"] = ContactOverlayPhone ?? string.Empty;
        payload["taxNumber"] = ContactOverlayTaxNumber ?? string.Empty;
        payload["postalAddress"] = ContactOverlayPostalAddress ?? string.Empty;
        payload["isCustomer"] = ContactOverlayIsCustomer ? "true" : "false";
        payload["isSupplier"] = ContactOverlayIsSupplier ? "true" : "false";
        // A non-null result marks the overlay type as LocalContact and supplies the id whose audit
        // events are listed. Null marks the type as EditableFields.
        var contact = LocalContactCustomerProjectionService.SaveIfLocal(database, _accountingClient, _editingContactReference, name, email, payload);
        // The first save is revision 1; after revision 3 comes 4. Reusing the newest overlay's id
        // keeps every revision under one overlay id.
        var revision = (latest?.Revision ?? 0) + 1;
        database.SaveContactOverlay(new LocalContactOverlayRecord(
            latest?.OverlayId ?? Guid.NewGuid(),
            _accountingClient.OrganisationId,
            _editingContactReference,
            (contact is null ? LocalContactOverlayType.EditableFields : LocalContactOverlayType.LocalContact).ToString(),
            DateTime.UtcNow,
            _accountingClient.ActorUserId,
            revision,
            "Saved",
            JsonSerializer.Serialize(payload)));
        // Rebuilds the contact rows so the saved name, or the new local contact, shows in the
        // lists.
        AddLocalContactRows();
        ContactEditorTitle = name;
        ContactValidationStatus = string.Empty;
        ContactOverlayStatus = $"Saved {name} (revision {revision}).";
        IsContactEditMode = false;
        // For a null result the argument is null, so the activity list is cleared.
        LoadContactAuditEvents(contact?.ContactId.ToString("D"));
    }

    [RelayCommand]
    private void OpenItem(WorkItemRowViewModel? row)
    {
        // Items open only when an import is available; otherwise the command does nothing.
        if (row is null || RecordsImport() is not { } result)
        {
            return;
        }

        var items = DemoAccountingWorkspace.BuildItemSourceDocuments(result);
        // Falls back to the item whose source code equals the row's displayed code when the
        // reference finds nothing.
        var item = items.GetValueOrDefault(row.Reference) ?? items.Values.FirstOrDefault(candidate => candidate.Code == row.DisplayReference);
        if (item is null)
        {
            return;
        }

        SelectedItemSourceDocument = item;
        // The overlay is looked up by the source item's reference, which may differ from the row's
        // reference after the fallback above.
        var payload = LatestItemOverlay(item.Reference) is { } overlay ? ReadPayload(overlay.PayloadJson) : [];
        ItemOverlayCode = payload.GetValueOrDefault("code") ?? item.Code;
        ItemOverlayName = payload.GetValueOrDefault("name") ?? item.Name;
        ItemOverlaySalesDescription = payload.GetValueOrDefault("salesDescription") ?? item.SalesDescription;
        // The source price is shown with two decimals in invariant culture, so 12.5 becomes
        // "12.50".
        ItemOverlaySalesUnitPrice = payload.GetValueOrDefault("salesUnitPrice") ?? item.SalesUnitPrice.ToString("0.00", CultureInfo.InvariantCulture);
        ItemOverlaySalesAccountCode = payload.GetValueOrDefault("salesAccountCode") ?? item.SalesAccountCode;
        ItemNoteText = payload.GetValueOrDefault("note") ?? string.Empty;
        ItemEditorTitle = ItemOverlayName;
        ItemEditorSubtitle = item.Reference;
        ItemValidationStatus = ItemOverlayStatus = string.Empty;
        ItemActivityRows.Clear();
        // Usage rows are every invoice and bill line whose item code matches case-insensitively.
        foreach (var usage in ItemUsageRows(result, item.Code))
        {
            ItemActivityRows.Add(usage);
        }

        IsItemDetailModalOpen = true;
    }

    [RelayCommand]
    private void CloseItemDetail() => IsItemDetailModalOpen = false;

    /// <summary>
    /// Opens the sales invoice or purchase bill a usage row came from.
    /// </summary>
    [RelayCommand]
    private void OpenTransaction(ItemUsageRowViewModel? usage)
    {
        if (usage is null)
        {
            return;
        }

        // Closes the item modal, then opens Purchases for bills and Sales for every other document
        // type.
        IsItemDetailModalOpen = false;
        SetCurrentSection(usage.DocumentType == FinancialDocumentKinds.PurchaseBill ? "Purchases" : "Sales");
        // The search narrows the list to the document number. Selection prefers the row with the
        // usage's source reference, else the first row on the page, which may be null.
        SearchText = usage.Number;
        SelectedWorkItemRow = CurrentSection?.Rows.FirstOrDefault(row => row.Reference == usage.SourceReference)
                              ?? CurrentSectionPageRows.FirstOrDefault();
    }

    [RelayCommand]
    private void SaveItem()
    {
        // With no item open or no company file, saving does nothing and shows no message.
        if (SelectedItemSourceDocument is not { } item || _companyFileDatabase is not { } database)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(ItemOverlayName))
        {
            ItemValidationStatus = "Item name is required.";
            return;
        }

        // Unlike contacts, the payload is built only from the editor fields, so the new revision
        // holds just these six keys.
        var latest = LatestItemOverlay(item.Reference);
        var payload = new Dictionary<string, string>
        {
            ["code"] = ItemOverlayCode,
            ["name"] = ItemOverlayName.Trim(),
            ["salesDescription"] = ItemOverlaySalesDescription,
            ["salesUnitPrice"] = ItemOverlaySalesUnitPrice,
            ["salesAccountCode"] = ItemOverlaySalesAccountCode,
            ["note"] = ItemNoteText
        };
        // Same numbering as contacts: the newest revision plus one, under the newest overlay's id.
        var revision = (latest?.Revision ?? 0) + 1;
        database.SaveItemOverlay(new LocalItemOverlayRecord(
            latest?.OverlayId ?? Guid.NewGuid(),
            _accountingClient.OrganisationId,
            item.Reference,
            LocalItemOverlayType.EditableDefaults.ToString(),
            DateTime.UtcNow,
            _accountingClient.ActorUserId,
            revision,
            "Saved",
            JsonSerializer.Serialize(payload)));
        ItemEditorTitle = ItemOverlayName;
        ItemValidationStatus = string.Empty;
        ItemOverlayStatus = $"Saved {ItemOverlayName} (revision {revision}).";
        // Pushes the new count, code, name and price into every item row.
        ApplyItemOverlayCounts();
    }

    /// <summary>
    /// Gives each item row the number of overlays the company file holds for its item, and the
    /// code, name and (on the rows that take overlays) sales price its newest overlay saved, both
    /// in the item pages and in the unfiltered rows the item filters keep.
    /// </summary>
    private void ApplyItemOverlayCounts()
    {
        if (_companyFileDatabase is not { } database)
        {
            return;
        }

        // Groups are keyed case-insensitively by item reference. Each holds the number of overlay
        // records and the payload of the highest revision. For example, revisions 1, 2 and 3 give
        // Count 3 and revision 3's payload.
        var overlays = database.LoadItemOverlays(_accountingClient.OrganisationId)
            .GroupBy(overlay => overlay.SourceItemId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => (Count: group.Count(), Payload: ReadPayload(group.MaxBy(overlay => overlay.Revision)!.PayloadJson)), StringComparer.OrdinalIgnoreCase);
        // Covers both the live item pages and the filter snapshots, so a later filter change
        // doesn't restore rows with old values. The cast lets both kinds of list share one loop.
        foreach (var rows in _sections.Values.Where(section => section.IsItemMasterSurface).Select(section => (IList<WorkItemRowViewModel>)section.Rows).Concat(_itemFilterBaseRows.Values))
        {
            for (var index = 0; index < rows.Count; index++)
            {
                var row = rows[index];
                // The price is applied only to rows whose CapabilityState ends with "Overlay", and
                // only if it parses in invariant culture. It is then formatted as currency in
                // ReportCulture. Rows are replaced only when the rebuilt record differs from the
                // old one.
                if (overlays.TryGetValue(row.Reference, out var overlay) && row with
                    {
                        LocalOverlayCount = overlay.Count,
                        DisplayReference = overlay.Payload.GetValueOrDefault("code") ?? row.DisplayReference,
                        Name = overlay.Payload.GetValueOrDefault("name") ?? row.Name,
                        DueState = row.CapabilityState.EndsWith("Overlay", StringComparison.Ordinal) && decimal.TryParse(overlay.Payload.GetValueOrDefault("salesUnitPrice"), NumberStyles.Number, CultureInfo.InvariantCulture, out var price) ? price.ToString("C", ReportCulture) : row.DueState
                    } is var updated && updated != row)
                {
                    // Replacing by index keeps each row's position.
                    rows[index] = updated;
                }
            }
        }

        RefreshCurrentSectionPage();
    }

    /// <summary>
    /// Saves the project editor's fields as a local project overlay in the company file and lists
    /// it with the projects.
    /// </summary>
    [RelayCommand]
    private void SaveProject()
    {
        // The name is checked first, then the company file.
        if (string.IsNullOrWhiteSpace(ProjectEditName))
        {
            ProjectEditorStatus = "Enter a project name.";
            return;
        }

        if (_companyFileDatabase is not { } database)
        {
            ProjectEditorStatus = "Open a company file before saving a project.";
            return;
        }

        var now = DateTime.UtcNow;
        // Every save makes a new reference and overlay id at revision 1, so each save adds a
        // project rather than updating one.
        var reference = LocalProjectPrefix + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        var payload = new Dictionary<string, string>
        {
            ["name"] = ProjectEditName.Trim(),
            ["customer"] = ProjectEditCustomer ?? string.Empty,
            ["status"] = SafeText(ProjectEditStatus, "InProgress"),
            ["start"] = ProjectEditStart ?? string.Empty,
            ["due"] = ProjectEditDue ?? string.Empty,
            ["value"] = ProjectEditValue ?? string.Empty,
            ["manager"] = ProjectEditManager ?? string.Empty
        };
        database.SaveOperationalOverlay(new LocalOperationalOverlayRecord(
            Guid.NewGuid(), _accountingClient.OrganisationId, ProjectOverlayEntityType, reference, reference, "LocalProject",
            now, _accountingClient.ActorUserId, now, _accountingClient.ActorUserId, 1, "Saved", "Valid", "None", "NotMapped",
            string.Empty, "Jalsavo", ProjectOverlayEntityType, "1", JsonSerializer.Serialize(payload)));
        // Read back from the payload so the status shows the trimmed name.
        var name = payload["name"];
        IsProjectEditMode = false;
        AddLocalProjectRows();
        ProjectEditorStatus = $"Saved project {name}.";
    }

    [RelayCommand]
    private void OpenReferenceDetail(WorkItemRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }

        // Closes the contact and item modals so only the reference detail is open.
        IsContactDetailModalOpen = false;
        IsItemDetailModalOpen = false;
        SelectedReferenceDetailRow = row;
        IsReferenceDetailModalOpen = true;
        NotifyReferenceDetailModalChanged();
    }

    [RelayCommand]
    private void CloseReferenceDetail() => IsReferenceDetailModalOpen = false;

    internal GardeVoImportResult? RecordsImport()
    {
        if (_companyFileDatabase is not { } database)
        {
            return null;
        }

        // The cache is used only when its path matches the open file's path.
        if (_recordsImport is { } cached && cached.Location == database.DatabasePath)
        {
            return cached.Result;
        }

        var result = LoadCompanyImport(database);
        // A null load is not cached, so the next call tries again.
        if (result is null)
        {
            return null;
        }

        _recordsImport = (database.DatabasePath, result);
        return result;
    }

    private static IEnumerable<ItemUsageRowViewModel> ItemUsageRows(GardeVoImportResult result, string itemCode) =>
        DemoAccountingWorkspace.BuildSalesInvoiceSourceDocuments(result).Values
            .Concat(DemoAccountingWorkspace.BuildPurchaseBillSourceDocuments(result).Values)
            .SelectMany(document => document.Lines
                .Where(line => string.Equals(line.ItemCode, itemCode, StringComparison.OrdinalIgnoreCase))
                .Select(line => new ItemUsageRowViewModel(
                    document.InvoiceDate,
                    document.DocumentType == FinancialDocumentKinds.PurchaseBill ? "Bill" : "Invoice",
                    document.Reference,
                    document.ContactName,
                    line.Description,
                    line.Quantity,
                    line.UnitAmount,
                    line.LineAmount,
                    document.SourceStatus,
                    document.CapabilityState,
                    document.DocumentType,
                    document.Reference)));

    /// <summary>
    /// Fills the contact's Documents tab: its source invoices and bills and those posted in the
    /// company file (for an imported contact or a local one), one a line, and the payments
    /// received and made.
    /// </summary>
    private void ShowContactDocuments(ContactSourceDocumentViewModel? contact, Guid? localContactId = null)
    {
        // The import is read only for contacts with a source id. A local contact lists only posted
        // documents, found by localContactId.
        var result = contact?.XeroId is null ? null : RecordsImport();
        var contactId = contact?.XeroId?.ToString("D");
        // Source documents match on the contact's id in "D" format. Posted documents match on the
        // source id, else on the local id. DateTime.MaxValue includes every posted document
        // whatever its date.
        string Lines(IEnumerable<InvoiceSourceDocumentViewModel> documents, bool sales, string none)
        {
            var lines = documents
                .Where(document => document.XeroContactId == contactId)
                .Select(document => $"{document.Reference}   {document.InvoiceDate}   {document.Total}   {document.PaymentState}")
                .Concat(PostedDocuments(sales, DateTime.MaxValue).Where(posted => posted.Draft.ContactId == (contact?.XeroId ?? localContactId))
                    .Select(posted => $"{posted.Draft.DocumentNumber}   {posted.Date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}   {posted.Draft.GrossTotal.ToString("C", ReportCulture)}   {posted.Draft.Status}"))
                .ToArray();
            // Shows the placeholder when nothing matched; otherwise lists one document per line.
            return lines.Length == 0 ? none : string.Join(Environment.NewLine, lines);
        }

        ContactDocumentsSalesDisplay = Lines(result is null ? [] : DemoAccountingWorkspace.BuildSalesInvoiceSourceDocuments(result).Values, true, "No sales invoices.");
        ContactDocumentsPurchasesDisplay = Lines(result is null ? [] : DemoAccountingWorkspace.BuildPurchaseBillSourceDocuments(result).Values, false, "No purchase bills.");
        // Payment totals come only from the source contact; with no contact the tab reads "No
        // payments.".
        ContactDocumentsPaymentsDisplay = contact is null ? "No payments." : $"Received {MoneyDisplay(contact.PaymentsReceived)}, paid {MoneyDisplay(contact.PaymentsMade)}";
    }

    /// <summary>
    /// Picks the highest revision whose reference matches case-insensitively. Returns null with no
    /// company file or no overlay.
    /// </summary>
    private LocalContactOverlayRecord? LatestContactOverlay(string reference) =>
        _companyFileDatabase?.LoadContactOverlays(_accountingClient.OrganisationId)
            .Where(overlay => string.Equals(overlay.SourceContactId, reference, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(overlay => overlay.Revision)
            .FirstOrDefault();

    private LocalItemOverlayRecord? LatestItemOverlay(string reference) =>
        _companyFileDatabase?.LoadItemOverlays(_accountingClient.OrganisationId)
            .Where(overlay => string.Equals(overlay.SourceItemId, reference, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(overlay => overlay.Revision)
            .FirstOrDefault();

    /// <summary>
    /// The payload must be a JSON object of string values. A JSON null gives an empty dictionary.
    /// </summary>
    private static Dictionary<string, string> ReadPayload(string json) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? [];

    /// <summary>
    /// Lists the contact's audit events from the company file, newest first.
    /// </summary>
    private void LoadContactAuditEvents(string? localContactId)
    {
        ContactActivityRows.Clear();
        // Without a parsable local contact id the list stays empty, as for imported contacts.
        if (!Guid.TryParse(localContactId, out var contactId))
        {
            return;
        }

        // Lists only events for this contact's id, newest revision first, with times shown in
        // local time in short "g" form.
        foreach (var auditEvent in _accountingClient.ListAuditEventsAsync().GetAwaiter().GetResult()
                     .Where(item => item.EntityId == contactId)
                     .OrderByDescending(item => item.EntityRevision))
        {
            ContactActivityRows.Add(new InspectorEventViewModel(
                auditEvent.Action,
                auditEvent.OccurredAtUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture),
                $"Revision {auditEvent.EntityRevision}"));
        }
    }

    /// <summary>
    /// Puts the company file's local contacts at the top of the contact pages their roles belong
    /// to, and lists an imported contact under the name its overlay saved. A local contact that
    /// Sync published, whose remote id is among the exported contacts, is listed by that exported
    /// row alone.
    /// </summary>
    private void AddLocalContactRows()
    {
        if (_companyFileDatabase is not { } database)
        {
            return;
        }

        // Source ids of the imported contacts; empty when no import is loaded.
        var exported = RecordsImport()?.Contacts.Select(contact => contact.XeroId).ToHashSet() ?? [];
        // Keeps the local ids of contact operations whose remote mapping has a GUID remote id
        // found among the exported contacts. For example, local contact L mapped to remote R,
        // where R is in the import, lands here. L is then skipped below and shown once, by its
        // exported row.
        var published = database.ListProviderOperations(_accountingClient.OrganisationId)
            .Where(operation => operation.EntityType == "Contact")
            .Select(operation => database.GetProviderRemoteMapping(operation.OrganisationId, operation.BindingId, operation.EntityType, operation.LocalEntityId))
            .Where(mapping => Guid.TryParse(mapping?.RemoteEntityId, out var remoteId) && exported.Contains(remoteId))
            .Select(mapping => mapping!.LocalEntityId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var overlay in database.LoadContactOverlays(_accountingClient.OrganisationId))
        {
            var payload = ReadPayload(overlay.PayloadJson);
            // An overlay on an imported contact only renames rows already listed; it never adds a
            // row.
            if (!overlay.SourceContactId.StartsWith(LocalContactPrefix, StringComparison.OrdinalIgnoreCase))
            {
                foreach (var (key, section) in _sections.Where(pair => pair.Key.StartsWith("Contacts", StringComparison.Ordinal) || pair.Value.IsContactSurface).ToList())
                {
                    // Renames only when the row is already on that page and the payload has a
                    // displayName.
                    if (section.Rows.FirstOrDefault(row => row.Reference == overlay.SourceContactId) is { } listed && payload.GetValueOrDefault("displayName") is { } name)
                    {
                        InsertOrReplaceWorkItem(key, listed with { Name = name });
                    }
                }

                continue;
            }

            // Published local contacts are matched by the payload's localContactId; a missing id
            // never matches.
            if (published.Contains(payload.GetValueOrDefault("localContactId") ?? string.Empty))
            {
                continue;
            }

            var isCustomer = payload.GetValueOrDefault("isCustomer") == "true";
            var isSupplier = payload.GetValueOrDefault("isSupplier") == "true";
            // Both flags give "Customer / Supplier", and neither gives "Contact". The label is
            // suffixed with " (Local overlay)".
            var role = isCustomer && isSupplier ? "Customer / Supplier" : isSupplier ? "Supplier" : isCustomer ? "Customer" : "Contact";
            var row = new WorkItemRowViewModel(
                overlay.SourceContactId,
                payload.GetValueOrDefault("displayName") ?? overlay.SourceContactId,
                role + " (Local overlay)",
                payload.GetValueOrDefault("email") ?? string.Empty,
                "LocalOverlay",
                "sync",
                "Local",
                "Local contact",
                LocalOverlayCount: 1);
            // Every local contact goes on Contacts and All Contacts. The customer and supplier
            // pages follow the flags; the empty keys are filtered out.
            foreach (var key in new[] { "Contacts", "Contacts:All Contacts", isCustomer ? "Contacts:Customers" : "", isSupplier ? "Contacts:Suppliers" : "" }.Where(key => key.Length > 0))
            {
                InsertOrReplaceWorkItem(key, row);
            }
        }
    }

    private void AddLocalProjectRows()
    {
        if (_companyFileDatabase is not { } database)
        {
            return;
        }

        // Every project overlay becomes the same row on both Projects keys.
        foreach (var overlay in database.LoadOperationalOverlays(_accountingClient.OrganisationId)
                     .Where(item => item.EntityType == ProjectOverlayEntityType))
        {
            var payload = ReadPayload(overlay.PayloadJson);
            var row = new WorkItemRowViewModel(
                overlay.SourceEntityId,
                payload.GetValueOrDefault("name") ?? overlay.SourceEntityId,
                SafeText(payload.GetValueOrDefault("customer"), "No customer"),
                SafeText(payload.GetValueOrDefault("value"), "-"),
                payload.GetValueOrDefault("status") ?? "InProgress",
                "sync",
                "Local",
                "Local overlay",
                $"{payload.GetValueOrDefault("start")} - {payload.GetValueOrDefault("due")}",
                LocalOverlayCount: 1);
            InsertOrReplaceWorkItem("Projects", row);
            InsertOrReplaceWorkItem("Projects:Projects", row);
        }
    }
}
