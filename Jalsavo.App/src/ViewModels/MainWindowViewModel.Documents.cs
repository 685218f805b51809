/*
 * Switching to a document section reloads the company file's local invoice, bill or credit-note
 * rows from the accounting client, resets the selection and status filter, and raises
 * notifications so the lazily created workspace redraws. Selecting a row rebuilds every workspace
 * collection. The write-off list comes from local posted documents with money due, and the rest
 * comes either from a local draft (details, lines, sync badge, timeline) or from an imported
 * source document found by reference. Credit notes and write-offs both pass through
 * ApplyCorrectionAsync, which corrects a draft, reloads it, refreshes its row, settlement and
 * ledger view, then reloads the detail.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalsavo.Application.Accounting;
using Jalsavo.Application.Common;
using Jalsavo.Application.Timeline;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// The sales and purchase document lists, the open document's detail, timeline and sync badge,
/// and its corrections: void, credit note and write-off.
/// </summary>
public partial class MainWindowViewModel
{
    /// <summary>
    /// Membership in this list decides IsDocumentWorkspaceVisible; keys are compared ordinally, so
    /// case and punctuation must match CurrentSectionKey exactly.
    /// </summary>
    private static readonly string[] DocumentSectionKeys =
    [
        "Sales", "Sales:Quotes", "Sales:Credit Notes", "Sales:Recurring Invoices",
        "Purchases", "Purchases:Purchase Orders", "Purchases:Supplier Credits", "Purchases:Recurring Bills"
    ];

    /// <summary>
    /// Created on the first read of DocumentWorkspace and then reused, so every refresh mutates the
    /// same instance rather than replacing it.
    /// </summary>
    private DocumentWorkspaceViewModel? _documentWorkspace;

    /// <summary>
    /// Cleared whenever a document's detail loads; read with the invariant culture, so "1,250.50"
    /// parses as 1250.50.
    /// </summary>
    [ObservableProperty] private string _creditNoteAmountText = string.Empty;
    /// <summary>
    /// Starts at "All" and is set back to it on every section change.
    /// </summary>
    [ObservableProperty] private string _selectedDocumentStatusFilter = "All";

    public DocumentWorkspaceViewModel DocumentWorkspace => _documentWorkspace ??= new DocumentWorkspaceViewModel(this);

    public bool IsDocumentWorkspaceVisible => DocumentSectionKeys.Contains(CurrentSectionKey, StringComparer.Ordinal);

    /// <summary>
    /// Recomputed on each read: "All" followed by each distinct SelectorStatus of the current
    /// section's rows, in first-seen order.
    /// </summary>
    public IReadOnlyList<string> DocumentStatusFilters => ["All", .. GetSectionRows(CurrentSectionKey).Select(row => row.SelectorStatus).Distinct()];

    /// <summary>
    /// Set by the window: asks where the write-off CSV goes, given a suggested file name.
    /// </summary>
    public Func<string, Task<string?>>? SaveWriteOffCsvPickerHandlerAsync { get; set; }

    /// <summary>
    /// The document sections list the company file's local invoices and bills beside the imported
    /// ones.
    /// </summary>
    partial void OnCurrentSectionKeyChanged(string value)
    {
        // Only the two main sections map to a local document kind; every other key gives null and
        // falls to the credit-note branch or loads nothing.
        var documentType = value switch
        {
            "Sales" => FinancialDocumentKinds.SalesInvoice,
            "Purchases" => FinancialDocumentKinds.PurchaseBill,
            _ => null
        };
        if (documentType is not null && IsCompanyOpen)
        {
            // A draft whose status is not "Draft" (case-insensitive) is upserted as posted, while
            // the overlay flag receives the opposite value.
            foreach (var draft in _accountingClient.ListDraftsAsync().GetAwaiter().GetResult().Where(draft => draft.DocumentType == documentType))
            {
                UpsertDraftRow(draft, !string.Equals(draft.Status, "Draft", StringComparison.OrdinalIgnoreCase));
                InsertOrUpdateLocalOverlayWorkItem(draft, string.Equals(draft.Status, "Draft", StringComparison.OrdinalIgnoreCase));
            }
        }
        else if (value is "Sales:Credit Notes" or "Purchases:Supplier Credits" && IsCompanyOpen)
        {
            // The flag selects sales invoices rather than purchase bills as the documents the
            // credit notes must belong to.
            AddLocalCreditNoteRows(value, value == "Sales:Credit Notes");
        }

        // Clearing the selection runs OnSelectedDocumentRowChanged with null, which empties the
        // detail and rebuilds only the write-off list.
        SelectedDocumentRow = null;
        // When the value actually changes, OnSelectedDocumentStatusFilterChanged also clears
        // SearchText.
        SelectedDocumentStatusFilter = "All";
        OnPropertyChanged(nameof(DocumentStatusFilters));
        OnPropertyChanged(nameof(IsDocumentWorkspaceVisible));
        DocumentWorkspace.NotifyChanged();
    }

    /// <summary>
    /// The credit notes raised in the company file on its posted invoices (or bills), listed in
    /// the section beside the imported ones; a later credit on the same document is numbered.
    /// </summary>
    private void AddLocalCreditNoteRows(string sectionKey, bool sales)
    {
        // Keyed by DraftId so each credit note's source document and contact can be looked up;
        // keeping only the section's document kind also drops notes raised on the other side.
        var drafts = _accountingClient.ListDraftsAsync().GetAwaiter().GetResult()
            .Where(draft => draft.DocumentType == (sales ? FinancialDocumentKinds.SalesInvoice : FinancialDocumentKinds.PurchaseBill)).ToDictionary(draft => draft.DraftId);
        var notes = _accountingClient.ListCorrectionsAsync().GetAwaiter().GetResult().Where(note => note.CorrectionType == "CreditNote" && drafts.ContainsKey(note.SourceDraftId)).ToList();
        foreach (var note in notes)
        {
            // Numbering comes from creation order among notes with the same reference: notes on R
            // at t1 < t2 < t3 are labelled R, R (2) and R (3). Two notes with equal timestamps get
            // the same label.
            var earlier = notes.Count(other => other.Reference == note.Reference && other.CreatedAtUtc < note.CreatedAtUtc);
            InsertOrReplaceWorkItem(sectionKey, new WorkItemRowViewModel(
                earlier == 0 ? note.Reference : $"{note.Reference} ({earlier + 1})", DocumentContactName(drafts[note.SourceDraftId].ContactId), "Local overlay " + note.CorrectionType,
                MoneyDisplay(note.Amount), "Posted", "neutral", "Local", "Posted", note.CreatedAtUtc.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), LocalOverlayCount: 1));
        }
    }

    /// <summary>
    /// The name of a local document's contact: the editor's customers are the imported contacts, or
    /// in a company without an import the catalog's fallback customer; a local contact is read from the client.
    /// </summary>
    private string DocumentContactName(Guid? contactId) =>
        contactId is not { } id ? "-"
            : RecordsImport()?.Contacts.FirstOrDefault(item => item.XeroId == id)?.Name
              ?? InvoiceDraftCatalogViewModel.Fallback().Customers.FirstOrDefault(item => item.ContactId == id)?.Name
              ?? _accountingClient.GetContactAsync(id).GetAwaiter().GetResult().DisplayName ?? "-";

    /// <summary>
    /// Any value other than "All" is copied into SearchText, so the status filter works through the
    /// ordinary text search.
    /// </summary>
    partial void OnSelectedDocumentStatusFilterChanged(string value) => SearchText = value is null or "All" ? string.Empty : value;

    /// <summary>
    /// Every selection change, including to null, rebuilds the whole workspace.
    /// </summary>
    partial void OnSelectedDocumentRowChanged(WorkItemRowViewModel? value) => LoadDocumentDetail(value);

    [RelayCommand]
    private async Task CreateCreditNoteForSelectedDocumentAsync()
    {
        // Empty or unparseable text stops before any document is looked up; no sign or range check
        // is made on the amount here.
        if (!decimal.TryParse(CreditNoteAmountText, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount))
        {
            DraftWorkflowStatus = "Enter the credit note amount.";
            return;
        }

        // The last string joins the draft id in 32-digit N form with its revision, so two requests
        // against the same revision produce the same key; the revision is also sent with the
        // command.
        await ApplyCorrectionAsync(draft => _accountingClient.CreateCreditNoteAsync(new CreateCreditNoteCommand(
            _accountingClient.OrganisationId, draft.DraftId, _accountingClient.ActorUserId, draft.Revision, amount,
            "Credit " + SourceReferenceForDraft(draft), $"desktop-credit-{draft.DraftId:N}-{draft.Revision}")));
    }

    /// <summary>
    /// Writes off each ticked document's amount against the default write-off account.
    /// </summary>
    [RelayCommand]
    private async Task WriteOffSelectedBalancesAsync()
    {
        // ToList snapshots the ticked rows because each correction ends in LoadDocumentDetail,
        // which clears and refills WriteOffRows; enumerating the live collection across that
        // refresh would throw.
        foreach (var row in DocumentWorkspace.WriteOffRows.Where(row => row.IsWrittenOff).ToList())
        {
            var amount = ParseMoneyText(row.WriteOffAmount);
            // Passing row.DraftId makes the correction target this row's document rather than the
            // selected one.
            await ApplyCorrectionAsync(draft => _accountingClient.WriteOffDocumentBalanceAsync(new WriteOffDocumentBalanceCommand(
                _accountingClient.OrganisationId, draft.DraftId, _accountingClient.ActorUserId, draft.Revision, amount, string.Empty,
                "Write-off " + SourceReferenceForDraft(draft), $"desktop-writeoff-{draft.DraftId:N}-{draft.Revision}")), row.DraftId);
        }
    }

    /// <summary>
    /// Saves the ticked write-off rows as CSV to the file the window's picker returns.
    /// </summary>
    [RelayCommand]
    private async Task WriteOffExportCsvAsync()
    {
        // When no picker is set, or the picker returns null or blank, the method returns without
        // writing.
        var path = SaveWriteOffCsvPickerHandlerAsync is null ? null : await SaveWriteOffCsvPickerHandlerAsync("write-offs.csv");
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        var csv = new StringBuilder("Number,Contact,Original amount,Write-off amount").AppendLine();
        foreach (var row in DocumentWorkspace.WriteOffRows.Where(row => row.IsWrittenOff))
        {
            // Each field goes through CsvField, so a contact named Smith, Jones is written as
            // "Smith, Jones".
            csv.AppendLine(string.Join(',', new[] { row.Number, row.ContactName, row.OriginalAmountDisplay, row.WriteOffAmount }.Select(CsvField)));
        }

        // Writes the whole text in one call, replacing any file already at the path.
        await File.WriteAllTextAsync(path, csv.ToString());
        DraftWorkflowStatus = $"Exported the write-offs to {Path.GetFileName(path)}.";
    }

    /// <summary>
    /// A field containing a comma, quote or newline is wrapped in quotes with inner quotes doubled:
    /// ab"c becomes "ab""c".
    /// </summary>
    private static string CsvField(string value) =>
        value.IndexOfAny([',', '"', '\n']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;

    /// <summary>
    /// Applies one correction to a local posted document (the selected one unless another is named)
    /// and refreshes its row, settlement and the ledger rows, as voiding does.
    /// </summary>
    private async Task ApplyCorrectionAsync(Func<DraftAccountingDocumentRecord, Task<CorrectionRecord>> apply, Guid? draftId = null)
    {
        // An explicit id is looked up in _draftsById; when it is absent or unknown, the selected
        // row's local draft is used instead.
        var draft = draftId is { } id ? _draftsById.GetValueOrDefault(id) : null;
        if (draft is null && (SelectedDocumentRow is null || !TryGetDraftForLocalOverlayRow(SelectedDocumentRow, out draft)))
        {
            DraftWorkflowStatus = "Select a posted local document first.";
            return;
        }

        try
        {
            // The draft is fetched again after the correction so the row, overlay and settlement
            // are rebuilt from its corrected state.
            var correction = await apply(draft);
            var corrected = await _accountingClient.GetDraftAsync(draft.DraftId);
            UpsertDraftRow(corrected, true);
            InsertOrUpdateLocalOverlayWorkItem(corrected, false);
            ApplySettlementToLocalOverlayWorkItem(corrected, correction.SettlementState, true);
            // Only the ledger entry whose id the correction returned is shown; when none matches,
            // the ledger view is left as it was.
            if ((await _accountingClient.ListLedgerEntriesAsync()).FirstOrDefault(entry => entry.LedgerEntryId == correction.LedgerEntryId) is { } entry)
            {
                await ShowPostedLedgerAsync([PostedJournalRow(entry, null, entry.SourceType)]);
            }

            DraftWorkflowStatus = $"{correction.CorrectionType} of {MoneyDisplay(correction.Amount)} recorded on {SourceReferenceForDraft(corrected)}; settlement is {correction.SettlementState.SettlementStatus}.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or ConcurrencyConflictException or EntityNotFoundException)
        {
            // Only these four exception types become status text; any other propagates out of the
            // command.
            DraftWorkflowStatus = exception.Message;
        }

        // Runs after both success and a handled failure, so the detail and write-off list match
        // the draft's current state.
        LoadDocumentDetail(SelectedDocumentRow);
        NotifyContextRailChanged();
    }

    /// <summary>
    /// Fills the document workspace for a row: a local document from its draft and settlement, an
    /// imported one from its source document, and the timeline from the company file.
    /// </summary>
    private void LoadDocumentDetail(WorkItemRowViewModel? row)
    {
        var workspace = DocumentWorkspace;
        CreditNoteAmountText = string.Empty;
        workspace.DetailRows.Clear();
        workspace.Lines.Clear();
        workspace.TimelineRows.Clear();
        workspace.WriteOffRows.Clear();
        workspace.SyncBadge = null;
        // Every section except "Purchases" lists sales invoices as write-off candidates, including
        // the purchase-side subsections.
        var sectionType = CurrentSectionKey == "Purchases" ? FinancialDocumentKinds.PurchaseBill : FinancialDocumentKinds.SalesInvoice;
        // Drafts and voided documents are skipped; each remaining one has its settlement fetched
        // and cached in _settlementsByDraftId, which TryGetSettlementOrDue reads below.
        foreach (var draft in _draftsById.Values.Where(draft => draft.DocumentType == sectionType && draft.Status is not ("Draft" or "Voided")))
        {
            var settlement = _accountingClient.GetSettlementStateAsync(draft.DraftId).GetAwaiter().GetResult();
            _settlementsByDraftId[draft.DraftId] = settlement;
            // Only documents with money still due get a row. For example, a 500 invoice whose
            // settlement reports 300 due shows an original amount of 500 and a write-off amount of
            // 300.
            if (settlement.DueAmount > 0m)
            {
                workspace.WriteOffRows.Add(new WriteOffDocumentRowViewModel(
                    draft.DraftId, SourceReferenceForDraft(draft), DocumentContactName(draft.ContactId), MoneyDisplay(draft.GrossTotal), MoneyDisplay(settlement.DueAmount)));
            }
        }

        // A row that resolves to a local draft takes this branch; any other row is treated as
        // imported.
        if (row is not null && TryGetDraftForLocalOverlayRow(row, out var local))
        {
            AddDetail(workspace, ("Document number", local.DocumentNumber), ("Reference", local.Reference), ("Contact Name", DocumentContactName(local.ContactId)), ("Type", local.DocumentType),
                ("Status", local.Status), ("Currency", local.CurrencyCode), ("Date", local.TransactionDate?.ToString(DocumentDateFormat, CultureInfo.InvariantCulture)),
                ("Due date", local.DueDate?.ToString(DocumentDateFormat, CultureInfo.InvariantCulture)), ("Net", MoneyDisplay(local.NetTotal)),
                ("Tax", MoneyDisplay(local.TaxTotal)), ("Total", MoneyDisplay(local.GrossTotal)), ("Amount due", MoneyDisplay(TryGetSettlementOrDue(local))));
            // Lines are numbered from 1 in the draft's own line order.
            var number = 1;
            foreach (var line in local.Lines)
            {
                // Quantity is also formatted with MoneyDisplay, so it shows in the same style as
                // the amounts.
                var (quantity, unit, tax, net) = (MoneyDisplay(line.Quantity), MoneyDisplay(line.UnitAmount), MoneyDisplay(line.TaxAmount), MoneyDisplay(line.NetAmount));
                // The same four formatted values are passed twice, once for each set of columns,
                // and the remaining columns are blank.
                workspace.Lines.Add(new InvoiceSourceLineViewModel((number++).ToString(CultureInfo.InvariantCulture), line.Description, line.AccountCode,
                    quantity, unit, string.Empty, tax, net, string.Empty, line.AccountCode, string.Empty, quantity, unit, tax, net, string.Empty));
            }

            // A sync badge is loaded only for sales invoices, and only while a company file
            // database is open.
            if (_companyFileDatabase is { } database && local.DocumentType == FinancialDocumentKinds.SalesInvoice)
            {
                workspace.SyncBadge = InvoiceSyncStatusPresentation.Load(database, database, _accountingClient.OrganisationId, local.DraftId);
            }

            // A local document is matched in the timeline by its draft id, with no source key.
            AddTimeline(workspace, local.DocumentType, local.DraftId.ToString(), null);
        }
        else if (row is not null)
        {
            var source = SourceDocumentFor(row);
            // A row without a source document whose Type ends in "credit note" (ordinal,
            // case-sensitive) is rebuilt from the import instead.
            var creditNoteImport = source is null && row.Type.EndsWith("credit note", StringComparison.Ordinal) ? RecordsImport() : null;
            // Details come from reflection over the source: every string property except RawXml,
            // with the name split at lower-to-upper boundaries, so ContactName becomes "Contact
            // Name". When there is no source, the credit-note builder or the row's own fields are
            // used.
            AddDetail(workspace, source?.GetType().GetProperties()
                .Where(property => property.PropertyType == typeof(string) && property.Name is not "RawXml")
                .Select(property => (Regex.Replace(property.Name, "(?<=[a-z])(?=[A-Z])", " "), (string?)property.GetValue(source)))
                .ToArray()
                ?? (creditNoteImport is not null ? DemoAccountingWorkspace.BuildCreditNoteSourceDetails(creditNoteImport, row.Reference)
                    : [("Reference", row.RowReferenceDisplay), ("Contact Name", row.Name), ("Type", row.Type), ("Amount", row.Amount), ("Status", row.Status)]));
            // A "Lines" property is used only when its value is an
            // IEnumerable<InvoiceSourceLineViewModel>; otherwise credit-note lines or no lines are
            // shown.
            foreach (var line in (source?.GetType().GetProperty("Lines")?.GetValue(source) as IEnumerable<InvoiceSourceLineViewModel>)
                     ?? (creditNoteImport is not null ? DemoAccountingWorkspace.BuildCreditNoteSourceLines(creditNoteImport, row.Reference) : []))
            {
                workspace.Lines.Add(line);
            }

            // The timeline key is the source's SourceKey string, falling back to the row
            // reference.
            AddTimeline(workspace, row.Type, null, source?.GetType().GetProperty("SourceKey")?.GetValue(source) as string ?? row.Reference);
        }

        workspace.NotifyChanged();
    }

    /// <summary>
    /// Without a cached settlement, the gross total stands in for the amount due.
    /// </summary>
    private decimal TryGetSettlementOrDue(DraftAccountingDocumentRecord draft) =>
        TryGetSettlementForDraft(draft, out var settlement) ? settlement.DueAmount : draft.GrossTotal;

    private static void AddDetail(DocumentWorkspaceViewModel workspace, params (string Label, string? Value)[] rows)
    {
        foreach (var (label, value) in rows)
        {
            // Passes "-" to SafeText as the fallback for a missing value.
            workspace.DetailRows.Add(new DetailMetricViewModel(label, SafeText(value, "-")));
        }
    }

    private void AddTimeline(DocumentWorkspaceViewModel workspace, string entityType, string? localEntityId, string? sourceKey)
    {
        // Without an open company file database, the timeline stays empty.
        if (_companyFileDatabase is not { } database)
        {
            return;
        }

        // The source identity uses a fixed system name with the given key; either the local id or
        // the source identity can be null.
        var request = new DocumentTimelineQueryRequest(
            new DocumentTimelineCompanyIdentity(CompanyFileName, _accountingClient.OrganisationId),
            entityType,
            localEntityId,
            sourceKey is null ? null : new DocumentTimelineSourceIdentity("GardeVo", sourceKey));
        foreach (var item in new DocumentTimelineQuery(database).Execute(request))
        {
            workspace.TimelineRows.Add(item);
        }
    }

    /// <summary>
    /// The imported source document behind a row of the open section, read from the company's
    /// current evidence as its workspaces read it.
    /// </summary>
    private object? SourceDocumentFor(WorkItemRowViewModel row)
    {
        // Without an import result, no section has source documents.
        if (RecordsImport() is not { } result)
        {
            return null;
        }

        // Each call builds the section's full set of source documents from the import, keyed by
        // reference; the credit-note sections and any other key get an empty map.
        IReadOnlyDictionary<string, object> documents = CurrentSectionKey switch
        {
            "Sales" => DemoAccountingWorkspace.BuildSalesInvoiceSourceDocuments(result).ToDictionary(pair => pair.Key, pair => (object)pair.Value),
            "Purchases" => DemoAccountingWorkspace.BuildPurchaseBillSourceDocuments(result).ToDictionary(pair => pair.Key, pair => (object)pair.Value),
            "Sales:Quotes" => DemoAccountingWorkspace.BuildQuoteSourceDocuments(result).ToDictionary(pair => pair.Key, pair => (object)pair.Value),
            "Purchases:Purchase Orders" => DemoAccountingWorkspace.BuildPurchaseOrderSourceDocuments(result).ToDictionary(pair => pair.Key, pair => (object)pair.Value),
            "Sales:Recurring Invoices" or "Purchases:Recurring Bills" => DemoAccountingWorkspace
                .BuildRepeatingInvoiceTemplateSourceDocuments(result, CurrentSectionKey == "Sales:Recurring Invoices")
                .ToDictionary(pair => pair.Key, pair => (object)pair.Value),
            _ => new Dictionary<string, object>()
        };
        // An unknown reference gives null, which sends LoadDocumentDetail to its fallbacks.
        return documents.GetValueOrDefault(row.Reference);
    }
}
