/*
 * Source tax component record with a nullable name, kind and rate, an active flag, and referenced
 * tax-rate ids.
 */
namespace Jalsavo.Application.SourceEvidence;

public sealed record CanonicalSourceTaxComponent(
    CanonicalSourceProvenance Provenance,
    string? Name,
    string? Kind,
    decimal? RatePercent,
    bool IsActive,
    IReadOnlyList<string> ReferencedTaxRateSourceIds);
