/*
 * Declares two immutable positional records, one for payroll audit events and one for rendered
 * documents, that hold only plain fields.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Jalsavo.Persistence.Sqlite;

public sealed record LocalPayrollAuditEventRecord(
    Guid AuditEventId,
    Guid OrganisationId,
    string SourceEmployeeId,
    string EventType,
    string FieldName,
    string PayloadJson,
    DateTime OccurredAt,
    Guid ActorUserId
);

/// <summary>
/// Each of the nine fields is a required constructor argument, and record equality compares all
/// nine.
/// </summary>
public sealed record RenderedDocumentRecord(
    Guid RenderedDocumentId,
    Guid OrganisationId,
    string SourceInvoiceId,
    string TemplateId,
    string TemplateVersion,
    string OutputPath,
    string OutputKind,
    string ChecksumSha256,
    DateTime RenderedAtUtc);
