/*
 * Kinds of local overlay kept for an invoice, from notes and sent state to duplicate or
 * replacement drafts.
 */
namespace Jalsavo.Application.Accounting;

public enum LocalInvoiceOverlayType
{
    Note,
    AttachmentReference,
    SentState,
    DuplicateDraft,
    ReplacementDraft
}
