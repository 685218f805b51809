/*
 * Carries the inputs for updating a draft accounting document, including an expected revision
 * number and optional transaction and due dates.
 */
using System;
using System.Collections.Generic;

namespace Jalsavo.Application.Accounting;

public sealed record UpdateDraftAccountingDocumentCommand(
    Guid OrganisationId,
    Guid DraftId,
    Guid ActorUserId,
    int ExpectedRevision,
    Guid? ContactId,
    string Reference,
    string CurrencyCode,
    IReadOnlyList<DraftAccountingDocumentLineCommand> Lines,
    DateOnly? TransactionDate = null,
    DateOnly? DueDate = null);
