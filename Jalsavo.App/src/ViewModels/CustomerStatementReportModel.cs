namespace Jalsavo.App.ViewModels;

/// <summary>
/// Top-level data model for the Customer Statement report.
/// </summary>
public sealed record CustomerStatementReportModel(
    string CustomerId,
    string CustomerName,
    string CustomerCode,
    string Email,
    string Phone,
    string BillingAddress,
    DateTime AsAtDate,
    string CurrencyCode,
    CustomerStatementReportSummary Summary,
    IReadOnlyList<CustomerStatementTransactionRowViewModel> Transactions,
    string Warning);
