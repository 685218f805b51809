/*
 * Holds the input for creating a draft accounting document with its lines; both dates may be
 * omitted and then default to null.
 */
using Jalsavo.Domain.Accounting;

namespace Jalsavo.Application.Accounting;

public sealed record CreateDraftAccountingDocumentCommand(
    Guid OrganisationId,
    Guid ActorUserId,
    string DocumentType,
    Guid? ContactId,
    string Reference,
    string CurrencyCode,
    IReadOnlyList<DraftAccountingDocumentLineCommand> Lines,
    DateOnly? TransactionDate = null,
    DateOnly? DueDate = null);
