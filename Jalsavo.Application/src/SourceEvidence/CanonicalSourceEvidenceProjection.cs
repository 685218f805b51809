/*
 * Holds canonical source evidence as one immutable record, with a read-only list per kind of
 * record and a separate list for evidence that was not mapped to any kind.
 */
namespace Jalsavo.Application.SourceEvidence;

public sealed record CanonicalSourceEvidenceProjection(
    IReadOnlyList<CanonicalSourceContact> Contacts,
    IReadOnlyList<CanonicalSourceAccount> Accounts,
    IReadOnlyList<CanonicalSourceItem> Items,
    IReadOnlyList<CanonicalSourceDocument> Documents,
    IReadOnlyList<CanonicalSourceSettlement> Settlements,
    IReadOnlyList<CanonicalSourceTrackingDimension> TrackingDimensions,
    IReadOnlyList<CanonicalSourceTaxComponent> TaxComponents,
    IReadOnlyList<CanonicalSourceBankTransaction> BankTransactions,
    IReadOnlyList<CanonicalSourceReportEvidence> Reports,
    IReadOnlyList<CanonicalUnmappedSourceEvidence> UnmappedEvidence)
{
    /// <summary>
    /// Not a positional parameter, so positional construction leaves it as an empty array; a value
    /// can only be given through an object initializer or a with expression.
    /// </summary>
    public IReadOnlyList<CanonicalSourceVerificationAttestation> VerificationAttestations { get; init; } =
        Array.Empty<CanonicalSourceVerificationAttestation>();
}
