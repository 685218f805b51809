/*
 * Pairs a draft accounting document with its source invoice id.
 */
using Jalsavo.Application.Accounting;

namespace Jalsavo.Persistence.Sqlite;

public sealed record PersistedDraftAccountingDocumentRecord(
    string SourceInvoiceId,
    DraftAccountingDocumentRecord Draft);
