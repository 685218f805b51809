/*
 * Records the shape of evidence export job responses: one returned for a job and a richer one for
 * status polling, which adds the list of libraries included in the export, each with its
 * completion time. Status and selection basis are carried as enums.
 */
using System.Collections.Generic;

namespace Jalsavo.Integration.GardeVo;

public sealed record GardeVoBridgeEvidenceExportJobResponse(
    System.Guid JobId,
    System.Guid? AttachmentId,
    int? XeroOrganisationId,
    GardeVoBridgeJobStatus Status,
    GardeVoBridgeEvidenceExportMode Mode,
    string CorrelationId,
    string? WindowStartCursor,
    string? WindowEndCursor,
    GardeVoBridgeEvidenceSelectionBasis SelectionBasis,
    string? ArtifactHash,
    string? FileName,
    string? DownloadUrl,
    IReadOnlyList<string> Warnings,
    string SourceDialect = "xero-blue");

/// <summary>
/// Matches the job response field for field, but inserts IncludedLibraries before Warnings, so
/// positional construction and deconstruction differ between the two records.
/// </summary>
public sealed record GardeVoBridgeEvidenceExportStatusResponse(
    System.Guid JobId,
    System.Guid? AttachmentId,
    int? XeroOrganisationId,
    GardeVoBridgeJobStatus Status,
    GardeVoBridgeEvidenceExportMode Mode,
    string CorrelationId,
    string? WindowStartCursor,
    string? WindowEndCursor,
    GardeVoBridgeEvidenceSelectionBasis SelectionBasis,
    string? ArtifactHash,
    string? FileName,
    string? DownloadUrl,
    IReadOnlyList<GardeVoBridgeEvidenceExportLibraryResponse> IncludedLibraries,
    IReadOnlyList<string> Warnings,
    string SourceDialect = "xero-blue");

public sealed record GardeVoBridgeEvidenceExportLibraryResponse(
    string LibraryReference,
    System.DateTimeOffset CompletedAtUtc);

public enum GardeVoBridgeJobStatus
{
    /// <summary>
    /// None is the enum's zero value, so an unset status reads as None.
    /// </summary>
    None,
    Pending,
    Running,
    Completed,
    Failed,
    Cancelled
}

/// <summary>
/// How the bridge chose what an export holds: XB by backup library completion time, QBO by the
/// accepted run frontier.
/// </summary>
public enum GardeVoBridgeEvidenceSelectionBasis
{
    /// <summary>
    /// As the zero value, this is the default for an unset selection basis.
    /// </summary>
    BackupLibraryCompletionTime,
    AcceptedQboRunFrontier
}
