using Jalsavo.Import.Qbo;

namespace Jalsavo.Persistence.Sqlite;

/// <summary>
/// Summary returned after a verified read-only evidence window has been
/// persisted in the local SQLite database.  It contains no QuickBooks write
/// outcomes because this importer never performs QuickBooks writes.
/// </summary>
public sealed record QboEvidencePersistenceImportResult(
    Guid DatapackImportId,
    int RunCount,
    int NewSnapshotCount,
    int StreamOutcomeCount,
    int AttachmentBlobCount,
    string CandidateEndCursor,
    string Status);

/// <summary>
/// Complete evidence and database landing plus offline identity verification.
/// </summary>
public sealed record QboEvidenceVerifiedImportResult(
    QboEvidencePersistenceImportResult Landing,
    QboAccountingVerificationResult AccountingVerification,
    QboEvidenceWindowFinalizationResult Finalization);

/// <summary>
/// Auditable result of promoting or failing one candidate generation.
/// </summary>
public sealed record QboEvidenceWindowFinalizationResult(
    Guid DatapackImportId,
    string Status,
    string AcceptedCursor,
    string FailureCode);
