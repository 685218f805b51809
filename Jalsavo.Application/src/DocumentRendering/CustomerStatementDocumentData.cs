/*
 * Immutable records holding the data a customer statement document is rendered from: summary
 * totals, labelled ageing amounts and one row per transaction.
 */
namespace Jalsavo.Application.DocumentRendering;

public sealed record CustomerStatementSummary(
    decimal TotalInvoiced,
    decimal TotalPayments,
    decimal TotalCredits,
    decimal OpenBalance,
    decimal OverdueBalance,
    decimal ClosingBalance);

public sealed record CustomerStatementAgeingBucket(
    string Label,
    decimal Amount);

/// <summary>
/// Each transaction row carries its own debit, credit and balance figures, and its due date may be
/// null.
/// </summary>
public sealed record CustomerStatementTransaction(
    DateOnly Date,
    string Type,
    string Reference,
    string Description,
    DateOnly? DueDate,
    string Ageing,
    decimal Debit,
    decimal Credit,
    decimal Balance);
