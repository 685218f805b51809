/*
 * Turns an imported accounting source into display rows for a read-only demo workspace, with one
 * builder each for asset disposals, accounts, tax rates, tracking categories and journals. Each
 * builder reads the import result (the account builder also reads a trial balance report), orders
 * the records, projects each into a WorkItemRowViewModel and returns them as an
 * ObservableCollection. When a builder produces no rows, it returns the EmptyRows set instead,
 * using a section code and a message. The builders share no state and can be called in any order.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using Jalsavo.Import.GardeVo;
using Jalsavo.Reporting;

namespace Jalsavo.App.ViewModels;

public static partial class DemoAccountingWorkspace
{
    /// <summary>
    /// Builds disposal rows from raw fixed-asset XML snapshots rather than typed records, so every
    /// displayed value is read with FirstXmlText from a list of candidate element names plus a
    /// fallback.
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildDisposalRows(GardeVoImportResult result)
    {
        // Section names are compared case-insensitively, so "fixedassetdetails" also qualifies. A
        // snapshot must then also pass the disposal evidence test to be kept.
        var disposalSnapshots = result.SourceSnapshots
            .Where(snapshot => string.Equals(snapshot.SectionName, "FixedAssetDetails", StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(snapshot.SectionName, "FixedAssetSnapshots", StringComparison.OrdinalIgnoreCase))
            .Where(snapshot => HasExplicitDisposalEvidence(snapshot.RawXml))
            .ToArray();

        // No qualifying snapshots gives a single "Planned" placeholder set, since disposal posting
        // is not produced here.
        if (disposalSnapshots.Length == 0)
        {
            return EmptyRows("DISPOSALS", "No asset disposal records were present in this source snapshot. Disposal posting and gain/loss journals are planned.", "Planned");
        }

        // One row per qualifying snapshot. The reference uses the first of Name, AssetName or Id,
        // or the snapshot's SourceKey if none is found. The amount column shows "-" when no
        // disposal amount or price element is present.
        return new ObservableCollection<WorkItemRowViewModel>(disposalSnapshots.Select(snapshot => new WorkItemRowViewModel(
            DocumentReference("DISP", FirstXmlText(snapshot.RawXml, ["Name", "AssetName", "Id"], snapshot.SourceKey), snapshot.GardeVoId),
            FirstXmlText(snapshot.RawXml, ["Name", "AssetName", "Description"], "Asset disposal evidence"),
            "Asset disposal evidence",
            FirstXmlText(snapshot.RawXml, ["DisposalAmount", "SalePrice", "Amount"], "-"),
            "Source evidence",
            "sync",
            "Imported",
            "None",
            FirstXmlText(snapshot.RawXml, ["DisposalDate", "Date"], "No date"),
            "Read-only",
            "-",
            "-",
            "Review",
            snapshot.XeroId.HasValue ? "Mapped source ID" : "NotMapped",
            "Projection / Planned posting")));
    }

    /// <summary>
    /// Three checks run in order, and the first that succeeds returns true: a status containing a
    /// disposal word, a non-blank disposal or sale date, then a non-zero proceeds amount.
    /// </summary>
    private static bool HasExplicitDisposalEvidence(string rawXml)
    {
        // The empty-string fallback means a snapshot with no status element simply fails the
        // substring tests below.
        var status = FirstXmlText(rawXml, ["AssetStatus", "Status", "DisposalStatus"], string.Empty);
        // This is a case-insensitive substring match, so "Fully Disposed" or "SOLD" both count.
        if (status.Contains("disposed", StringComparison.OrdinalIgnoreCase) ||
            status.Contains("sold", StringComparison.OrdinalIgnoreCase) ||
            status.Contains("written off", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(FirstXmlText(rawXml, ["DisposalDate", "DisposedDate", "SoldDate", "SaleDate"], string.Empty)))
        {
            return true;
        }

        // An amount of 0 is treated as no evidence, as is a missing one. For example, SalePrice 0
        // with no status or date gives false.
        var disposalAmount = FirstDecimal(rawXml, ["DisposalAmount", "SalePrice", "SaleAmount", "ProceedsAmount", "DisposalProceeds"]);
        return disposalAmount is not null && disposalAmount != 0m;
    }

    /// <summary>
    /// Each chart-of-accounts record is joined with its trial balance figures, its journal line
    /// count and, for bank accounts, its bank transaction count.
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildAccountRows(GardeVoImportResult result, TrialBalanceReport trialBalance)
    {
        // Rows are keyed by account code, ignoring case. When the trial balance holds several rows
        // with the same code, only the first is used.
        var balances = trialBalance.Rows
            .Where(row => !string.IsNullOrWhiteSpace(row.AccountCode))
            .GroupBy(row => row.AccountCode, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        // Counts journal lines per account code across all journals. Lines with a blank code are
        // dropped and never counted.
        var journalLineCounts = result.Journals
            .SelectMany(journal => journal.Lines)
            .Where(line => !string.IsNullOrWhiteSpace(line.AccountCode))
            .GroupBy(line => line.AccountCode, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);

        // Transactions without a bank account ID are skipped. The rest are counted per ID, which
        // is later matched against an account's XeroId.
        var bankTransactionCountsByAccountId = result.BankTransactions
            .Where(transaction => transaction.BankAccountId is not null)
            .GroupBy(transaction => transaction.BankAccountId!.Value)
            .ToDictionary(group => group.Key, group => group.Count());

        var rows = result.Accounts
            .OrderBy(account => account.Code, StringComparer.OrdinalIgnoreCase)
            .Select(account =>
            {
                // The same key serves as the lookup for balance and line count. An account whose
                // key matches no trial balance row shows a zero balance and debit/credit.
                var key = SafeText(account.Code, "UNMAPPED");
                balances.TryGetValue(key, out var balance);
                var balanceAmount = balance?.NetAmount ?? 0m;
                var lineCount = journalLineCounts.GetValueOrDefault(key);
                // An account without a XeroId cannot be linked to bank transactions, so its count
                // is 0.
                var sourceTransactionCount = account.XeroId is { } accountId ? bankTransactionCountsByAccountId.GetValueOrDefault(accountId) : 0;
                // Only accounts that IsBankAccount accepts show the bank transaction count, for
                // example "12 bank tx / 30 journal line(s)".
                var activity = IsBankAccount(account)
                    ? $"{sourceTransactionCount:N0} bank tx / {lineCount:N0} journal line(s)"
                    : $"{lineCount:N0} journal line(s)";

                return new WorkItemRowViewModel(
                    key,
                    SafeText(account.Name, "Unnamed account"),
                    SafeText(account.Type, "Account"),
                    Money(balanceAmount, account.CurrencyCode),
                    DisplayStatus(account.Status),
                    StatusTone(account.Status),
                    SafeText(account.Status, "Imported"),
                    "None",
                    SafeText(account.TaxType, "No tax default"),
                    SafeText(account.Class, "No class"),
                    Money(balance?.Debit ?? 0m, account.CurrencyCode),
                    Money(balance?.Credit ?? 0m, account.CurrencyCode),
                    activity,
                    account.XeroId.HasValue ? "Mapped source ID" : "NotMapped",
                    "Read-only + Planned overlays",
                    default,
                    key);
            })
            .ToArray();

        // Accounts are ordered by code, ignoring case, before projection.
        return rows.Length > 0 ? new ObservableCollection<WorkItemRowViewModel>(rows) : EmptyRows("ACCOUNTS", "No chart of accounts records were present in this source snapshot.", "Read-only");
    }

    /// <summary>
    /// Tax rates are ordered by TaxType, falling back to the name or "Tax rate" for the sort key.
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildTaxRateRows(GardeVoImportResult result)
    {
        var rows = result.TaxRates
            .OrderBy(taxRate => SafeText(taxRate.TaxType, taxRate.Name ?? "Tax rate"), StringComparer.OrdinalIgnoreCase)
            .Select(taxRate =>
            {
                // The reference uses TaxType, with a DocumentReference built from the name and
                // GardeVoId as the fallback.
                var reference = SafeText(taxRate.TaxType, DocumentReference("TAX", taxRate.Name, taxRate.GardeVoId));
                // Each component is shown as name and rate, with a missing rate printed as 0. For
                // example, components GST 10 and Levy 2.5 give "GST 10%, Levy 2.5%".
                var components = taxRate.Components.Count == 0
                    ? "No imported components"
                    : string.Join(", ", taxRate.Components.Select(component => $"{SafeText(component.Name, "Component")} {component.Rate ?? 0m:0.##}%"));
                // DisplayTaxRate is preferred, then EffectiveRate, then 0. With DisplayTaxRate
                // null and EffectiveRate 15 the rate is 15. The "0.##" format drops trailing
                // zeros, so 12.50 prints as "12.5%".
                var effectiveRate = taxRate.DisplayTaxRate ?? taxRate.EffectiveRate ?? 0m;
                return new WorkItemRowViewModel(
                    reference,
                    SafeText(taxRate.Name, reference),
                    "Tax rate",
                    $"{effectiveRate:0.##}%",
                    DisplayStatus(taxRate.Status),
                    StatusTone(taxRate.Status),
                    SafeText(taxRate.Status, "Imported"),
                    "None",
                    $"{taxRate.EffectiveRate ?? effectiveRate:0.##}%",
                    $"{taxRate.Components.Count:N0} component(s)",
                    $"{taxRate.DisplayTaxRate ?? effectiveRate:0.##}%",
                    $"{taxRate.EffectiveRate ?? effectiveRate:0.##}%",
                    components,
                    "NotMapped",
                    "Read-only + Planned overlays",
                    default,
                    reference);
            })
            .ToArray();

        return rows.Length > 0 ? new ObservableCollection<WorkItemRowViewModel>(rows) : EmptyRows("TAX-RATES", "No tax-rate records were present in this source snapshot.", "Read-only");
    }

    /// <summary>
    /// Produces a flat list in which each category row is followed directly by rows for its
    /// options.
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildTrackingCategoryRows(GardeVoImportResult result)
    {
        // Categories are ordered by name, with SourceKey as the sort fallback for unnamed ones.
        var rows = result.TrackingCategories
            .OrderBy(category => SafeText(category.Name, category.SourceKey), StringComparer.OrdinalIgnoreCase)
            .SelectMany(category =>
            {
                // Option references are prefixed with this value, so it must be computed before
                // the option rows are built.
                var categoryReference = SafeText(category.Name, DocumentReference("TRACK", category.Name, category.GardeVoId));
                var categoryRow = new WorkItemRowViewModel(
                    categoryReference,
                    SafeText(category.Name, "Tracking category"),
                    "Tracking category",
                    $"{category.Options.Count:N0} option(s)",
                    DisplayStatus(category.Status),
                    StatusTone(category.Status),
                    SafeText(category.Status, "Imported"),
                    "None",
                    "Category",
                    $"{category.Options.Count:N0} option(s)",
                    "-",
                    "-",
                    category.Options.Count == 0 ? "No options" : string.Join(", ", category.Options.Take(6).Select(option => SafeText(option.Name, "Unnamed option"))),
                    category.XeroId.HasValue ? "Mapped source ID" : "NotMapped",
                    "Read-only + Planned overlays",
                    default,
                    categoryReference);

                // Options are ordered by name within their category. Each option's reference is
                // category and option joined by a colon, for example "Region:North", which keeps
                // options with the same name in different categories apart.
                var optionRows = category.Options
                    .OrderBy(option => SafeText(option.Name, "Tracking option"), StringComparer.OrdinalIgnoreCase)
                    .Select(option =>
                    {
                        var optionName = SafeText(option.Name, "Tracking option");
                        return new WorkItemRowViewModel(
                            categoryReference + ":" + optionName,
                            optionName,
                            "Tracking option",
                            SafeText(category.Name, "Tracking category"),
                            DisplayStatus(option.Status),
                            StatusTone(option.Status),
                            SafeText(option.Status, "Imported"),
                            "None",
                            SafeText(category.Name, "Category"),
                            "Option",
                            "-",
                            "-",
                            "Available for document line validation",
                            option.XeroId.HasValue ? "Mapped source ID" : "NotMapped",
                            "Read-only + Planned overlays",
                            default,
                            optionName);
                    });

                // Putting the category row first keeps each parent directly above its children in
                // the flattened output.
                return new[] { categoryRow }.Concat(optionRows);
            })
            .ToArray();

        return rows.Length > 0 ? new ObservableCollection<WorkItemRowViewModel>(rows) : EmptyRows("TRACKING", "No tracking category records were present in this source snapshot.", "Read-only");
    }

    /// <summary>
    /// Journal amounts are always formatted as AUD, whatever currency the source records use.
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildJournalRows(GardeVoImportResult result)
    {
        // Newest journals come first. Journals without a date map to DateTime.MinValue and fall to
        // the end. Ties are broken by journal number, descending, with a missing number treated as
        // 0.
        var rows = result.Journals
            .OrderByDescending(journal => journal.JournalDate ?? DateTime.MinValue)
            .ThenByDescending(journal => journal.JournalNumber ?? 0)
            .Select(journal =>
            {
                var reference = DocumentReference("JRN", journal.JournalNumber?.ToString(CultureInfo.InvariantCulture), journal.GardeVoId);
                // The debit column sums the positive line amounts, and the credit column is the
                // absolute value of the negative sum. For example, lines +100, −60 and −40 give
                // debit 100 and credit 100.
                return new WorkItemRowViewModel(
                    reference,
                    SafeText(journal.Reference, "Journal " + (journal.JournalNumber?.ToString(CultureInfo.InvariantCulture) ?? journal.SourceKey)),
                    SafeText(journal.SourceType, "Journal"),
                    Money(journal.NetAmount, "AUD"),
                    journal.IsBalanced ? "Balanced" : "Review",
                    journal.IsBalanced ? "success" : "warning",
                    "Imported",
                    "None",
                    journal.JournalDate?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "No date",
                    $"{journal.Lines.Count:N0} line(s)",
                    Money(journal.Lines.Where(line => line.NetAmount > 0m).Sum(line => line.NetAmount ?? 0m), "AUD"),
                    Money(Math.Abs(journal.Lines.Where(line => line.NetAmount < 0m).Sum(line => line.NetAmount ?? 0m)), "AUD"),
                    journal.IsBalanced ? "Balanced" : "Unbalanced",
                    journal.XeroId.HasValue ? "Mapped source ID" : "NotMapped",
                    "Read-only");
            })
            .ToArray();

        // Returns the JOURNALS placeholder set when the import held no journals.
        return rows.Length > 0 ? new ObservableCollection<WorkItemRowViewModel>(rows) : EmptyRows("JOURNALS", "No journal entries were present in this source snapshot.", "Read-only");
    }
}
