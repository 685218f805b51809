/*
 * Holds one imported invoice as display-ready strings for the UI, adding a line-count caption and
 * a settlement label that it gets by parsing the paid and due amount text back into decimals.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Jalsavo.Application.Security;
using Jalsavo.Reporting;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalsavo.Domain;

namespace Jalsavo.App.ViewModels;

public sealed record InvoiceSourceDocumentViewModel(
    string Reference,
    string ContactName,
    string SourceStatus,
    string LocalOperationalStatus,
    string SentState,
    string PaymentState,
    string DueState,
    string RemoteSyncStatus,
    string CapabilityState,
    string CurrencyCode,
    string InvoiceDate,
    string DueDate,
    string SubTotal,
    string TotalTax,
    string Total,
    string AmountPaid,
    string AmountDue,
    string XeroId,
    string SourceKey,
    int LineCount,
    ObservableCollection<InvoiceSourceLineViewModel> Lines,
    string DocumentType = "SalesInvoice",
    string XeroContactId = "")
{
    public string LineCountText => $"{LineCount:N0} preserved line item(s)";
    public string SettlementSummary
    {
        get
        {
            var paid = ParseMoneyForStatus(AmountPaid);
            var due = ParseMoneyForStatus(AmountDue);
            // Paid 50 with due 0 reads Paid in full; paid 50 with due 20 is Partially paid;
            // nothing paid and nothing due is Closed; anything else, such as only an amount due,
            // is No imported payment.
            return due == 0m && paid > 0m
                ? "Paid in full"
                : paid > 0m && due > 0m
                    ? "Partially paid"
                    : due == 0m ? "Closed" : "No imported payment";
        }
    }

    private static decimal ParseMoneyForStatus(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0m;
        }

        // Keeps only digits, dots and minus signs, so "$1,250.00" becomes "1250.00"; text that
        // still fails to parse counts as zero.
        var cleaned = new string(value.Where(character => char.IsDigit(character) || character == '.' || character == '-').ToArray());
        return decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0m;
    }
}
