/*
 * Holds the input records for posting a draft accounting document and reversing a ledger entry,
 * plus a settlement-state record that maps itself onto the contracts response.
 */
namespace Jalsavo.Application.Accounting;

using Jalsavo.Contracts.Accounting;
using Jalsavo.Domain.Accounting;

public sealed record PostDraftAccountingDocumentCommand(
    Guid OrganisationId,
    Guid DraftId,
    Guid ActorUserId,
    int ExpectedRevision,
    string? IdempotencyKey = null);

/// <summary>
/// Unlike the posting command, this one needs a reference string, and its idempotency key also
/// defaults to null.
/// </summary>
public sealed record ReverseLedgerEntryCommand(
    Guid OrganisationId,
    Guid LedgerEntryId,
    Guid ActorUserId,
    string Reference,
    string? IdempotencyKey = null);

/// <summary>
/// Amounts and status are stored exactly as passed in, and none are derived or checked against each
/// other here.
/// </summary>
public sealed record SettlementStateRecord(
    Guid SourceDraftId,
    string DocumentType,
    decimal GrossTotal,
    decimal PaidAmount,
    decimal CreditedAmount,
    decimal WrittenOffAmount,
    decimal DueAmount,
    string SettlementStatus,
    DateTime UpdatedAtUtc)
{
    /// <summary>
    /// Copies all nine properties one-to-one into a new response, with no conversion or rounding.
    /// </summary>
    public SettlementStateResponse ToResponse()
    {
        return new SettlementStateResponse
        {
            SourceDraftId = SourceDraftId,
            DocumentType = DocumentType,
            GrossTotal = GrossTotal,
            PaidAmount = PaidAmount,
            CreditedAmount = CreditedAmount,
            WrittenOffAmount = WrittenOffAmount,
            DueAmount = DueAmount,
            SettlementStatus = SettlementStatus,
            UpdatedAtUtc = UpdatedAtUtc
        };
    }
}
