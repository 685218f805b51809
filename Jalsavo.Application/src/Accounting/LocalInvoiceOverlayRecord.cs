/*
 * One stored overlay entry for a source invoice, with its revision and payload text.
 */
namespace Jalsavo.Application.Accounting;

public sealed record LocalInvoiceOverlayRecord(
    Guid OverlayId,
    Guid OrganisationId,
    string SourceInvoiceId,
    string OverlayType,
    DateTime CreatedAt,
    Guid CreatedBy,
    int Revision,
    string Status,
    string PayloadJson);
