/*
 * Positional record for one source bank transaction. Amount always holds a value, while the date,
 * currency, accounts, party and reference may be null.
 */
namespace Jalsavo.Application.SourceEvidence;

public sealed record CanonicalSourceBankTransaction(
    CanonicalSourceProvenance Provenance,
    CanonicalBankTransactionKind Kind,
    DateOnly? TransactionDate,
    decimal Amount,
    string? CurrencyCode,
    string? FromAccountSourceId,
    string? ToAccountSourceId,
    string? PartySourceId,
    string? Reference,
    IReadOnlyList<CanonicalSourceDocumentLine> Lines);
