using Jalsavo.Application.Accounting;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// The invoices and bills posted in the open company file through its accounting client, with
/// their payments and corrections, for the reports and the dashboard that otherwise read the
/// imported backup.
/// </summary>
public partial class MainWindowViewModel
{
    /// <summary>
    /// Posted invoices (or bills) dated on or before the date, each with what was paid and what was
    /// credited, written off or voided on or before it. An undated document counts from its creation.
    /// </summary>
    private List<(DraftAccountingDocumentRecord Draft, DateTime Date, decimal Paid, decimal Credited)> PostedDocuments(bool sales, DateTime asAt)
    {
        var settled = PostedSettlements(asAt);
        return _accountingClient.ListDraftsAsync().GetAwaiter().GetResult()
            .Select(draft => (Draft: draft, Date: draft.TransactionDate?.ToDateTime(TimeOnly.MinValue) ?? draft.CreatedAtUtc.Date))
            .Where(item => item.Draft.DocumentType == (sales ? FinancialDocumentKinds.SalesInvoice : FinancialDocumentKinds.PurchaseBill)
                && item.Draft.Status is not ("Draft" or "Submitted" or "Authorised" or "Archived") && item.Draft.ContactId.HasValue && item.Date <= asAt)
            .Select(item => (item.Draft, item.Date, settled[item.Draft.DraftId].Sum(row => row.PaymentsValue), settled[item.Draft.DraftId].Sum(row => row.CreditsValue)))
            .ToList();
    }

    /// <summary>
    /// The payments and corrections recorded against posted documents on or before the date, as
    /// statement rows by document.
    /// </summary>
    private ILookup<Guid, CustomerStatementTransactionRowViewModel> PostedSettlements(DateTime asAt) =>
        _accountingClient.ListPaymentsAsync().GetAwaiter().GetResult()
            .Where(payment => payment.PaymentDateUtc.Date <= asAt)
            .SelectMany(payment => payment.Allocations.Select(allocation => (allocation.SourceDraftId, Row: new CustomerStatementTransactionRowViewModel(
                payment.PaymentDateUtc.Date, "Payment", payment.Reference ?? string.Empty, string.Empty, null, string.Empty, 0m, allocation.Amount, 0m, 0m, 0m, false, false))))
            .Concat(_accountingClient.ListCorrectionsAsync().GetAwaiter().GetResult()
                .Where(correction => correction.CreatedAtUtc.Date <= asAt)
                .Select(correction => (correction.SourceDraftId, Row: new CustomerStatementTransactionRowViewModel(
                    correction.CreatedAtUtc.Date, correction.CorrectionType switch { "CreditNote" => "Credit note", "WriteOff" => "Write-off", _ => "Void" },
                    correction.Reference ?? string.Empty, string.Empty, null, string.Empty, 0m, 0m, correction.Amount, 0m, 0m, false, false))))
            .ToLookup(item => item.SourceDraftId, item => item.Row);

    /// <summary>
    /// Whether the open company's connection row reads Connected, for the dashboard's System Health.
    /// </summary>
    private bool _isSyncConnected;

    /// <summary>
    /// Lists the connection as the Sync workspace's cards show it: its source binding in
    /// Connections, in the connection row of the dashboard and the Sync overview and in the
    /// dashboard's Sync tile, and its runs, newest first, in Sync History.
    /// </summary>
    public void ShowSyncConnection(GardeVoBridgeConnectionDialogViewModel connection)
    {
        var binding = connection.IsSourceBound ? connection.SourceBinding : null;
        var status = binding is null ? "Waiting" : binding.AttachmentStatus is "Revoked" or "Detached" or "Rejected" ? binding.AttachmentStatus : "Connected";
        var row = new WorkItemRowViewModel("SYNC-XERO", connection.ProviderName + " connection", "Sync sidecar",
            binding?.ExternalOrganisationName ?? "Not connected", status, status == "Connected" ? "success" : "warning");
        _isSyncConnected = status == "Connected";
        InsertOrReplaceWorkItem("Sync:Connections", row);
        foreach (var key in new[] { "Dashboard", "Sync" }.Where(key => GetSectionRows(key).Any(item => item.Reference == row.Reference)))
        {
            InsertOrReplaceWorkItem(key, row);
        }

        if (_sections.TryGetValue("Sync:Sync History", out var history))
        {
            history.Rows.Clear();
            foreach (var run in connection.SyncRuns)
            {
                history.Rows.Add(new WorkItemRowViewModel($"RUN-{connection.SyncRuns.Count - history.Rows.Count}", run.Mode, "Sync run", run.StartedAt, run.Status,
                    run.Status == "Completed" ? "success" : "warning"));
            }
        }

        RefreshCurrentSectionPage();
    }
}
