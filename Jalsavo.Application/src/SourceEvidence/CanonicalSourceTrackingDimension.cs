/*
 * Source tracking dimension record with an active flag and a nullable ParentSourceId.
 */
namespace Jalsavo.Application.SourceEvidence;

public sealed record CanonicalSourceTrackingDimension(
    CanonicalSourceProvenance Provenance,
    string? Dimension,
    string? Name,
    string? ParentSourceId,
    bool IsActive);
