/*
 * Carries a source record's dialect, system, entity type, identifiers, payload hash and capture
 * and update times.
 */
namespace Jalsavo.Application.SourceEvidence;

public sealed record CanonicalSourceProvenance(
    string SourceDialect,
    string SourceSystem,
    string SourceEntityType,
    string SourceId,
    string SourceIdentity,
    string PayloadHash,
    DateTime CapturedAtUtc,
    DateTime? SourceUpdatedAtUtc);
