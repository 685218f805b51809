/*
 * Records for customer statement rows: the transaction row keeps raw dates and decimals and
 * derives from them its display strings, a sort rank and colour values, while the invoice, payment
 * and credit rows hold only strings.
 */
using System.Globalization;

namespace Jalsavo.App.ViewModels;

public sealed record CustomerStatementTransactionRowViewModel(
    DateTime DateValue,
    string Type,
    string Reference,
    string Description,
    DateTime? DueDateValue,
    string Ageing,
    decimal OriginalAmountValue,
    decimal PaymentsValue,
    decimal CreditsValue,
    decimal OpenBalanceValue,
    decimal RunningBalance,
    bool IsOverdueInvoice,
    bool UsedInvoiceDateFallback)
{
    public string Date => DateValue.ToString("dd MMM yyyy", CultureInfo.InvariantCulture);
    public string DueDate => DueDateValue.HasValue
        ? DueDateValue.Value.ToString("dd MMM yyyy", CultureInfo.InvariantCulture)
        : "-";
    /// <summary>
    /// Zero amounts show as "-", so empty columns read blank; RunningBalanceDisplay has no such
    /// check and always shows a figure, zero included.
    /// </summary>
    public string OriginalAmount => OriginalAmountValue == 0m ? "-" : Money(OriginalAmountValue);
    public string Payments => PaymentsValue == 0m ? "-" : Money(PaymentsValue);
    public string Credits => CreditsValue == 0m ? "-" : Money(CreditsValue);
    public string OpenBalance => OpenBalanceValue == 0m ? "-" : Money(OpenBalanceValue);
    public string RunningBalanceDisplay => Money(RunningBalance);
    /// <summary>
    /// Ranks invoices and bills first, then payments, then credits, and any other type last; the
    /// type text must match exactly, including case.
    /// </summary>
    public int SortOrder => Type switch
    {
        "Invoice" or "Bill" => 0,
        "Payment" => 1,
        "Credit note" or "Supplier credit" => 2,
        _ => 3
    };
    public string AgeingBrush => IsOverdueInvoice ? "#DC2626" : "#0F2147";
    public string OpenBalanceBrush => IsOverdueInvoice ? "#DC2626" : "#0F2147";

    public string WarningDisplay => UsedInvoiceDateFallback
        ? "Due date missing; document date used."
        : string.Empty;

    /// <summary>
    /// Uses en-AU currency formatting, so 1234.5m becomes "$1,234.50".
    /// </summary>
    private static string Money(decimal value)
        => value.ToString("C", CultureInfo.GetCultureInfo("en-AU"));
}

public sealed record CustomerStatementInvoiceRowViewModel(
    string Date,
    string Reference,
    string DueDate,
    string Total,
    string OpenBalance,
    string PaymentState);

public sealed record CustomerStatementPaymentRowViewModel(
    string Date,
    string Reference,
    string Description,
    string Amount);

public sealed record CustomerStatementCreditRowViewModel(
    string Date,
    string Reference,
    string Description,
    string Amount);
