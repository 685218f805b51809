/*
 * Positional record for a source settlement, with non-null total and unapplied amounts, a nullable
 * party, date and currency, and the AppliedTo links.
 */
namespace Jalsavo.Application.SourceEvidence;

public sealed record CanonicalSourceSettlement(
    CanonicalSourceProvenance Provenance,
    CanonicalSettlementKind Kind,
    string? PartySourceId,
    DateOnly? TransactionDate,
    string? CurrencyCode,
    decimal TotalAmount,
    decimal UnappliedAmount,
    IReadOnlyList<CanonicalSourceLink> AppliedTo);
