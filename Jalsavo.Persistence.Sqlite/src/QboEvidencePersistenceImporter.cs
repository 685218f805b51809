using Jalsavo.Application.SourceEvidence;
using Jalsavo.Import.Qbo;

namespace Jalsavo.Persistence.Sqlite;

/// <summary>
/// Lands a verified QBO proof window inside the one local Company File database.
/// This type stores evidence and never performs QuickBooks writes.
/// </summary>
public sealed class QboEvidencePersistenceImporter
{
    private readonly QboEvidenceWindowReader _reader;
    private readonly QboAccountingVerificationService _accountingVerification;
    private readonly QboCanonicalEvidenceMapper _canonicalMapper;

    /// <summary>
    /// Creates an importer with optional replacements for its collaborators.
    /// </summary>
    public QboEvidencePersistenceImporter(
        QboEvidenceWindowReader? reader = null,
        QboAccountingVerificationService? accountingVerification = null,
        QboCanonicalEvidenceMapper? canonicalMapper = null)
    {
        // A null argument gets a default instance, so these fields are never null.
        _reader = reader ?? new QboEvidenceWindowReader();
        _accountingVerification = accountingVerification ?? new QboAccountingVerificationService();
        _canonicalMapper = canonicalMapper ?? new QboCanonicalEvidenceMapper();
    }

    /// <summary>
    /// Reads and persists a verified proof window into the supplied database.
    /// </summary>
    public async Task<QboEvidencePersistenceImportResult> ImportAsync(
        LocalCompanyFileDatabase database,
        string windowPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(database);
        // Nothing is written to the database until this read completes.
        var window = await _reader.ReadAsync(windowPath, cancellationToken);
        return database.PersistVerifiedQboEvidenceWindow(window, cancellationToken);
    }

    /// <summary>
    /// Persists an already verified read-only evidence window.
    /// </summary>
    public QboEvidencePersistenceImportResult Import(
        LocalCompanyFileDatabase database,
        QboEvidenceWindowReadResult window,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(window);
        return database.PersistVerifiedQboEvidenceWindow(window, cancellationToken);
    }

    /// <summary>
    /// Persists a window, verifies the landed accounting state and finalizes
    /// the import with the verification outcome.
    /// </summary>
    public QboEvidenceVerifiedImportResult ImportAndVerify(
        LocalCompanyFileDatabase database,
        QboEvidenceWindowReadResult window,
        CancellationToken cancellationToken = default)
    {
        // Import checks both arguments for null, so the database is known to be non-null before
        // its state is loaded below.
        var landing = Import(database, window, cancellationToken);
        // The window is checked against state read back from the database for this import id, so
        // verification covers what was actually landed, not the in-memory window alone.
        var verification = _accountingVerification.Verify(
            window,
            database.LoadQboAccountingStateForVerification(landing.DatapackImportId));
        // This must follow verification because it records that outcome. The timestamp is UTC, so
        // it does not depend on the machine's time zone.
        var finalization = database.FinalizeQboAccountingVerification(
            landing.DatapackImportId,
            verification,
            DateTime.UtcNow);
        return new QboEvidenceVerifiedImportResult(landing, verification, finalization);
    }

    /// <summary>
    /// Loads the accepted QBO accounting state and verification attestations
    /// and returns the common source-evidence boundary.
    /// </summary>
    public CanonicalSourceEvidenceProjection LoadAcceptedProjection(
        LocalCompanyFileDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        // The with expression keeps what the mapper produced and replaces only
        // VerificationAttestations with those loaded from the database.
        return _canonicalMapper.Map(database.LoadAcceptedQboAccountingState()) with
        {
            VerificationAttestations = database.LoadAcceptedQboVerificationAttestations(),
        };
    }
}
