/*
 * Immutable records holding the customer statement's filter choices, a customer picker entry with
 * ready-made display text, and the statement's decimal totals.
 */
namespace Jalsavo.App.ViewModels;

public sealed record CustomerStatementSelectionState(
    string SelectedCustomerId,
    DateTime AsAtDate,
    string DateBasis,
    string AgeingPeriods,
    string Currency,
    bool IncludeUnpaidInvoices,
    bool IncludePartialPayments,
    bool IncludeCreditNotes,
    bool IncludeZeroBalanceInvoices);

public sealed record CustomerStatementCustomerOptionViewModel(
    string CustomerId,
    string Name,
    string ContactCode,
    string OverdueDisplay,
    string TotalInvoicedDisplay,
    int OpenInvoiceCount)
{
    /// <summary>
    /// Appends the contact code in parentheses after the name, for example a name "North" with code
    /// "C01" gives "North (C01)".
    /// </summary>
    public string DisplayName => $"{Name} ({ContactCode})";

    /// <summary>
    /// N0 prints the count with group separators and no decimals, so 1234 gives "1,234 open
    /// invoice(s)" under comma-grouping cultures.
    /// </summary>
    public string QuickSummary => $"{OpenInvoiceCount:N0} open invoice(s), overdue {OverdueDisplay}";
}

public sealed record CustomerStatementReportSummary(
    decimal TotalInvoiced,
    decimal TotalPayments,
    decimal TotalCredits,
    decimal OpenBalance,
    decimal OverdueBalance);
