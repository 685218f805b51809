/*
 * Maps imported records, report lines and template settings into the view models and projections
 * that the main window's dashboard, report tables and sales-by-customer ranking show. Most mappers
 * depend only on their input. The instance ones also read view-model state: the selected activity
 * category, whether account codes are shown, and the sales currency code. The general ledger
 * mapper also updates a running-balance dictionary that the caller owns, so lines must reach it in
 * posting order for each account.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalsavo.Application.Accounting;
using Jalsavo.Application.DocumentRendering;
using Jalsavo.Contracts;
using Jalsavo.Import.GardeVo;
using Jalsavo.Persistence.Sqlite;
using Jalsavo.Reporting;
using Jalsavo.App.Services;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Net.Security;
using System.Runtime;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.IO.Compression;
using System.Web;

namespace Jalsavo.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Copies the template's id, name, three colours and layout density into an option for template
    /// selection.
    /// </summary>
    private static Jalsavo.App.ViewModels.InvoiceTemplateOptionViewModel ToInvoiceTemplateOption(
        Jalsavo.Application.DocumentRendering.InvoiceTemplateSettings template) =>
        new(
            template.TemplateId,
            template.TemplateName,
            template.PrimaryColor,
            template.SecondaryColor,
            template.AccentColor,
            template.LayoutDensity);

    /// <summary>
    /// Carries over only the scenario's id, name and detail.
    /// </summary>
    private static Jalsavo.App.ViewModels.InvoiceTemplatePreviewScenarioViewModel ToInvoiceTemplatePreviewScenario(
        Jalsavo.Application.DocumentRendering.InvoiceTemplatePreviewScenario scenario) =>
        new(scenario.ScenarioId, scenario.Name, scenario.Detail);

    /// <summary>
    /// Missing net amounts come in as zero, so a group with only such lines sums to zero rather
    /// than being skipped. An account takes the name and type of its first line, as the reports do.
    /// </summary>
    private Jalsavo.Application.Accounting.DashboardSourceLedgerAccount ToDashboardLedgerAccount(IGrouping<string, LedgerActivityLine> group) =>
        new(
            group.Key,
            group.First().AccountName ?? string.Empty,
            group.First().AccountType ?? string.Empty,
            group.Sum(line => line.Amount));

    /// <summary>
    /// A contact with no name shows as "Unknown contact", and one with no status shows as
    /// "Imported".
    /// </summary>
    private Jalsavo.Application.Accounting.DashboardSourceContact ToDashboardSourceContact(GardeVoContactRecord contact) =>
        new(
            contact.Name ?? "Unknown contact",
            contact.Status ?? "Imported");

    /// <summary>
    /// The reference shown is the first non-empty of the reference, the Xero id, then the source
    /// key. A missing total becomes zero; money spent counts as outflow.
    /// </summary>
    private static Jalsavo.Application.Accounting.DashboardSourceBankTransaction ToDashboardBankTransaction(Jalsavo.Import.GardeVo.GardeVoBankTransactionRecord transaction) =>
        new(
            FirstNonEmpty(transaction.Reference, transaction.XeroId?.ToString(), transaction.SourceKey),
            transaction.Date,
            (transaction.Type?.StartsWith("SPEND", StringComparison.OrdinalIgnoreCase) == true ? -1m : 1m) * (transaction.Total ?? 0m),
            transaction.IsReconciled);

    /// <summary>
    /// DueDate must have a value, or reading Value throws. Any time of day in asAt is cut off by
    /// taking whole days. For example, asAt 10 Mar 15:00 against a due date of 1 Mar gives 9. A due
    /// date still in the future gives a negative span, which is clamped to 0.
    /// </summary>
    private static int DaysOverdue(Jalsavo.Application.Accounting.DashboardSourceDocument document, DateTime asAt) =>
        Math.Max(0, (asAt - document.DueDate.Value.Date).Days);

    /// <summary>
    /// Pairs the draft with its settlement when TryGetSettlementForDraft finds one, and with null
    /// otherwise.
    /// </summary>
    private (DraftAccountingDocumentRecord Draft, SettlementStateRecord? Settlement) ToDraftSettlement(DraftAccountingDocumentRecord draft) =>
        TryGetSettlementForDraft(draft, out var settlement)
            ? (draft, settlement)
            : (draft, null);

    /// <summary>
    /// "All Activity" takes the overall count. Every other label takes the count of the category
    /// whose label matches it case-insensitively, or 0 when no category matches. The tab is marked
    /// selected when its label matches DashboardActivityCategory.
    /// </summary>
    private DashboardActivityTabViewModel ToDashboardActivityTab(string label, int allCount, ActivityFeedProjection countProjection) =>
        new(
            label,
            label,
            string.Equals(label, "All Activity", StringComparison.OrdinalIgnoreCase)
                ? allCount
                : countProjection.CategoryCounts
                    .FirstOrDefault(count => string.Equals(count.Label, label, StringComparison.OrdinalIgnoreCase))?.Count ?? 0,
            string.Equals(DashboardActivityCategory, label, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The amount column holds the gross figure, for example net 100 plus tax 15 gives 115. The
    /// source target is empty, so these rows offer no source document to open. A missing date shows
    /// as "-".
    /// </summary>
    private static ReportHarnessTableRowViewModel ToTaxAdjustmentRow(TaxAdjustmentLine line) =>
        new(
            line.Reference,
            line.AdjustmentType,
            line.Reference,
            0m,
            line.NetAmount + line.TaxAmount,
            0m,
            line.NetAmount,
            1,
            0m,
            line.Date,
            string.Empty,
            "Evidence")
        {
            TaxAmount = line.TaxAmount,
            Cell1 = line.Date?.ToString("dd MMM yyyy", CultureInfo.InvariantCulture) ?? "-",
            Cell2 = line.AdjustmentType,
            Cell3 = line.Reference,
            Cell4 = line.Description,
            Cell5 = MoneyDisplay(line.NetAmount),
            Cell6 = MoneyDisplay(line.TaxAmount),
            Cell7 = line.Reason,
            Cell8 = line.Status,
            Cell9 = "Planned",
            PrimaryActionLabel = "Open",
            SecondaryActionLabel = "View evidence"
        };

    /// <summary>
    /// The "SourceDocument" target and the "Open source" labels appear only when CanOpenSource is
    /// set. Otherwise the row shows "Planned" and a "Review" action.
    /// </summary>
    private static ReportHarnessTableRowViewModel ToTaxExceptionRow(TaxExceptionLine line) =>
        new(
            line.Reference,
            line.Issue,
            line.Reference,
            0m,
            line.Amount,
            0m,
            line.Amount,
            1,
            0m,
            line.Date,
            line.CanOpenSource ? "SourceDocument" : string.Empty,
            "Evidence")
        {
            Cell1 = line.Severity,
            Cell2 = line.Date?.ToString("dd MMM yyyy", CultureInfo.InvariantCulture) ?? "-",
            Cell3 = line.DocumentType,
            Cell4 = line.Reference,
            Cell5 = line.Contact,
            Cell6 = line.Issue,
            Cell7 = MoneyDisplay(line.Amount),
            Cell8 = line.SuggestedAction,
            Cell9 = line.CanOpenSource ? "Open source" : "Planned",
            PrimaryActionLabel = line.CanOpenSource ? "Open source" : "Review",
            SecondaryActionLabel = "View evidence"
        };

    /// <summary>
    /// Produces one journal line as a debit/credit row with a running balance per account code.
    /// </summary>
    private ReportHarnessTableRowViewModel ToGeneralLedgerRow(LedgerActivityLine line, Dictionary<string, decimal> runningByAccount)
    {
        // A positive amount is a debit and a negative one is a credit shown as positive. A zero
        // amount leaves both columns at zero.
        var debit = line.Amount > 0m ? line.Amount : 0m;
        var credit = line.Amount < 0m ? Math.Abs(line.Amount) : 0m;
        // An account code seen for the first time starts from 0. For example, lines of +50 and
        // then -20 on one account give running balances of 50 and then 30.
        var running = RoundReportMoney(runningByAccount.GetValueOrDefault(line.AccountCode) + line.Amount);
        // Writing the balance back lets the next line for the same account continue from it.
        // Calling this out of date order would produce wrong running totals.
        runningByAccount[line.AccountCode] = running;
        // The row key joins account code, journal number and line index. A missing journal number
        // leaves an empty middle part, and Cell4 then shows the SourceId instead.
        return new ReportHarnessTableRowViewModel(
            $"{line.AccountCode}-{line.JournalNumber}-{line.LineIndex}",
            SafeText(line.Description, "Journal line"),
            line.AccountCode,
            0m,
            debit,
            credit,
            running,
            1,
            0m,
            line.Date,
            "SourceDocument",
            "Evidence")
        {
            Cell1 = line.Date.ToString("dd MMM yyyy", CultureInfo.InvariantCulture),
            Cell2 = SimpleReportShowAccountCodes ? $"{line.AccountCode} {line.AccountName}" : line.AccountName,
            Cell3 = SafeText(line.SourceType, "Journal"),
            Cell4 = line.JournalNumber?.ToString(CultureInfo.InvariantCulture) ?? line.SourceId,
            Cell5 = line.SourceLayer,
            Cell6 = SafeText(line.Description, "-"),
            Cell7 = MoneyDisplay(debit),
            Cell8 = MoneyDisplay(credit),
            Cell9 = MoneyDisplay(running),
            PrimaryActionLabel = "Open source",
            SecondaryActionLabel = "View evidence"
        };
    }

    /// <summary>
    /// An invoice date that cannot be parsed becomes DateTime.MinValue. Total, paid and due amounts
    /// are parsed from their display text.
    /// </summary>
    private SalesByCustomerInvoiceProjection ToSalesByCustomerInvoice(InvoiceSourceDocumentViewModel invoice) =>
        new(
            invoice,
            SalesByCustomerContactKey(invoice),
            TryParseReportDate(invoice.InvoiceDate, out var invoiceDate) ? invoiceDate.Date : DateTime.MinValue,
            ParseMoneyText(invoice.Total),
            ParseMoneyText(invoice.AmountPaid),
            ParseMoneyText(invoice.AmountDue));

    /// <summary>
    /// The share is rounded to two places, with midpoint values rounded away from zero. For
    /// example, 250 out of 1000 gives 25.00. A zero total gives 0 instead of dividing by zero.
    /// </summary>
    private static SalesByCustomerRankingRowViewModel WithPercentOfTotal(SalesByCustomerRankingRowViewModel row, decimal totalNetSales) =>
        row with
        {
            PercentOfTotal = totalNetSales == 0m
                ? 0m
                : Math.Round(row.NetSalesAmount / totalNetSales * 100m, 2, MidpointRounding.AwayFromZero)
        };

    /// <summary>
    /// Merges ranking rows that share a key, using the key for all four identity fields. The share
    /// is worked out from the summed net sales in the same way as WithPercentOfTotal. The last
    /// invoice date is the latest non-null date, or null when none of the rows has one. The
    /// currency is taken from SalesByCustomerCurrencyCode.
    /// </summary>
    private SalesByCustomerRankingRowViewModel ToSalesByCustomerGroupRow(IGrouping<string, SalesByCustomerRankingRowViewModel> group, decimal totalNetSales) =>
        new(
            group.Key,
            group.Key,
            group.Key,
            group.Key,
            group.Sum(row => row.InvoiceCount),
            group.Sum(row => row.GrossSalesAmount),
            group.Sum(row => row.CreditsAmount),
            group.Sum(row => row.NetSalesAmount),
            group.Sum(row => row.PaymentsReceivedAmount),
            group.Sum(row => row.OutstandingAmount),
            totalNetSales == 0m
                ? 0m
                : Math.Round(group.Sum(row => row.NetSalesAmount) / totalNetSales * 100m, 2, MidpointRounding.AwayFromZero),
            group.Select(row => row.LastInvoiceDateValue)
                .Where(date => date.HasValue)
                .DefaultIfEmpty()
                .Max(),
            SalesByCustomerCurrencyCode);
}
