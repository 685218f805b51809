/*
 * Two immutable records carry entity statement data: one holds a single entity's statement
 * contents for a report, and the other holds a statement run's items and derives counts per status
 * from them.
 */
using Jalsavo.Reporting;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// Rows and summary reuse the customer statement types whatever EntityType holds.
/// </summary>
public sealed record EntityStatementReportModel(
    string EntityId,
    string EntityName,
    string EntityCode,
    string EntityType,
    string? Email,
    string? Phone,
    string? Address,
    DateTime AsAtDate,
    string CurrencyCode,
    CustomerStatementReportSummary Summary,
    IReadOnlyList<CustomerStatementTransactionRowViewModel> Transactions,
    IReadOnlyList<CustomerStatementInvoiceRowViewModel> Documents,
    string Warning);

public sealed record EntityStatementRunResult(
    DateTime GeneratedAt,
    string EntityType,
    IReadOnlyList<EntityStatementRunItem> Items)
{
    public int TotalCount => Items.Count;

    /// <summary>
    /// Each status count re-scans Items with LINQ on every read; nothing is cached.
    /// </summary>
    public int ReadyCount => Items.Count(item => item.Status == EntityStatementRunItemStatus.Ready);

    public int MissingEmailCount => Items.Count(item => item.Status == EntityStatementRunItemStatus.MissingEmail);

    public int NoBalanceCount => Items.Count(item => item.Status == EntityStatementRunItemStatus.NoBalance);

    public int NoActivityCount => Items.Count(item => item.Status == EntityStatementRunItemStatus.NoActivity);

    public int ErrorCount => Items.Count(item => item.Status == EntityStatementRunItemStatus.Error);
}
