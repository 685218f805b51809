/*
 * Immutable row for a customer sales ranking that keeps raw counts, amounts and an optional date,
 * and derives display strings from them. Each computed property formats again on every read, with
 * nothing cached. Amounts go through Money, the date uses the invariant culture, and the two brush
 * properties return hex colour strings chosen from the sign of the amount or percentage.
 */
using System;
using System.Globalization;

namespace Jalsavo.App.ViewModels;

public sealed record SalesByCustomerRankingRowViewModel(
    string CustomerReference,
    string CustomerName,
    string CustomerCode,
    string CustomerGroup,
    int InvoiceCount,
    decimal GrossSalesAmount,
    decimal CreditsAmount,
    decimal NetSalesAmount,
    decimal PaymentsReceivedAmount,
    decimal OutstandingAmount,
    decimal PercentOfTotal,
    DateTime? LastInvoiceDateValue,
    string CurrencyCode)
{
    /// <summary>
    /// A count of 1 reads "1 invoice"; a count of 1200 reads "1,200 invoices" under an English
    /// culture.
    /// </summary>
    public string InvoiceCountDisplay => InvoiceCount == 1 ? "1 invoice" : $"{InvoiceCount:N0} invoices";
    public string GrossSales => Money(GrossSalesAmount);
    public string Credits => CreditsAmount == 0m ? "$0.00" : Money(CreditsAmount);
    public string NetSales => Money(NetSalesAmount);
    public string PaymentsReceived => Money(PaymentsReceivedAmount);
    public string Outstanding => Money(OutstandingAmount);
    public string PercentOfTotalDisplay => $"{PercentOfTotal:0.00}%";
    public string LastInvoiceDate => LastInvoiceDateValue?.ToString("dd MMM yyyy", CultureInfo.InvariantCulture) ?? "-";
    public string OutstandingBrush => OutstandingAmount > 0m ? "#DC2626" : "#0F2147";
    public string PercentBrush => PercentOfTotal > 0m ? "#0F2147" : "#667085";

    /// <summary>
    /// Fixing the culture to en-AU means amounts do not follow the machine culture.
    /// </summary>
    private static string Money(decimal value) =>
        value.ToString("C", CultureInfo.GetCultureInfo("en-AU"));
}
