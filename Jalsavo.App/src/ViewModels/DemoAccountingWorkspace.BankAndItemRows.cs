/*
 * Builds the grid rows for the bank account, monthly cash-flow, contact, item, inventory,
 * price-list and item-category views from one imported snapshot. Each builder turns source records
 * into WorkItemRowViewModel instances by passing positional arguments, so the argument order
 * decides which column each value lands in. Bank account rows join three lookups prepared up
 * front: trial-balance rows, journal line counts and bank transactions. The four item-based views
 * all start from BuildItemSourceDocuments, and contacts start from BuildContactSourceDocuments.
 * Only the bank account and cash-flow builders swap an empty result for a single EmptyRows
 * placeholder.
 */
using Jalsavo.Contracts;
using Jalsavo.Import.GardeVo;
using Jalsavo.Reporting;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace Jalsavo.App.ViewModels;

public static partial class DemoAccountingWorkspace
{
    /// <summary>
    /// Produces one row per account that IsBankAccount accepts, ordered by code case-insensitively.
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildBankAccountRows(GardeVoImportResult result, TrialBalanceReport trialBalance)
    {
        // Blank codes are dropped so they cannot become keys. Codes that differ only by case
        // collapse into one entry, and the first trial-balance row wins.
        var balances = trialBalance.Rows
            .Where(row => !string.IsNullOrWhiteSpace(row.AccountCode))
            .GroupBy(row => row.AccountCode, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        // Counts journal lines per account code across every journal. These counts only feed the
        // activity text, where a missing code reads as 0.
        var journalLineCounts = result.Journals
            .SelectMany(journal => journal.Lines)
            .Where(line => !string.IsNullOrWhiteSpace(line.AccountCode))
            .GroupBy(line => line.AccountCode, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);

        // Transactions without a BankAccountId cannot be linked to an account and are skipped. The
        // remaining transactions are keyed by that id so each account can find its own by XeroId.
        var bankTransactionsByAccountId = result.BankTransactions
            .Where(transaction => transaction.BankAccountId.HasValue)
            .GroupBy(transaction => transaction.BankAccountId!.Value)
            .ToDictionary(group => group.Key, group => group.ToArray());

        var rows = result.Accounts
            .Where(IsBankAccount)
            .OrderBy(account => account.Code, StringComparer.OrdinalIgnoreCase)
            .Select(account =>
            {
                // The lookups use this display code, so the balance and journal count are read
                // under the fallback text when the code falls back.
                var code = SafeText(account.Code, "UNMAPPED");
                // On a miss, balance stays null and the amount column shows 0 through the
                // null-coalescing operator below.
                balances.TryGetValue(code, out var balance);
                // An account with no XeroId, or whose id has no transactions, gets an empty array,
                // so the counts below are zero.
                var bankTransactions = account.XeroId.HasValue && bankTransactionsByAccountId.TryGetValue(account.XeroId.Value, out var items)
                    ? items
                    : [];

                var unreconciledCount = bankTransactions.Count(transaction => !transaction.IsReconciled);
                // The length check avoids dividing by zero. The decimal multiply keeps fractions:
                // 1 reconciled of 3 gives 33.333…, which the "0.#" format prints as "33.3%", and 3
                // of 4 gives "75%".
                var reconciledRate = bankTransactions.Length == 0
                    ? "No tx"
                    : $"{bankTransactions.Count(transaction => transaction.IsReconciled) * 100m / bankTransactions.Length:0.#}%";
                // DefaultIfEmpty stops Max from throwing when no transaction has a date. The
                // type's default value is then turned into "No activity" below, and a transaction
                // actually dated at that default would show the same way.
                var lastActivity = bankTransactions
                    .Where(transaction => transaction.Date.HasValue)
                    .Select(transaction => transaction.Date!.Value)
                    .DefaultIfEmpty()
                    .Max();

                return new WorkItemRowViewModel(
                    code,
                    SafeText(account.Name, "Unnamed bank account"),
                    SafeText(account.Type, "Bank account"),
                    Money(balance?.NetAmount ?? 0, account.CurrencyCode),
                    DisplayStatus(account.Status),
                    StatusTone(account.Status),
                    SafeText(account.Status, "Imported"),
                    "None",
                    SafeText(account.CurrencyCode, "AUD"),
                    reconciledRate,
                    $"{unreconciledCount:N0}",
                    lastActivity == default ? "No activity" : lastActivity.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                    $"{bankTransactions.Length:N0} bank tx / {journalLineCounts.GetValueOrDefault(code):N0} journal line(s)",
                    account.XeroId.HasValue ? "Mapped source ID" : "NotMapped",
                    "Read-only + Planned overlays",
                    0,
                    code,
                    string.Empty,
                    string.Empty);
            })
            .ToArray();

        // An empty result becomes a placeholder row, so the grid shows an explanation instead of
        // being blank.
        return rows.Length == 0
            ? EmptyRows("BANK-ACCOUNTS", "No bank accounts were present in this source snapshot.", "Read-only")
            : [.. rows];
    }

    /// <summary>
    /// Groups dated bank transactions by calendar month, newest month first. Undated transactions
    /// are left out entirely.
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildBankCashFlowRows(GardeVoImportResult result)
    {
        var rows = result.BankTransactions
            .Where(transaction => transaction.Date.HasValue)
            .GroupBy(transaction => new DateTime(transaction.Date!.Value.Year, transaction.Date.Value.Month, 1))
            .OrderByDescending(group => group.Key)
            .Select(group =>
            {
                // A null total counts as 0. For totals of +500, -200 and null, net is 300, inflows
                // are 500 and outflows are shown as a positive 200. A net of exactly zero is
                // labelled source-positive with the success tone.
                var net = group.Sum(transaction => transaction.Total ?? 0);
                var reconciled = group.Count(transaction => transaction.IsReconciled);
                return new WorkItemRowViewModel(
                    $"CASH-{group.Key:yyyy-MM}",
                    group.Key.ToString("MMMM yyyy", CultureInfo.InvariantCulture),
                    "Cash flow period",
                    Money(net, "AUD"),
                    net >= 0 ? "Net inflow/source-positive" : "Net outflow/source-negative",
                    net >= 0 ? "success" : "warning",
                    "Projection",
                    "None",
                    group.Key.ToString("MM/yyyy", CultureInfo.InvariantCulture),
                    $"{group.Count():N0} transaction(s)",
                    Money(group.Where(transaction => (transaction.Total ?? 0) >= 0).Sum(transaction => transaction.Total ?? 0), "AUD"),
                    Money(Math.Abs(group.Where(transaction => (transaction.Total ?? 0) < 0).Sum(transaction => transaction.Total ?? 0)), "AUD"),
                    $"{reconciled:N0} reconciled",
                    "NotMapped",
                    "Projection",
                    0,
                    string.Empty,
                    string.Empty,
                    string.Empty);
            })
            .ToArray();

        return rows.Length == 0
            ? EmptyRows("CASH-FLOW", "No bank transaction dates were available for cash-flow projection.", "Projection")
            : [.. rows];
    }

    /// <summary>
    /// Uses a case-insensitive substring test on either Type or Class, so any value containing
    /// "bank" qualifies.
    /// </summary>
    private static bool IsBankAccount(GardeVoAccountRecord account)
        => SafeText(account.Type, string.Empty).Contains("BANK", StringComparison.OrdinalIgnoreCase)
           || SafeText(account.Class, string.Empty).Contains("BANK", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rows keep the enumeration order of the contact dictionary's Values, because no sort is
    /// applied here.
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildContactRows(GardeVoImportResult result)
        => new(BuildContactSourceDocuments(result).Values
            .Select(contact => new WorkItemRowViewModel(
                contact.Reference,
                contact.Name,
                contact.Role,
                contact.DefaultCurrency,
                contact.Status,
                StatusTone(contact.Status),
                "Source",
                "None",
                contact.Email,
                contact.Phone,
                $"Sales {contact.SalesInvoiceCount:N0}",
                $"Bills {contact.PurchaseBillCount:N0}",
                contact.XeroId.HasValue ? "ContactID" : "No remote id",
                "NotMapped",
                "Read-only",
                0,
                string.Empty,
                string.Empty,
                string.Empty)));

    /// <summary>
    /// "Mapped" needs both an account mapping and tax defaults. The tone only checks the account
    /// mapping, so an item with accounts but no tax defaults reads "Review mapping" with the
    /// success tone.
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildItemRows(GardeVoImportResult result)
        => new(BuildItemSourceDocuments(result).Values
            .OrderBy(item => item.Code, StringComparer.OrdinalIgnoreCase)
            .Select(item => new WorkItemRowViewModel(
                item.Reference,
                item.Name,
                item.Category,
                ItemUsageLabel(item),
                item.HasAccountMapping && item.HasTaxDefaults ? "Mapped" : "Review mapping",
                item.HasAccountMapping ? "success" : "warning",
                item.IsSold ? "Yes" : "No",
                item.IsBought ? "Yes" : "No",
                ShortDefault(item.SalesAccountCode),
                ShortDefault(item.PurchaseAccountCode),
                ShortDefault(item.SalesTaxType),
                ShortDefault(item.PurchaseTaxType),
                item.SalesUnitPriceDisplay,
                item.PurchaseUnitPriceDisplay,
                "Read-only + Overlay",
                0,
                item.Code,
                string.Empty,
                string.Empty)));

    /// <summary>
    /// The inventory state is found by a substring match on "Inventory-like". Such items get the
    /// warning tone and everything else is treated as non-stock. The quantity and asset-account
    /// columns are fixed text, and the purchase account comes before the sales account in this
    /// view.
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildInventoryRows(GardeVoImportResult result)
        => new(BuildItemSourceDocuments(result).Values
            .OrderBy(item => item.Code, StringComparer.OrdinalIgnoreCase)
            .Select(item => new WorkItemRowViewModel(
                item.Reference,
                item.Name,
                item.Category,
                ItemUsageLabel(item),
                item.InventoryState.Contains("Inventory-like", StringComparison.OrdinalIgnoreCase) ? "Inventory-like" : "Non-stock",
                item.InventoryState.Contains("Inventory-like", StringComparison.OrdinalIgnoreCase) ? "warning" : "success",
                item.IsSold ? "Yes" : "No",
                item.IsBought ? "Yes" : "No",
                "Qty absent",
                "No asset account",
                ShortDefault(item.PurchaseAccountCode),
                ShortDefault(item.SalesAccountCode),
                LastUsedLabel(item),
                "Source projection",
                "Projection",
                0,
                item.Code,
                string.Empty,
                string.Empty)));

    /// <summary>
    /// An item counts as priced when either its sales or its purchase unit price is above zero, so
    /// zero and negative prices both show "Missing price".
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildPriceListRows(GardeVoImportResult result)
        => new(BuildItemSourceDocuments(result).Values
            .OrderBy(item => item.Code, StringComparer.OrdinalIgnoreCase)
            .Select(item => new WorkItemRowViewModel(
                item.Reference,
                item.Name,
                item.Category,
                ItemUsageLabel(item),
                item.SalesUnitPrice > 0 || item.PurchaseUnitPrice > 0 ? "Priced" : "Missing price",
                item.SalesUnitPrice > 0 || item.PurchaseUnitPrice > 0 ? "success" : "warning",
                item.IsSold ? "Yes" : "No",
                item.IsBought ? "Yes" : "No",
                ShortDefault(item.SalesAccountCode),
                ShortDefault(item.PurchaseAccountCode),
                ShortDefault(item.SalesTaxType),
                ShortDefault(item.PurchaseTaxType),
                item.SalesUnitPriceDisplay,
                item.PurchaseUnitPriceDisplay,
                "Projection + Overlay",
                0,
                item.Code,
                string.Empty,
                string.Empty)));

    /// <summary>
    /// Blank categories group under "Uncategorised". Grouping ignores case, and each group's key
    /// keeps the spelling of its first item. The reference is upper-cased with spaces turned into
    /// hyphens, so "Office supplies" becomes "CAT-OFFICE-SUPPLIES". Line counts and totals are
    /// summed over the items in the group.
    /// </summary>
    private static ObservableCollection<WorkItemRowViewModel> BuildCategoryRows(GardeVoImportResult result)
        => new(BuildItemSourceDocuments(result).Values
            .GroupBy(item => SafeText(item.Category, "Uncategorised"), StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => new WorkItemRowViewModel(
                "CAT-" + group.Key.ToUpperInvariant().Replace(' ', '-'),
                group.Key,
                "Projected item classification",
                $"{group.Count():N0} item(s)",
                "Projection",
                "sync",
                "Source projection",
                "Local planned",
                $"{group.Sum(item => item.SalesLineCount):N0} sales lines",
                $"{group.Sum(item => item.PurchaseLineCount):N0} purchase lines",
                Money(group.Sum(item => item.SalesLineTotal), "AUD"),
                Money(group.Sum(item => item.PurchaseLineTotal), "AUD"),
                "No source category model",
                "NotMapped",
                "Projection / Planned",
                0,
                group.Key,
                string.Empty,
                string.Empty)));
}
