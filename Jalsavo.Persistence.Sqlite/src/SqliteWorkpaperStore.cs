/*
 * Record types that summarise what a company file already holds. CompanyFileEvidenceState counts
 * imported evidence rows and sorts them into one of four shapes: empty, snapshot series, datapack
 * series or unsupported. CompanyFileLocalContentState counts locally created content and reports
 * whether any exists. DatapackImportRecord carries the stored fields of one datapack import.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Jalsavo.Domain;
using Jalsavo.Import.GardeVo;
using Jalsavo.Import.Qbo;
using Microsoft.Data.Sqlite;

namespace Jalsavo.Persistence.Sqlite;

public sealed record CompanyFileEvidenceState(
    int ImportBatchCount,
    int DatapackImportCount,
    int SourceRecordCount,
    int DatapackSnapshotCount,
    int EntitySnapshotCount)
{
    public bool IsEmpty =>
        ImportBatchCount == 0
        && DatapackImportCount == 0
        && SourceRecordCount == 0
        && DatapackSnapshotCount == 0
        && EntitySnapshotCount == 0;

    /// <summary>
    /// A snapshot series needs at least one import batch and no datapack rows of any kind; the
    /// source record count is not checked.
    /// </summary>
    public bool IsSnapshotSeries =>
        ImportBatchCount > 0
        && DatapackImportCount == 0
        && DatapackSnapshotCount == 0
        && EntitySnapshotCount == 0;

    /// <summary>
    /// A datapack series needs at least one datapack import and no import batches or source
    /// records; the snapshot counts are not checked.
    /// </summary>
    public bool IsDatapackSeries =>
        ImportBatchCount == 0
        && SourceRecordCount == 0
        && DatapackImportCount > 0;

    /// <summary>
    /// For example, one datapack snapshot with zero datapack imports and zero batches is neither
    /// series, so it is unsupported. So are source records without batches, or batches mixed with
    /// datapack imports.
    /// </summary>
    public bool IsUnsupportedEvidenceShape =>
        !IsEmpty && !IsSnapshotSeries && !IsDatapackSeries;

    public string Summary =>
        $"{ImportBatchCount:N0} import batch(es), {SourceRecordCount:N0} source record(s), {DatapackImportCount:N0} datapack import(s), {DatapackSnapshotCount:N0} datapack snapshot(s), {EntitySnapshotCount:N0} entity snapshot(s)";
}

public sealed record DatapackImportRecord(
    Guid DatapackImportId,
    string PackageName,
    string PackagePath,
    string ManifestJson,
    string ManifestChecksumSha256,
    DateTime? GeneratedAtUtc,
    DateTime ImportedAtUtc,
    string? OrganisationJson);

public sealed record CompanyFileLocalContentState(
    int InvoiceOverlayCount,
    int ContactOverlayCount,
    int ItemOverlayCount,
    int PayrollEmployeeOverlayCount,
    int OperationalOverlayCount,
    int LegacyDraftOverlayCount,
    int LocalContactCount,
    int DraftDocumentCount,
    int PostedDocumentCount,
    int PostedLedgerEntryCount,
    int PaymentCount,
    int CorrectionEventCount,
    int SyncMappingCount,
    int SyncOutboxCount,
    int RenderedDocumentCount,
    int RenderedDocumentEvidenceCount,
    int LocalAttachmentCount)
{
    /// <summary>
    /// Sums all seventeen counts, so a single row of any kind makes the content non-empty.
    /// </summary>
    public int TotalCount =>
        InvoiceOverlayCount + ContactOverlayCount + ItemOverlayCount + PayrollEmployeeOverlayCount + OperationalOverlayCount + LegacyDraftOverlayCount + LocalContactCount
        + DraftDocumentCount + PostedDocumentCount + PostedLedgerEntryCount + PaymentCount + CorrectionEventCount + SyncMappingCount + SyncOutboxCount
        + RenderedDocumentCount + RenderedDocumentEvidenceCount + LocalAttachmentCount;

    public bool IsEmpty => TotalCount == 0;

    /// <summary>
    /// The overlay figure adds five overlay counts and leaves out legacy draft overlays. Several
    /// counts appear only in the total, so the listed parts need not add up to it.
    /// </summary>
    public string Summary =>
        $"{TotalCount:N0} local record(s): {DraftDocumentCount:N0} draft(s), {PostedDocumentCount:N0} posted document(s), {OperationalOverlayCount + InvoiceOverlayCount + ContactOverlayCount + ItemOverlayCount + PayrollEmployeeOverlayCount:N0} overlay(s), {LocalAttachmentCount:N0} attachment(s), {SyncOutboxCount:N0} sync outbox item(s)";
}
