/*
 * Declares an immutable positional record for one render's identifiers, template references,
 * hashes, output path and two JSON-named text fields, compared by value.
 */
namespace Jalsavo.Persistence.Sqlite;

public sealed record RenderedDocumentEvidenceRecord(
    Guid RenderId,
    string CompanyId,
    string DocumentId,
    string DocumentType,
    DateTime RenderedAtUtc,
    string RenderPurpose,
    string TemplateId,
    string TemplateVersionId,
    string RenderModelHash,
    string OutputHash,
    string OutputPath,
    string SourceSnapshotIdsUsedJson,
    string OverlayIdsUsedJson);
