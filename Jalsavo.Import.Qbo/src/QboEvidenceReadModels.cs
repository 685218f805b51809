namespace Jalsavo.Import.Qbo;

/// <summary>
/// Immutable result of reading one evidence window; records compare by value, so two results with
/// equal fields, including list references, are equal.
/// </summary>
public sealed record QboEvidenceWindowReadResult(
	string RootPath,
	string ManifestJson,
	string ManifestSha256,
	string ContractVersion,
	string SourceDialect,
	string ExportMode,
	string SelectionBasis,
	Guid AttachmentId,
	int GardeVoCompanyId,
	string SourceOrganisationRef,
	string WindowStartCursor,
	string WindowEndCursor,
	QboEvidenceExportProfile ExportProfile,
	IReadOnlyList<QboEvidenceRunReadResult> Runs);

/// <summary>
/// Export options recorded for the window.
/// </summary>
public sealed record QboEvidenceExportProfile(
	bool AttachmentsRequested,
	bool AttachmentBlobsIncluded,
	bool SupplementalHistoryRequested,
	bool SupplementalHistorySupported,
	string SupplementalHistoryStatus);

/// <summary>
/// One export run within the window, with its own package and manifest hashes.
/// </summary>
public sealed record QboEvidenceRunReadResult(
	Guid RunId,
	DateTimeOffset CompletedAtUtc,
	string CaptureProfile,
	string PackagePath,
	string PackageSha256,
	string ManifestJson,
	string ManifestSha256,
	IReadOnlyList<QboEvidenceStreamOutcome> Streams,
	IReadOnlyList<QboEvidenceObject> Objects,
	IReadOnlyList<QboEvidenceAttachmentBlob> AttachmentBlobs);

/// <summary>
/// Terminal outcome of one stream in a run manifest.
/// </summary>
public sealed record QboEvidenceStreamOutcome(
	string StreamName,
	string Status,
	bool IsSelected,
	bool IsSupported,
	bool IsEntitled,
	int RecordsCaptured,
	string? ReasonCode);

/// <summary>
/// One captured source object with its raw JSON as read from the run package.
/// </summary>
public sealed record QboEvidenceObject(
	Guid CaptureId,
	string StreamName,
	string EntityType,
	string? SourceId,
	string PackagePath,
	string ContentSha256,
	DateTimeOffset CapturedAtUtc,
	string RawJson);

/// <summary>
/// One attachment blob with its verified bytes.
/// </summary>
public sealed record QboEvidenceAttachmentBlob(
	Guid BlobCaptureId,
	string SourceId,
	string PackagePath,
	string ContentSha256,
	long Size,
	byte[] Content);
