/*
 * Keeps the shell's in-memory copy of local accounting drafts and their settlements, and mirrors
 * each draft into the draft list and into a section's work-item rows. Drafts and settlements sit
 * in dictionaries keyed by draft id. A draft is matched to a work-item row by its source
 * reference: the draft's reference, or its id in "N" form when the reference is blank. The shared
 * helpers format money, parse pasted money and date text, and read JSON paths. The notify methods
 * re-raise computed properties and refresh the current section page, because bindings can't see
 * those dependencies.
 */
using System.Globalization;
using System.Text.Json;
using Jalsavo.Application.Accounting;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// Constants and small helpers the field slices and row mappers call.
/// </summary>
public partial class MainWindowViewModel
{
    /// <summary>
    /// Invoice and journal dates are written in this ISO form, and it is the first pattern
    /// TryParseReportDate tries.
    /// </summary>
    private const string DocumentDateFormat = "yyyy-MM-dd";
    private const string SalesByCustomerCurrencyCode = "AUD";

    /// <summary>
    /// UpsertDraftRow fills this map. TryGetDraftForLocalOverlayRow,
    /// AutoDeriveAccountCodeFromScanSignals and HydrateInvoiceDraftFromDocumentDetail read it.
    /// </summary>
    private readonly Dictionary<Guid, DraftAccountingDocumentRecord> _draftsById = new();
    /// <summary>
    /// ApplySettlementToLocalOverlayWorkItem writes this map and TryGetSettlementForDraft reads it.
    /// A draft with no entry has no settlement.
    /// </summary>
    private readonly Dictionary<Guid, SettlementStateRecord> _settlementsByDraftId = new();
    /// <summary>
    /// Keyed by work-item reference with ordinal comparison. A null value is still stored as that
    /// item's default.
    /// </summary>
    private readonly Dictionary<string, ItemSourceDocumentViewModel?> _itemSourceDocumentDefaults = new(StringComparer.Ordinal);
    private DraftAccountingDocumentRecord? _selectedDraft;
    private PostedLedgerEntryRecord? _selectedPostedEntry;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private DashboardActivityRowViewModel? _selectedActivityRow;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private WorkItemRowViewModel? _selectedDocumentRow;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _selectedDocumentWorkspaceMode = "View";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _workItemWorkflowGuidance = string.Empty;

    public System.Collections.ObjectModel.ObservableCollection<DraftWorkflowRowViewModel> DraftRows { get; } = [];

    public System.Collections.ObjectModel.ObservableCollection<InvoiceDraftLineViewModel> InvoiceDraftLines { get; } = [];

    public bool IsInvoiceTemplatePreviewAlertVisible => !string.IsNullOrWhiteSpace(InvoiceTemplatePreviewAlertMessage);

    /// <summary>
    /// This is true only when the selected row resolves to a local draft whose status is "Posted"
    /// in any letter case. It is computed, so NotifyContextRailChanged must raise it.
    /// </summary>
    public bool CanVoidSelectedDocument =>
        SelectedDocumentRow is { } row && TryGetDraftForLocalOverlayRow(row, out var draft) && string.Equals(draft.Status, "Posted", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The text depends only on whether a row is selected, not on whether voiding is allowed.
    /// </summary>
    public string DocumentVoidActionDetail => SelectedDocumentRow is null
        ? "Select a posted local document before voiding."
        : "Only a posted local document can be voided.";

    /// <summary>
    /// Formats with invariant-culture "N2", so 1234.5 shows as "1,234.50" and -3 shows as "-3.00".
    /// A null amount shows as "-".
    /// </summary>
    private static string MoneyDisplay(decimal? amount) =>
        amount is { } value ? value.ToString("N2", CultureInfo.InvariantCulture) : "-";

    /// <summary>
    /// Midpoint values round away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35, where the
    /// default banker's rounding would give 2.34.
    /// </summary>
    private static decimal RoundReportMoney(decimal amount) => Math.Round(amount, 2, MidpointRounding.AwayFromZero);

    private static string SafeText(string? value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;

    /// <summary>
    /// Returns the first value that is not blank. It returns an empty string, never null, when
    /// every value is blank or none is passed.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;

    private static decimal ParseMoneyText(string? text)
    {
        // Keeps only digits, '.' and '-', so currency symbols, group commas and spaces drop out:
        // "$1,234.50" becomes "1234.50". Text that is empty, or still fails to parse (two dots,
        // say), yields 0.
        var cleaned = new string((text ?? string.Empty).Where(c => char.IsDigit(c) || c is '.' or '-').ToArray());
        return decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : 0m;
    }

    /// <summary>
    /// Tries "yyyy-MM-dd" first, then "dd/MM/yyyy", so "03/04/2024" reads as 3 April. Anything else
    /// falls back to a general invariant-culture parse.
    /// </summary>
    private static bool TryParseReportDate(string? text, out DateTime date) =>
        DateTime.TryParseExact(text, [DocumentDateFormat, "dd/MM/yyyy"], CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
        || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    /// <summary>
    /// Invoices with a blank contact name group under the single key "(No contact)".
    /// </summary>
    private static string SalesByCustomerContactKey(InvoiceSourceDocumentViewModel invoice) => SafeText(invoice.ContactName, "(No contact)");

    /// <summary>
    /// Walks the dot-separated property names from the root. Empty segments are dropped, so "a..b"
    /// acts as "a.b" and an empty path returns the root with true. The walk fails as soon as a step
    /// is not a JSON object or lacks the property, and then value must not be used. Array indexes
    /// are not supported.
    /// </summary>
    private static bool TryGetJsonPath(JsonElement root, string path, out JsonElement value)
    {
        value = root;
        foreach (var part in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(part, out value))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns false when no settlement has been applied for this draft's id.
    /// </summary>
    private bool TryGetSettlementForDraft(DraftAccountingDocumentRecord draft, out SettlementStateRecord settlement) =>
        _settlementsByDraftId.TryGetValue(draft.DraftId, out settlement!);

    private bool TryGetDraftForLocalOverlayRow(WorkItemRowViewModel row, out DraftAccountingDocumentRecord draft)
    {
        // A row matches a draft by its reference or by the draft id in "N" form,
        // case-insensitively, because SourceReferenceForDraft lists an unreferenced draft under
        // that id. If several drafts match, the first one in dictionary order wins.
        draft = _draftsById.Values.FirstOrDefault(candidate =>
            string.Equals(candidate.Reference, row.Reference, StringComparison.OrdinalIgnoreCase)
            || string.Equals(candidate.DraftId.ToString("N"), row.Reference, StringComparison.OrdinalIgnoreCase))!;
        return draft is not null;
    }

    /// <summary>
    /// An entry counts as the correction's reversal when it is the corrected ledger entry itself,
    /// or when it comes from the same source draft and reverses some entry.
    /// </summary>
    private static bool IsReversalEntryForCorrection(PostedLedgerEntryRecord entry, CorrectionRecord correction) =>
        entry.LedgerEntryId == correction.LedgerEntryId
        || (entry.SourceDraftId == correction.SourceDraftId && entry.ReversesLedgerEntryId is not null);

    /// <summary>
    /// This is the key a draft is listed under in every section row. A blank reference falls back
    /// to the 32-digit "N" form of the id.
    /// </summary>
    private static string SourceReferenceForDraft(DraftAccountingDocumentRecord draft) =>
        string.IsNullOrWhiteSpace(draft.Reference) ? draft.DraftId.ToString("N") : draft.Reference;

    /// <summary>
    /// A draft with no contact shows "-" in the contact column.
    /// </summary>
    private static DraftWorkflowRowViewModel ToDraftRow(DraftAccountingDocumentRecord draft, bool isPosted) =>
        new(draft.DraftId, draft.DocumentType, SourceReferenceForDraft(draft), draft.ContactId?.ToString("N") ?? "-", draft.Status, draft.GrossTotal, isPosted);

    private void UpsertDraftRow(DraftAccountingDocumentRecord draft, bool isPosted)
    {
        // The dictionary is updated before the row is built, so lookups by row resolve to the
        // latest record.
        _draftsById[draft.DraftId] = draft;
        var row = ToDraftRow(draft, isPosted);
        // An existing row is replaced at its own position. A new draft goes to the top, so the
        // newest drafts appear first.
        var index = DraftRows.ToList().FindIndex(existing => existing.DraftId == draft.DraftId);
        if (index >= 0)
        {
            DraftRows[index] = row;
        }
        else
        {
            DraftRows.Insert(0, row);
        }
    }

    /// <summary>
    /// When the current key is not itself a section, this uses the part before the first colon, so
    /// "Sales:Invoices" falls back to "Sales". If neither key exists, InsertOrReplaceWorkItem does
    /// nothing. Drafts get the "warning" tone, and the display reference falls back to the document
    /// number.
    /// </summary>
    private void InsertOrUpdateLocalOverlayWorkItem(DraftAccountingDocumentRecord draft, bool isDraft) =>
        InsertOrReplaceWorkItem(
            _sections.ContainsKey(CurrentSectionKey) ? CurrentSectionKey : CurrentSectionKey.Split(':')[0],
            new WorkItemRowViewModel(
                SourceReferenceForDraft(draft),
                DocumentContactName(draft.ContactId),
                "Local overlay " + draft.DocumentType,
                MoneyDisplay(draft.GrossTotal),
                draft.Status,
                isDraft ? "warning" : "neutral",
                "Local",
                draft.Status,
                LocalOverlayCount: 1,
                DisplayReference: SafeText(draft.Reference, draft.DocumentNumber)));

    /// <summary>
    /// Only the settlement map changes; the row itself is not rebuilt. Passing notify false lets a
    /// caller apply several settlements before one refresh.
    /// </summary>
    private void ApplySettlementToLocalOverlayWorkItem(DraftAccountingDocumentRecord draft, SettlementStateRecord settlement, bool notify)
    {
        _settlementsByDraftId[draft.DraftId] = settlement;
        if (notify)
        {
            NotifyWorkspaceSurfaceChanged();
        }
    }

    /// <summary>
    /// Replaces the row listed under <paramref name="listedAs"/> (by default the row's own
    /// reference), or lists the row first.
    /// </summary>
    private void InsertOrReplaceWorkItem(string sectionKey, WorkItemRowViewModel row, string? listedAs = null)
    {
        // An unknown section key leaves the rows untouched and does not refresh.
        if (!_sections.TryGetValue(sectionKey, out var section))
        {
            return;
        }

        // Matching here is ordinal and case-sensitive. Passing listedAs lets a caller replace a
        // row whose reference has changed since it was listed, as a journal save does.
        var existing = section.Rows.FirstOrDefault(item => string.Equals(item.Reference, listedAs ?? row.Reference, StringComparison.Ordinal));
        if (existing is not null)
        {
            section.Rows[section.Rows.IndexOf(existing)] = row;
        }
        else
        {
            section.Rows.Insert(0, row);
        }

        // The current page is a view over the section rows, so it must be rebuilt after any insert
        // or replace.
        RefreshCurrentSectionPage();
    }

    private void RefreshLocalAccountingActivityFeedRecords() => OnPropertyChanged(nameof(DraftRows));

    private void NotifyWorkspaceSurfaceChanged()
    {
        OnPropertyChanged(nameof(CurrentSection));
        RefreshCurrentSectionPage();
    }

    internal void NotifyContextRailChanged()
    {
        // Both properties are computed from SelectedDocumentRow and the draft map, so they change
        // only when raised here.
        OnPropertyChanged(nameof(CanVoidSelectedDocument));
        OnPropertyChanged(nameof(DocumentVoidActionDetail));
    }

    private void RefreshProjectedViewStateFromCurrentDataset() => NotifyWorkspaceSurfaceChanged();

    private void UpdateProjectedModalDocumentContext(string? documentKey)
    {
        if (documentKey is not null)
        {
            // A null key leaves the selection unchanged. A key that is not in the current section
            // clears the selection to null.
            SelectedDocumentRow = CurrentSection?.Rows.FirstOrDefault(row => string.Equals(row.Reference, documentKey, StringComparison.Ordinal));
        }
    }

    private void ClearOptimisedVatDerivedDraftLines()
    {
        // The removals run over a copied list, so the collection is not changed while it is being
        // enumerated.
        foreach (var line in InvoiceDraftLines.Where(line => line.IsVatDerived).ToList())
        {
            InvoiceDraftLines.Remove(line);
        }
    }

    private void SyncInvoiceDraftPreviewFromState() => UpdateInvoiceDraftTotals();

    /// <summary>
    /// Unparseable text keeps the current picker date rather than clearing it.
    /// </summary>
    private void SyncInvoiceDatePickerDateFromText(string value) =>
        InvoiceDatePickerDate = TryParseReportDate(value, out var date) ? new DateTimeOffset(date) : InvoiceDatePickerDate;

    private void SyncInvoiceDueDatePickerDateFromText(string value) =>
        InvoiceDueDatePickerDate = TryParseReportDate(value, out var date) ? new DateTimeOffset(date) : InvoiceDueDatePickerDate;

    private void UpdateDraftWorkflowGuidance(DraftWorkflowRowViewModel? row) =>
        DraftWorkflowStatus = row is null ? string.Empty : $"{row.DocumentType} {row.Reference}: {row.Status}.";

    private void NotifyDraftWorkflowCommandState() => NotifyContextRailChanged();

    private void NotifyWorkItemWorkflowCommandState() => NotifyContextRailChanged();

    private void AutoDeriveAccountCodeFromScanSignals(DraftWorkflowRowViewModel? row)
    {
        // Fills the account code only while it is blank and the row's draft is known. It takes the
        // first non-blank line code, and if there is none the code stays as it was.
        if (row is not null && string.IsNullOrWhiteSpace(DraftAccountCode) && _draftsById.TryGetValue(row.DraftId, out var draft))
        {
            DraftAccountCode = draft.Lines.Select(line => line.AccountCode).FirstOrDefault(code => !string.IsNullOrWhiteSpace(code)) ?? DraftAccountCode;
        }
    }

    private void HydrateInvoiceDraftFromDocumentDetail()
    {
        // Nothing is copied unless the selected draft row resolves to a stored draft.
        if (SelectedDraftRow is null || !_draftsById.TryGetValue(SelectedDraftRow.DraftId, out var draft))
        {
            return;
        }

        DraftReference = draft.Reference;
        InvoiceCurrencyCode = draft.CurrencyCode;
        // A draft without a date keeps the current date text. The reference and currency are
        // always overwritten.
        InvoiceDate = draft.TransactionDate?.ToString(DocumentDateFormat, CultureInfo.InvariantCulture) ?? InvoiceDate;
        InvoiceDueDate = draft.DueDate?.ToString(DocumentDateFormat, CultureInfo.InvariantCulture) ?? InvoiceDueDate;
    }

    private void ApplySelectedClaimToState(WorkItemRowViewModel? row) => SelectedDocumentRow = row;

    private void HydrateWorkItemDocumentDetail(WorkItemRowViewModel? row) =>
        SelectedActivityRow = row is null ? null : new DashboardActivityRowViewModel(row.Reference, row.Name);

    private void UpdateWorkItemWorkflowGuidance(WorkItemRowViewModel? row) =>
        WorkItemWorkflowGuidance = row is null ? string.Empty : $"{row.Type} {row.Reference}: {row.Status}.";

    private void PersistItemSourceDocumentDefaultForSelectedItem(ItemSourceDocumentViewModel? value)
    {
        // Defaults are keyed by the selected work item's reference. With no item selected, the
        // value is dropped.
        if (SelectedWorkItemRow is { } row)
        {
            _itemSourceDocumentDefaults[row.Reference] = value;
        }
    }

    private void ResetProjectEditor()
    {
        // Chained assignment sets every editor field to the empty string.
        ProjectEditName = ProjectEditCustomer = ProjectEditStatus = ProjectEditStart = ProjectEditDue = string.Empty;
        ProjectEditValue = ProjectEditInvoiced = ProjectEditManager = ProjectEditVisibility = string.Empty;
        ProjectEditorStatus = string.Empty;
    }

    private void UpdateProjectEditorStatus() =>
        ProjectEditorStatus = string.IsNullOrWhiteSpace(ProjectEditName) ? "Enter a project name." : $"Editing {ProjectEditName}.";

    private void UpdateProjectWorkflowState() =>
        ProjectWorkflowStatus = string.IsNullOrWhiteSpace(ProjectWorkflowKind) ? string.Empty : $"{ProjectWorkflowKind} ready.";
}

public static class FinancialDocumentKinds
{
    public const string SalesInvoice = "SalesInvoice";
    public const string PurchaseBill = "PurchaseBill";
    public const string ManualJournal = "ManualJournal";
}

public static class PerthFieldValidator
{
    public const string AgedReceivablesDefaultBuckets = "30,60,90";
    public const string AgedPayablesDefaultBuckets = "30,60,90";
}

public static class SimpleReportTaxModes
{
    public const string Review = "Review";
    public const string SalesOutputTax = "Sales (output tax)";
    public const string PurchasesInputTax = "Purchases (input tax)";
    public const string Adjustments = "Adjustments";
    public const string Exceptions = "Exceptions";
}

public static class SimpleReportTaxJurisdictions
{
    public const string Unspecified = "Unspecified";
}

public static class SimpleReportCashFlowMethods
{
    public const string Indirect = "Indirect";
}

public static class WorkspaceHarnessCatalog
{
    /// <summary>
    /// Unspecified maps to an empty key; every other kind maps to its enum member name.
    /// </summary>
    public static string Key(WorkspaceHarnessKind kind) => kind == WorkspaceHarnessKind.Unspecified ? string.Empty : kind.ToString();
}

public static class OperationsRailHarnessCatalog
{
    /// <summary>
    /// Same mapping as the workspace catalog: Unspecified gives an empty key, any other kind gives
    /// its member name.
    /// </summary>
    public static string Key(OperationsRailHarnessKind kind) => kind == OperationsRailHarnessKind.Unspecified ? string.Empty : kind.ToString();
}
