using System.Globalization;
using Jalsavo.Application.Accounting;
using Jalsavo.Import.GardeVo;
using Jalsavo.Persistence.Sqlite;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// What the open company holds beside its sections' source: its imported evidence as one backup
/// (the imported XML, or for a company made from a datapack the backup set its current entity
/// snapshots project) and the journals posted in its store.
/// </summary>
public partial class MainWindowViewModel
{
    private static GardeVoImportResult? LoadCompanyImport(LocalCompanyFileDatabase database)
    {
        if (database.GetLatestImportBatch() is { } batch)
        {
            return DemoAccountingWorkspace.LoadImportResultFromRawXml(batch.RawXml, batch.SourceFileName, batch.SourceChecksumSha256);
        }

        return database.LoadCurrentTemporalProjection() is { } projection
            ? DemoAccountingWorkspace.LoadImportResultFromRawXml(projection.RawXml, projection.SourceFileName, projection.SourceChecksumSha256)
            : null;
    }

    /// <summary>
    /// The manual journals already posted in the company file go back into the ledger when it opens.
    /// </summary>
    private void LoadPostedLedger()
    {
        var journals = _accountingClient.ListLedgerEntriesAsync().GetAwaiter().GetResult()
            .Where(entry => entry.SourceType == FinancialDocumentKinds.ManualJournal)
            .Select(entry => PostedJournalRow(entry, null));
        ShowPostedLedgerAsync(journals).GetAwaiter().GetResult();
    }

    private static WorkItemRowViewModel PostedJournalRow(PostedLedgerEntryRecord entry, string? draftReference) =>
        new(
            "JNL-" + entry.JournalNumber.ToString(CultureInfo.InvariantCulture),
            entry.Reference ?? draftReference ?? entry.SourceType,
            "Manual Journal",
            MoneyDisplay(entry.Lines.Sum(line => line.Debit)),
            "Posted",
            "success",
            "Local",
            "Posted",
            AmountPaid: MoneyDisplay(entry.Lines.Sum(line => line.Debit)),
            AmountDue: MoneyDisplay(entry.Lines.Sum(line => line.Credit)),
            LocalOverlayCount: 1);

    /// <summary>
    /// Lists posted journals in the ledger's journals and the posted balances in its trial balance.
    /// </summary>
    private async Task ShowPostedLedgerAsync(IEnumerable<WorkItemRowViewModel> journals)
    {
        foreach (var row in journals)
        {
            InsertOrReplaceWorkItem("Ledger:Manual Journals", row);
            InsertOrReplaceWorkItem("Ledger:Journal Entries", row);
        }

        foreach (var balance in (await _accountingClient.BuildTrialBalanceAsync()).Rows)
        {
            InsertOrReplaceWorkItem("Ledger:Trial Balance", new WorkItemRowViewModel(
                balance.AccountCode + " (posted)", balance.AccountName, "Posted ledger", MoneyDisplay(balance.NetAmount), "Posted", "success", "Local", "Posted",
                AmountPaid: MoneyDisplay(balance.Debit), AmountDue: MoneyDisplay(balance.Credit)));
        }
    }
}
